using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The "Connect an AI app" sheet as one overlay, for one kind of client and, optionally,
/// a requested project. Whatever the answer, it closes the sheet.</summary>
public sealed record ConnectSheetOverlay(
    AgentConnectionClientKind Kind, System.Guid? RequestedProjectId) : ShellOverlay
{
    /// <summary>
    /// The answer is never read, so it isn't null-checked. Cancel closes the sheet too.
    /// </summary>
    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        presenter.EndConnectSheet();
    }
}
