using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The advisory shared inbox's opt-in rule for the one credential ask:
/// reading it may ask, writing to it may ask on the Heads-up
/// screen, and on any other screen only a write that is not a text autosave
/// may ask.
/// </summary>
public static class SharedInboxAsk
{
    /// <summary>Reading the advisory inbox may ask for sign-in.</summary>
    public const bool ForRead = true;

    /// <summary>
    /// Whether a shared-inbox write may ask for sign-in: yes on the Heads-up
    /// screen; on any other screen yes for an explicit button action and no
    /// for event-driven autosave.
    /// </summary>
    public static bool ForWrite(WorkspaceCommand write, NavigationSection showing)
    {
        ArgumentNullException.ThrowIfNull(write);

        // On Heads-up even an autosave may ask. Elsewhere a text autosave never asks, so
        // background edits cannot raise a sign-in prompt.
        return showing == NavigationSection.HeadsUp || !IsTextAutosave(write);
    }

    /// <summary>
    /// Either text field being set marks the whole command as autosave.
    /// </summary>
    private static bool IsTextAutosave(WorkspaceCommand write) =>
        write.UpdateWorkItemText is not null || write.UpdateSuggestedRecovery is not null;
}
