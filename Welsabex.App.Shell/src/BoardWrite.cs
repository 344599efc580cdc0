namespace Welsabex.App.Shell;

/// <summary>One write the currently selected board wants to make.</summary>
///
/// <remarks>
///     <para>Every write declares up front whether it moves the task onto a
///     sprint or board, or settles it in place inside the board it is already in.
///     Those are not the same kind of thing and a caller should not have to rely
///     on a branch in a send method to find out which one a given write is.</para>
/// </remarks>
public abstract record BoardWrite
{
    public sealed record SetSprint(string TaskId, Guid? Sprint) : BoardWrite(TaskId)
    {
        public override bool DecidesWhereTheTaskGoes => true;
    }

    public sealed record SetKind(string TaskId, KindChoice Choice, SharedApi.ExpectedKind Expected) : BoardWrite(TaskId)
    {
        public override bool DecidesWhereTheTaskGoes => false;
    }

    /// <summary>
    /// TaskId comes from the wrapped write, so it gets the same blank check.
    /// </summary>
    public sealed record Host(BriefHostWrite Write) : BoardWrite(Write.TaskId)
    {
        /// <summary>A route settles the task in place; only a scope moves it to
        /// another board or sprint.</summary>
        public override bool DecidesWhereTheTaskGoes
            => Write.Match(_ => false, _ => true);
    }

    /// <summary>
    /// Private, so the three nested records are the only writes, and a match over them needs no
    /// fallback case.
    /// </summary>
    private BoardWrite(string taskId)
    {
        // A null, empty or blank id throws here, so TaskId is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        TaskId = taskId;
    }

    public string TaskId { get; }

    /// <summary>True when the write is allowed to move the task between boards or
    /// sprints, which is the only thing that needs the user to have picked a target
    /// first.</summary>
    public abstract bool DecidesWhereTheTaskGoes { get; }
}
