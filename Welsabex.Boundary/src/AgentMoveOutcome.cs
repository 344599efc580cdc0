/*
 * Models the result of an agent move as one of six sealed cases under an abstract record. Callers
 * branch through Match, passing one delegate per case. Each case overrides Match to call only its
 * own delegate and return that result. Only Failed carries data, which it passes to the failed
 * delegate. Being records, two instances of the same payload-free case compare equal.
 */
using System;

namespace Welsabex.Boundary;

/// <summary>A closed classification with no unknown or internal case.</summary>
public abstract record AgentMoveOutcome
{
    /// <summary>
    /// The only constructor is private, so only the nested case records can derive from this type,
    /// and the six cases shown are the whole set.
    /// </summary>
    private AgentMoveOutcome()
    {
    }

    /// <summary>Invokes exactly the branch corresponding to this case.</summary>
    public abstract T Match<T>(
        Func<T> changed,
        Func<T> notSent,
        Func<T> refused,
        Func<T> changedSinceRead,
        Func<T> unconfirmed,
        Func<AgentOperationFailureReason, T> failed);

    public sealed record Changed : AgentMoveOutcome
    {
        /// <summary>
        /// Ignores the other five delegates and returns whatever changed() produces.
        /// </summary>
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => changed();
    }

    public sealed record NotSent : AgentMoveOutcome
    {
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => notSent();
    }

    public sealed record Refused : AgentMoveOutcome
    {
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => refused();
    }

    /// <summary>
    /// A separate case from Refused and Failed, so callers can handle it in its own Match branch.
    /// </summary>
    public sealed record ChangedSinceRead : AgentMoveOutcome
    {
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => changedSinceRead();
    }

    public sealed record Unconfirmed : AgentMoveOutcome
    {
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => unconfirmed();
    }

    public sealed record Failed(AgentOperationFailureReason Reason) : AgentMoveOutcome
    {
        /// <summary>
        /// The one case with data: it forwards its Reason to failed, so handlers can tell failure
        /// causes apart without a type test.
        /// </summary>
        public override T Match<T>(
            Func<T> changed,
            Func<T> notSent,
            Func<T> refused,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed)
            => failed(Reason);
    }
}
