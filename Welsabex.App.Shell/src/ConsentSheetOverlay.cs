namespace Welsabex.App.Shell;

/// <summary>
/// The Connect-to-Portal consent page, shown for a valid <c>duzzybuzz://connect/&lt;id&gt;</c>
/// link handed to the second run.
///
/// Its <see cref="ShellOverlay.Answered"/> reports the presentation's end to the presenter.
/// </summary>
public sealed record ConsentSheetOverlay : ShellOverlay
{
    public static ConsentSheetOverlay Instance { get; } = new();

    private ConsentSheetOverlay()
    {
    }

    /// <summary>
    /// Every answer ends the presentation the same way; its value is not read.
    /// </summary>
    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer) =>
        presenter.ConsentSheetAnswered();
}
