using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// **DELIBERATELY UPGRADEABLE**: `[ ReOrder ]` is a feature that has not been
// demanded: the verb takes a target lane and nothing else, so a drawn move is
// complete. The move itself is not provisional. It is the same `lane_moves` the
// Move control sends; the Boundary carries no verb that reorders, so `[ ReOrder ]`
// waits for one rather than inventing one here.
//
// **DELIBERATELY UPGRADEABLE**: this notice deliberately freezes the card for
// <see cref="SharedWritePresentation.SuppressionDuration"/>: the identity of the
// paint is that the card lands in the same instant the window opens. Described here
// because it is the kind of authored choice you might want to revisit.
//
// A drawn move, after its shared write was accepted and before the host's own read
// disagrees. A plain value: the shell draws columns, it does not run the app, so it
// carries what the paint and the notice read rather than a handle to App's own
// record of a move.
public sealed record DrawnMove(string CommandId, string ItemId, WorkLane From, WorkLane To)
{
    public SharedWritePresentation NoticeWhenSent { get; init; } = null!;

    // Every source a dragged card could leave. One item, one move. The first is
    // `From`, so handed nothing, a move is exactly one source and nothing changes.
    public IReadOnlyList<WorkLane> AlsoFrom { get; init; } = [];

    public bool Finds(WorkLane lane) => From == lane || AlsoFrom.Contains(lane);

    // Returned, not mutated: each column is an immutable record, and a shell sharing
    // one `BoardView` would otherwise paint its neighbours' cards as well.
    public static IReadOnlyList<BoardColumn> Over(IReadOnlyList<BoardColumn> columns, IReadOnlyList<DrawnMove> moves)
    {
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(moves);

        IReadOnlyList<BoardColumn> painted = columns;
        foreach (DrawnMove move in moves)
        {
            List<DrawnMove> moving = moves.Where(other => other.ItemId == move.ItemId).ToList();
            // Only the last move listed for an item paints. Earlier moves for it are skipped, so
            // the latest drop wins and the card is drawn once.
            if (!ReferenceEquals(moving[^1], move)) continue;

            // Where the item is, and where it was dropped. With no dragged source,
            // the shell's own last account of the item is the everywhere-fallback.
            if (TaskEditorPresentation.LaneOf(columns, move.ItemId) is not { } hostLane) continue;
            // The host already shows the card in the target lane, so the move has landed and
            // nothing is drawn.
            if (hostLane == move.To) continue;
            // If the host puts the card in a lane that none of its moves left, the host's read
            // wins.
            if (!moving.Any(other => other.Finds(hostLane))) continue;
            // Without the target column the card would be taken out of its lane with nowhere to
            // land.
            if (!columns.Any(column => column.Id == move.To)) continue;

            // Settled with the host, chat not there yet and a stale read since: the
            // intent stands over that one card, the notice says it again, and the
            // card goes nowhere once nothing is pending on it.
            if (TaskEditorPresentation.Card(columns, move.ItemId) is not { } card) continue;

            // Lane and card are looked up in the host's columns, while each pass builds on the
            // previous paint.
            painted = [.. painted.Select(column => Drawn(column, card, hostLane, move.To))];
        }
        return painted;
    }

    private static BoardColumn Drawn(BoardColumn column, WorkItemCard card, WorkLane from, WorkLane to)
    {
        // The card goes first among active items, even if the host listed it as blocked.
        if (column.Id == to)
            return column with { ActiveItems = [card, .. column.ActiveItems] };

        if (column.Id == from)
        {
            // Removed from both lists, since the source column may hold the card as either.
            return column with
            {
                ActiveItems = [.. column.ActiveItems.Where(other => other.Id != card.Id)],
                BlockedItems = [.. column.BlockedItems.Where(other => other.Id != card.Id)],
            };
        }

        return column;
    }
}
