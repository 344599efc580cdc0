/*
 * Builds the sprint strip and machine chips for a task row, taking the agents sprint or the board
 * sprint according to the task surface.
 */
using System.Collections.Immutable;

namespace Welsabex.App.Shell;

public sealed record TaskRowBrief(
    SprintSurface Surface,
    BoardSprintStrip Strip,
    ImmutableArray<MachineChip> Machines)
{
    public static TaskRowBrief For(ShellState state, TaskSurface surface, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Any surface other than Agents uses the board sprint.
        var sprintSurface = surface == TaskSurface.Agents
            ? SprintSurface.Agents
            : SprintSurface.Board;

        // When the shared board is hidden, board rows get an empty strip and no chips, and the
        // brief is never read.
        if (sprintSurface == SprintSurface.Board && !state.ShowsSharedBoard)
            return new TaskRowBrief(sprintSurface, BoardSprintStrip.Empty, ImmutableArray<MachineChip>.Empty);

        var brief = state.BriefOf(sprintSurface);
        return new TaskRowBrief(
            sprintSurface,
            BoardSprintPresentation.Strip(brief, now),
            BoardSprintPresentation.Machines(brief));
    }
}
