// Stand-in for TextMeshPro (TMPro), which can't be had here: the input field the mod checks for.
namespace TMPro
{
    public partial class TMP_InputField : UnityEngine.Behaviour { }
}
