namespace Welsabex.App.Shell;

/// <summary>
/// Which causes let a just-refreshed command card claim focus.
/// </summary>
public static class CardFocusSelection {
    /// <summary>
    /// Only an action's success or failure lets a refreshed card take focus.
    /// </summary>
    public static bool Selects(CardFocusCause cause)
        => cause is CardFocusCause.ActionSuccess or CardFocusCause.ActionFailure;
}
