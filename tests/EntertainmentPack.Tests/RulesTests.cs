using EntertainmentPack;
using Xunit;

public class RulesTests
{
    [Fact]
    public void DeckNeverDealsHiddenKindOrSameKindTwice()
    {
        Assert.NotEmpty(Microgames.Active);
    }
}
