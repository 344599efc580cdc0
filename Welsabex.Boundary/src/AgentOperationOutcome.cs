using System;

namespace Welsabex.Boundary;

/// <summary>Closed union of the outcomes an agent operation can return: <see cref="Stop"/>, <see cref="Reopen"/>, <see cref="Enroll"/>, <see cref="Route"/>, <see cref="Scope"/>, <see cref="Release"/>. Each nested arm owns its typed Outcome; <see cref="Match{T}"/> dispatches to the handler for the arm.</summary>
public abstract record AgentOperationOutcome
{
    /// <summary>
    /// Private so that outside types cannot call it, while the nested arms below still can.
    /// </summary>
    private AgentOperationOutcome() { }

    /// <summary>
    /// Route and Scope both take AgentMoveOutcome, so swapping those two handlers still compiles;
    /// pass them by name. Each arm invokes exactly one handler and ignores the rest. Adding an arm
    /// means adding a parameter here, which breaks every caller until it handles the new case.
    /// </summary>
    public abstract T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release);

    /// <summary>Arm 0 — owns <see cref="AgentStopOutcome"/>.</summary>
    public sealed record Stop(AgentStopOutcome Outcome) : AgentOperationOutcome
    {
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => stop(Outcome);
    }

    /// <summary>Arm 1 — owns <see cref="AgentReopenOutcome"/>.</summary>
    public sealed record Reopen(AgentReopenOutcome Outcome) : AgentOperationOutcome
    {
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => reopen(Outcome);
    }

    /// <summary>Arm 2 — owns <see cref="AgentEnrollOutcome"/>.</summary>
    public sealed record Enroll(AgentEnrollOutcome Outcome) : AgentOperationOutcome
    {
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => enroll(Outcome);
    }

    /// <summary>Arm 3 — owns <see cref="AgentMoveOutcome"/> (shared with <see cref="Scope"/>).</summary>
    public sealed record Route(AgentMoveOutcome Outcome) : AgentOperationOutcome
    {
        /// <summary>
        /// The arm, not the AgentMoveOutcome value, decides whether route or scope runs.
        /// </summary>
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => route(Outcome);
    }

    /// <summary>Arm 4 — owns <see cref="AgentMoveOutcome"/> too (shared with <see cref="Route"/>).</summary>
    public sealed record Scope(AgentMoveOutcome Outcome) : AgentOperationOutcome
    {
        /// <summary>
        /// A Scope and a Route holding equal outcomes are never equal as records, because record
        /// equality also compares the runtime type.
        /// </summary>
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => scope(Outcome);
    }

    /// <summary>Arm 5 — owns <see cref="AgentReleaseOutcome"/>.</summary>
    public sealed record Release(AgentReleaseOutcome Outcome) : AgentOperationOutcome
    {
        public override T Match<T>(Func<AgentStopOutcome, T> stop, Func<AgentReopenOutcome, T> reopen, Func<AgentEnrollOutcome, T> enroll, Func<AgentMoveOutcome, T> route, Func<AgentMoveOutcome, T> scope, Func<AgentReleaseOutcome, T> release) => release(Outcome);
    }
}
