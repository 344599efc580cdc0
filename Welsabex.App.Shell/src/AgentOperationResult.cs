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

    /// <summary>
    /// What the person is told of <paramref name="request"/>: the host's own words when it answered this
    /// very operation coherently or refused it before acting, the failure when the host was not reached,
    /// and otherwise that the outcome is not known.
    /// </summary>
    public static AgentOperationAnswer Of(AgentOperationRequest request, AgentOperationResult result)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(result);
        AgentOperationAnswer unconfirmed = Unconfirmed(request);
        return result.Match(
            replied => replied.Reply.Operation?.Match(
                operation => Carries(request, operation.Outcome) && operation.IsCoherent()
                    ? new AgentOperationAnswer(operation.Message, operation.Presentation == AgentOperationPresentation.Problem,
                        operation.Control == AgentOperationControl.Retire)
                    : unconfirmed,
                (_, _) => unconfirmed) ?? unconfirmed,
            refused => SaysNothingWent(refused) || refused is { Kind: HostErrorKind.Refused, Treatment: BoundaryFailureTreatment.Definite }
                ? new AgentOperationAnswer(refused.UserMessage, true, false)
                : unconfirmed,
            unreached => new AgentOperationAnswer(unreached.UserMessage, true, false));
    }

    /// <summary>The answer when what became of <paramref name="request"/> is not known: it may have happened.</summary>
    internal static AgentOperationAnswer Unconfirmed(AgentOperationRequest request) => new(request.Match(
        _ => BoardWords.RouteCouldntConfirm,
        _ => BoardWords.RouteCouldntConfirm,
        _ => HandToAgentsWords.Unconfirmed,
        _ => DropRequestWords.Unconfirmed), true, false);

    private static bool Carries(AgentOperationRequest request, AgentOperationOutcome outcome) => request.Match(
        _ => outcome is AgentOperationOutcome.Stop,
        _ => outcome is AgentOperationOutcome.Reopen,
        _ => outcome is AgentOperationOutcome.Enroll,
        _ => outcome is AgentOperationOutcome.Release);
}
