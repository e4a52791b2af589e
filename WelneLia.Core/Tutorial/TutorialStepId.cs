using WelneLia.Core.Audio;

namespace WelneLia.Core.Tutorial;

/// <summary>
/// One step in the first-run tutorial. The order of the values here matches
/// the order the steps appear in the sequence.
/// </summary>
public enum TutorialStepId
{
    // Offer-to-play gate shown once on first launch.
    Offer,
    // Opening modal — explains the boards + Las to the player.
    Welcome,
    // Board-select cinematic: arrow points at the solar-system orb.
    PickSystem,
    // Arrow points at the Single Player mode card.
    SinglePlayer,
    // Arrow points at the Rival Races button on the board menu.
    OneRival,
    // Arrow points at the Race Board button so the player commits to a run.
    RaceBoard,
    // Arrow over the top-right overview/cinematic toggle button.
    ViewToggle,
    // Arrow over the dice on the shuttle, prompting the first roll.
    Roll,
    // Modal explaining the ship is watching you move them.
    WatchMove,
    // Arrow pointing at the fuel gauge.
    Fuel,
    // Modal introducing the Question tile.
    Question,
    // Modal introducing the Dollars Earned board.
    Dollars,
    // Arrow points at Continue to exit the panel and keep the run going.
    Continue,
    /// <summary>
    /// Arrow or modal shown while the rival takes its turn.
    /// </summary>
    RivalTurn,
    // Arrow over the in-game Menu button.
    MenuBtn,
    // Modal pointing at the Space Dock button.
    SpaceDock,
    // Arrow over the ship-selector arrows inside the dock modal.
    SelectShip,
    /// <summary>
    /// Returns from the ship selector to the dock view.
    /// </summary>
    BackToDock,
    /// <summary>
    /// Leaves the dock and returns to board selection before the final wrap-up.
    /// </summary>
    BackToBoards,
    // Final modal — wraps up and sends them off into the game.
    Done,
}

/// <summary>
/// What to do with a touch that landed on the dim surround during a tutorial
/// step's input-shield phase.
/// </summary>
public enum TapVerdict
{
    /// <summary>Hand the touch back to the underlying screen.</summary>
    PassThrough,
    /// <summary>Hand the touch back AND advance to the next step.</summary>
    PassThroughAndAdvance,
    /// <summary>Drop the touch on the floor.</summary>
    Swallow,
}
