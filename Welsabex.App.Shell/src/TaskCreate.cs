using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// A create command together with its blocker attachment, or neither. One
/// shape: the builder creates a task with an attachment or without, never
/// half-configured.
/// </summary>
public sealed record TaskCreate
{
    /// <summary>
    /// Private, so only Plain and WithBlocker build it. Carried is null exactly for plain creates.
    /// </summary>
    private TaskCreate(WorkspaceCommand command, string commandId, BlockerFields? carried)
    {
        Command = command;
        CommandId = commandId;
        Carried = carried;
    }

    public WorkspaceCommand Command { get; }
    public string CommandId { get; }
    public BlockerFields? Carried { get; }

    /// The plain create, if the command is one; null for a blocker-carrying
    /// command.
    public static TaskCreate? Plain(WorkspaceCommand command)
    {
        // A null command, or one without the plain payload, yields null rather than throwing.
        CreateWorkItemInLanePayload? payload = command?.CreateWorkItemInLane;
        return payload is null ? null : new TaskCreate(command!, payload.CommandId, null);
    }

    /// The create carrying its attachment, if the command is one; null for a
    /// plain command.
    public static TaskCreate? WithBlocker(WorkspaceCommand command, BlockerFields carried)
    {
        // Checked before the command, so a missing attachment throws even when the command would
        // yield null.
        ArgumentNullException.ThrowIfNull(carried);

        CreateWorkItemInLaneWithBlockerPayload? payload =
            command?.CreateWorkItemInLaneWithBlocker;
        return payload is null ? null : new TaskCreate(command!, payload.CommandId, carried);
    }
}
