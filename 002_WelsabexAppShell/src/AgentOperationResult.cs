using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What an agent operation sent to the host came back as: a reply (the board and what the host
/// said of the operation), a host refusal, or a failure to reach the host at all.
/// </summary>
public abstract record AgentOperationResult
{
    private AgentOperationResult() { }

    public sealed record Replied(AgentOperationSnapshot Reply) : AgentOperationResult
    {
        public override T Match<T>(Func<Replied, T> replied, Func<BoundaryError, T> refused, Func<BoundaryError, T> unreached) =>
            replied(this);
    }

    public sealed record Refused(BoundaryError Error) : AgentOperationResult
    {
        public override T Match<T>(Func<Replied, T> replied, Func<BoundaryError, T> refused, Func<BoundaryError, T> unreached) =>
            refused(Error);
    }

    public sealed record Unreached(BoundaryError Error) : AgentOperationResult
    {
        public override T Match<T>(Func<Replied, T> replied, Func<BoundaryError, T> refused, Func<BoundaryError, T> unreached) =>
            unreached(Error);
    }

    /// <summary>The operation the host said it carried, or null when the reply carried none.</summary>
    public AgentOperationReply? Operation => (this as Replied)?.Reply.Operation;

    public abstract T Match<T>(Func<Replied, T> replied, Func<BoundaryError, T> refused, Func<BoundaryError, T> unreached);
}

/// <summary>The terminal answer of an agent operation, worded for the person.</summary>
/// <param name="Message">What the notice says.</param>
/// <param name="IsProblem">Whether the notice reads as a problem.</param>
/// <param name="Retires">Whether the answer settles the offer it answered, so its buttons go.</param>
public sealed record AgentOperationAnswer(string Message, bool IsProblem, bool Retires)
{
    /// <summary>
    /// Whether the host's error says the operation was never carried out: the request was malformed
    /// or incomplete, or the host refused it before acting.
    /// </summary>
    public static bool SaysNothingWent(BoundaryError error)
    {
        ArgumentNullException.ThrowIfNull(error);
        return error.Kind is HostErrorKind.MalformedRequest or HostErrorKind.MissingCommand or HostErrorKind.MissingField
            or HostErrorKind.UnsupportedOperation or HostErrorKind.PreconditionUnmet or HostErrorKind.CommandRejected;
    }
}
