/*
 * Holds the board surface's drawer flag and current write phase.
 */
namespace Welsabex.App.Shell;

public sealed record BoardSurfaceUi(
    bool DrawerOpen,
    BoardWritePhase Write)
{
    /// <summary>
    /// Starting state: drawer shut, write phase idle.
    /// </summary>
    public static BoardSurfaceUi Closed { get; } =
        new(false, BoardWritePhase.Idle.Instance);

    /// <summary>
    /// Null in every write phase except Answered.
    /// </summary>
    public BoardNotice? Notice =>
        Write is BoardWritePhase.Answered answered
            ? answered.Notice
            : null;
}
