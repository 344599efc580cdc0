/*
 * Models a save's state as a closed set of three records: Idle, Saving and Refused. Saving and
 * Refused carry the command, and Refused also carries its failure. Match calls exactly one of its
 * three callbacks, chosen by each record's own override.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>The state of a save: idle, saving a command, or refused with a failure.</summary>
public abstract record WriteCondition
{
    /// <summary>
    /// This constructor is private, so only the nested records can derive from it and the set stays
    /// at three.
    /// </summary>
    WriteCondition() { }

    public sealed record Idle : WriteCondition
    {
        public static Idle Instance { get; } = new();

        public override T Match<T>(Func<T> idle, Func<WorkspaceCommand, T> saving, Func<WorkspaceCommand, FailurePresentation, T> refused) => idle();
    }
    public sealed record Saving(WorkspaceCommand Command) : WriteCondition
    {
        public override T Match<T>(Func<T> idle, Func<WorkspaceCommand, T> saving, Func<WorkspaceCommand, FailurePresentation, T> refused) => saving(Command);
    }
    public sealed record Refused(WorkspaceCommand Command, FailurePresentation Failure) : WriteCondition
    {
        public override T Match<T>(Func<T> idle, Func<WorkspaceCommand, T> saving, Func<WorkspaceCommand, FailurePresentation, T> refused) => refused(Command, Failure);
    }

    public abstract T Match<T>(Func<T> idle, Func<WorkspaceCommand, T> saving, Func<WorkspaceCommand, FailurePresentation, T> refused);
}
