using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// The LinkUnblockingTask command that links a created blocker (CreatedItemId) to the Item it blocks (BlockedItemId).
/// Null until the link is Made.
public static class UnblockingTaskLinkRule
{
    /// <summary>
    /// Awaiting and Sent both give null, so no link command is built before the blocker exists.
    /// </summary>
    public static WorkspaceCommand? Linking(UnblockingTaskLink link, string commandId) => link
        switch
        {
            UnblockingTaskLink.Made { CreatedItemId: var created, BlockedItemId: var blocked } =>
                WorkspaceCommand.ForLinkUnblockingTask(commandId, created, blocked),
            _ => null,
        };
}
