using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>The inspector's task editor: the selected task's fields, the creator, or the empty pane.</summary>
public sealed partial record TaskEditorPresentation
{
    /// <summary>The card with that id on the board's lanes, active or blocked.</summary>
    public static WorkItemCard? Card(IReadOnlyList<BoardColumn> columns, string itemId)
    {
        ArgumentNullException.ThrowIfNull(columns);
        return columns
            .SelectMany(column => column.ActiveItems.Concat(column.BlockedItems))
            .FirstOrDefault(card => string.Equals(card.Id, itemId, StringComparison.Ordinal));
    }

    /// <summary>The lane the card with that id stands in, or null when it is not on the board.</summary>
    public static WorkLane? LaneOf(IReadOnlyList<BoardColumn> columns, string itemId)
    {
        ArgumentNullException.ThrowIfNull(columns);
        return columns
            .Where(column => column.ActiveItems.Concat(column.BlockedItems).Any(card => string.Equals(card.Id, itemId, StringComparison.Ordinal)))
            .Select(column => (WorkLane?)column.Id)
            .FirstOrDefault();
    }
}

/// <summary>The item a task editor command edits.</summary>
public static class EditorCommands
{
    /// <summary>The item the command is about, or null for a command that edits no one item.</summary>
    public static string? ItemOf(WorkspaceCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return command.UpdateWorkItemText?.ItemId
            ?? command.UpdateBlockerFields?.ItemId
            ?? command.UpdateSuggestedRecovery?.ItemId
            ?? command.MoveItemToLane?.ItemId
            ?? command.ClaimWorkItem?.ItemId
            ?? command.ReleaseWorkItem?.ItemId
            ?? command.ClearBlocker?.ItemId
            ?? command.AssignAffectedPeople?.ItemId;
    }
}

/// <summary>How a task only its holder may change is worded.</summary>
public static class TaskOwnershipWording
{
    public static string OwnerOnly(bool offersTake) =>
        offersTake
            ? "Only the person holding this task can change it. Take it to work on it yourself."
            : "Only the person holding this task can change it.";
}
