/*
 * A closed set of results for an agent release request, one nested record per case. Callers read a
 * result through Match, passing one handler for each of the seven cases; each case's override
 * calls exactly the handler that belongs to it. Only Decided and Failed carry data, which goes to
 * their handlers; the other five cases pass nothing.
 */
namespace Welsabex.Boundary;

public abstract record AgentReleaseOutcome
{
    /// <summary>
    /// Because the constructor is private, only records nested here can derive, so no outside code
    /// can add a case that Match would not cover.
    /// </summary>
    private AgentReleaseOutcome() { }

    /// <summary>
    /// Five handlers share the type Func&lt;T&gt;, so passing them in the wrong order still
    /// compiles but routes a case to the wrong branch; a new case means changing this signature,
    /// every override and every caller.
    /// </summary>
    public abstract T Match<T>(
        Func<AgentReleaseAnswer, T> decided,
        Func<T> alreadyClosed,
        Func<T> notWaiting,
        Func<T> locked,
        Func<T> changedSinceRead,
        Func<T> unconfirmed,
        Func<AgentOperationFailureReason, T> failed);

    /// <summary>
    /// The only success case; its Decision is handed to the decided handler.
    /// </summary>
    public sealed record Decided(AgentReleaseAnswer Decision) : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => decided(Decision);
    }

    /// <summary>
    /// The payload-free cases have no fields, so under record equality any two instances of the
    /// same case compare equal.
    /// </summary>
    public sealed record AlreadyClosed : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => alreadyClosed();
    }

    public sealed record NotWaiting : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => notWaiting();
    }

    public sealed record Locked : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => locked();
    }

    public sealed record ChangedSinceRead : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => changedSinceRead();
    }

    public sealed record Unconfirmed : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => unconfirmed();
    }

    /// <summary>
    /// Its Reason is handed to the failed handler, so callers see why the operation failed and not
    /// just that it did.
    /// </summary>
    public sealed record Failed(AgentOperationFailureReason Reason) : AgentReleaseOutcome
    {
        public override T Match<T>(
            Func<AgentReleaseAnswer, T> decided,
            Func<T> alreadyClosed,
            Func<T> notWaiting,
            Func<T> locked,
            Func<T> changedSinceRead,
            Func<T> unconfirmed,
            Func<AgentOperationFailureReason, T> failed) => failed(Reason);
    }
}
