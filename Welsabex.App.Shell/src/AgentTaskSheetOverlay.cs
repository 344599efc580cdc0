using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The agent task page presenting itself as the sheet overlay it describes — what comes
/// down wherever the pane is on a narrow pane (compact, mobile). One
/// overlay rides the seam beside the pane, never over it: on a terminal screen both
/// present through the same <see cref="ShellState.ActiveOverlay"/> seam, so whichever fires
/// second simply replaces the first. <see cref="OverlayKey.Identity"/> so each task's sheet gets a
/// fresh view while one task's sheet keeps its reading position; the right-edge position is
/// inherited, matching the pane it hangs in, so restoring (grow gesture, window
/// widening) re-equips the pane and drops this sheet through the seam.
/// </summary>
/// <param name="TaskId">The task the open sheet describes — <see cref="AgentTaskDetailPresentation"/> keys its expanded-page gate off it.</param>
public sealed record AgentTaskSheetOverlay(string TaskId) : ShellOverlay
{
    /// <summary>An answer only from the transient failure notice — closing it is the whole answer, so a late one arriving after the sheet has gone moves nothing.</summary>
    /// <param name="presenter">The running presenter — closing runs <see cref="ShellPresenter.CloseAgentSheet"/>, which is a no-op when no expanded page still shows.</param>
    /// <param name="answer">Unused — a notice has no answer worth reading.</param>
    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        // Checked first so that a null presenter fails by naming the argument, rather than failing
        // at the call below.
        ArgumentNullException.ThrowIfNull(presenter);
        // The answer's content is never read. Any answer, including a repeated one, only asks to
        // close the sheet, so a late answer just repeats the close.
        presenter.CloseAgentSheet();
    }
}
