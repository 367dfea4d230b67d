/*
 * Declares the value sets the program uses for action menu pages, arcade phases, bank transfers,
 * cycle areas, encounter steps, finance responses, market rarities, microgames and web pages.
 * Every member has an explicit number, so reordering members changes no value.
 */
namespace EntertainmentPack;

public enum ActionPage
{
    Main = 0,
    Attack = 1,
    Interact = 2,
    Players = 3,
    Chest = 4,
    Item = 5,
    Teleport = 6,
    Shrine = 7,
    Drone = 8,
}

/// <summary>
/// Backed by byte, so every phase fits in one byte. TransitionTiming.IsTransition treats Ready,
/// Pan, Prompt, Reveal, Won, Lost and Interlude as transition phases.
/// </summary>
public enum ArcadePhase : byte
{
    Ready = 0,
    Waiting = 1,
    Pan = 2,
    Playing = 3,
    Reveal = 4,
    Won = 5,
    Lost = 6,
    Eliminated = 7,
    Prompt = 8,
    Offer = 9,
    Interlude = 10,
    Menu = 11,
    Deployed = 12,
    Roulette = 13,
    Browser = 14,
}

public enum BankTransfer : byte
{
    WalletToDebit = 0,
    DebitToWallet = 1,
    OffshoreToDebit = 2,
    WalletToOffshore = 3,
    DebitToOffshore = 4,
}

public enum CycleArea
{
    Stage = 0,
    Bazaar = 1,
    VoidFields = 2,
    Other = 3,
}

public enum EncounterStep
{
    Enemy = 0,
    Interactable = 1,
    Support = 2,
    Shop = 3,
    Teleporter = 4,
    Portal = 5,
    Boss = 6,
    AllInteractables = 7,
    Vent = 8,
    Progress = 9,
}

/// <summary>
/// Bank sync operations of a finance message: 201 tells the owner's client to save, 202 says the save was
/// committed (203 is a failed save).
/// </summary>
public enum FinanceResponse : byte
{
    /// <summary>
    /// These values start at 201, not 0, to match the codes named in the summary.
    /// </summary>
    SaveOffshore = 201,
    OffshoreCommitted = 202,
}

/// <summary>
/// Backed by byte like the other small value sets here. The numbers are fixed, so code comparing or
/// storing them keeps the same meaning.
/// </summary>
public enum MarketRarity : byte
{
    White = 0,
    Green = 1,
    Legendary = 2,
    Yellow = 3,
}

public enum MicrogameKind : byte
{
    Taipei = 0,
    Tetris = 1,
    Tut = 2,
    TetraVex = 3,
    SkiFree = 4,
    PipeDream = 5,
    Rodent = 6,
    Minesweeper = 7,
    Chips = 8,
    JezzBall = 9,
    FreeCell = 10,
    Golf = 11,
    Blackjack = 12,
    Pinball = 13,
    StartMenu = 14,
    Paint = 15,
}

public enum WebAction
{
    None = 0,
    EShop = 1,
    MarketBuying = 2,
    MarketSelling = 3,
}

public enum WebTemplate
{
    Directory = 0,
    Article = 1,
    Shop = 2,
    Marketplace = 3,
    Authored = 4,
    DesktopStore = 5,
    Bank = 6,
    Drones = 7,
}
