namespace Welsabex.App.Shell;

/// <summary>
/// One modal overlay the shell renders above the whole cockpit.
/// </summary>
public abstract record ShellOverlay
{
    /// <summary>How the host tells the presenter the person answered.</summary>
    protected internal abstract void Answered(ShellPresenter presenter, OverlayAnswer answer);
}

/// <summary>An overlay that only asks the person to confirm or cancel.</summary>
public abstract record ConfirmationOverlay : ShellOverlay
{
    /// <summary>The wording and confirm affordance, forwarded to the native confirmation card.</summary>
    public abstract ConfirmationPrompt Prompt { get; }
}

/// <summary>Everything the native card needs.</summary>
public sealed record ConfirmationPrompt(
    string Title,
    string Message,
    string ConfirmTitle,
    bool IsDestructive = false,
    NoteField? Note = null,
    string CancelTitle = "Cancel");
