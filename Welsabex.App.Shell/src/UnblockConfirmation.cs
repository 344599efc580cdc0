using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>The question the agent's note asks and the card cannot answer: did the work the blocked card was waiting on finish?</summary>
/// <remarks>
/// Something the operator confirms rather than something the board decides. Moving someone else's work off
/// <i>blocked</i> is a judgement and must not be made from a drop gesture, which is easy to make by accident. The
/// identifiers are carried too, not only the titles, so the confirmation outlives the dialog that asked it: it is
/// decided on, and the decision still has to say what it is for after the board has moved on.
/// </remarks>
public sealed record UnblockConfirmation(
    string ItemId,
    string ItemTitle,
    string BlockedItemId,
    string BlockedTitle)
{
    /// <summary>The question, as the dialog's title.</summary>
    public string Title => "Unblock originating task?";

    /// <summary>What is being asked, naming both cards so the operator is not deciding blind.</summary>
    public string Message => $"“{ItemTitle}” is done. Mark “{BlockedTitle}” as unblocked?";

    /// <summary>Marks the blocked card unblocked. Said as a verb rather than "Yes", which would not say what it does.</summary>
    public string ConfirmTitle => "Unblock";

    /// <summary>Leaves the blocked card as it is. Said plainly rather than as "No".</summary>
    public string DismissTitle => "Not yet";

    /// <summary>
    /// The question a command settles, or nothing when no card names one.
    /// </summary>
    /// <remarks>
    /// Decided from the <i>command</i> and the card's own status rather than from the column it lands in: a refused move
    /// leaves the card where it was drawn, and asking after a refusal would unblock on a card that is still blocked.
    /// </remarks>
    public static UnblockConfirmation? For(WorkspaceCommand command, BoardSnapshot board)
    {
        // Both command and board are required, and a null either way throws.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(board);

        // Only a lane move to Completed or a status move to Done can raise the question. Any other
        // command asks nothing.
        string? completedId = CompletedItemId(command);
        if (completedId is null)
        {
            return null;
        }

        TaskDetail? detail = board.Detail;
        RelatedWorkItem? blocked = detail?.Unblocks;
        // Asked only when the open detail is the card being completed and it names a card it
        // unblocks. A detail open on a different card gives null, even if the completed card
        // unblocks something.
        if (detail is null || blocked is null || detail.Id != completedId)
        {
            return null;
        }

        // Completed and still here: a refused move leaves the card where it was drawn.
        List<WorkItemCard> cards = board.Columns
            .SelectMany(column => column.ActiveItems.Concat(column.BlockedItems))
            .ToList();
        // Both active and blocked items of every column are searched. The card has to be present
        // with status Done. A refused move leaves its old status, and no question follows.
        WorkItemCard? completed = cards.FirstOrDefault(card => card.Id == completedId);
        if (completed is null || completed.Status != WorkStatus.Done)
        {
            return null;
        }

        // The blocked card has to still be on the board. Otherwise there is nothing left for the
        // answer to unblock.
        if (!cards.Any(card => card.Id == blocked.Id))
        {
            return null;
        }

        // Titles come from the board as it is now: the completed card's own title, and the blocked
        // title from the detail's related item. The ids go with them so the answer still names its
        // cards later.
        return new UnblockConfirmation(completed.Id, completed.Title, blocked.Id, blocked.Title);
    }

    /// <summary>The card an unblock speaks about, from the command that asked — null when the command says none.</summary>
    /// <remarks>
    /// Both spellings a completion can arrive as: the lane move the board itself makes on a drop, and the status move. Kept
    /// as two shapes rather than normalised, because the question belongs to the command the operator gave — folding one
    /// into the other would settle on a move the operator never asked for.
    /// </remarks>
    private static string? CompletedItemId(WorkspaceCommand command) => command switch
    {
        { MoveItemToLane.Lane: WorkLane.Completed } move => move.MoveItemToLane!.ItemId,
        { MoveItem.Status: WorkStatus.Done } move => move.MoveItem!.ItemId,
        _ => null,
    };
}
