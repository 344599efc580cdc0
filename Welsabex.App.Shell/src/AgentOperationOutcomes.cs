using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The one reading of an <see cref="AgentOperationOutcome"/> the inspector
/// trusts: whether an operation carries only values this build knows, whether
/// its control matches its outcome, which failure reason it carries and
/// whether it is a done one.
/// </summary>
internal static class AgentOperationOutcomes
{
    /// <summary>
    /// Whether this <see cref="AgentOperation"/> is one this build is willing
    /// to act on: <see cref="Incoherence"/> finds nothing wrong with it.
    /// </summary>
    public static bool IsCoherent(this AgentOperation operation) => Incoherence(operation) is null;

    /// <summary>
    /// Why this <see cref="AgentOperation"/> is refused, or <c>null</c> when
    /// it is not: it carries a presentation, control or failure reason this
    /// build does not know, or its control and outcome disagree about whether
    /// it is done.
    /// </summary>
    public static string? Incoherence(this AgentOperation operation)
    {
        // A null operation throws here rather than being reported as incoherent.
        ArgumentNullException.ThrowIfNull(operation);
        // The unknown-value test runs before the done comparison, so an unknown value is reported
        // as such even when control and outcome also disagree. FailureReason is null for every
        // outcome that is not a service failure, so the third test can only trip on a failed
        // outcome.
        if (
            operation.Presentation is AgentOperationPresentation.Unknown
            || operation.Control is AgentOperationControl.Unknown
            || operation.Outcome.FailureReason() is AgentOperationFailureReason.Unknown
        )
        {
            return "the agentOperation carries a value this build does not know";
        }
        // Both mismatches are refused. A delivered stop whose control is not Done is refused, and
        // so is a Done control over a declined stop. Only agreement in both directions yields
        // null.
        return operation.Outcome.IsDone() == (operation.Control == AgentOperationControl.Done)
            ? null
            : "the agentOperation's control and outcome disagree";
    }

    /// <summary>
    /// The reason the daemon surface failed, when the outcome is such a
    /// failure; <c>null</c> for every other outcome.
    /// </summary>
    public static AgentOperationFailureReason? FailureReason(this AgentOperationOutcome outcome) =>
        outcome.Match(
            stop: stop => stop.Match(
                stopped: () => null,
                alreadyEnded: () => null,
                anotherAttempt: () => null,
                unconfirmed: () => null,
                failed: reason => (AgentOperationFailureReason?)reason
            ),
            reopen: reopen => reopen.Match(
                reopened: () => null,
                noLongerDone: () => null,
                unconfirmed: () => null,
                failed: reason => (AgentOperationFailureReason?)reason
            ),
            // The clean enrollment is the done one; the other cases are
            // ordinary refusals, and only the service failure carries a reason.
            enroll: enroll => enroll.Match(
                handedOver: _ => null,
                changed: () => null,
                refused: () => null,
                editNotSaved: () => null,
                unconfirmed: _ => null,
                failed: reason => (AgentOperationFailureReason?)reason
            ),
            route: MoveFailure,
            scope: MoveFailure,
            release: release => release.Match(
                decided: _ => null,
                alreadyClosed: () => null,
                notWaiting: () => null,
                locked: () => null,
                changedSinceRead: () => null,
                unconfirmed: () => null,
                failed: reason => (AgentOperationFailureReason?)reason
            )
        );

    /// <summary>
    /// Whether this outcome is a done one: a delivered stop or reopen, a
    /// completed enrollment, a completed move or an answered release.
    /// </summary>
    public static bool IsDone(this AgentOperationOutcome outcome) =>
        outcome.Match(
            stop: stop => stop.Match(
                stopped: () => true,
                alreadyEnded: () => false,
                anotherAttempt: () => false,
                unconfirmed: () => false,
                failed: _ => false
            ),
            reopen: reopen => reopen.Match(
                reopened: () => true,
                noLongerDone: () => false,
                unconfirmed: () => false,
                failed: _ => false
            ),
            enroll: enroll => enroll.Match(
                handedOver: _ => true,
                changed: () => false,
                refused: () => false,
                editNotSaved: () => false,
                unconfirmed: _ => false,
                failed: _ => false
            ),
            route: MoveDone,
            scope: MoveDone,
            release: release => release.Match(
                decided: _ => true,
                alreadyClosed: () => false,
                notWaiting: () => false,
                locked: () => false,
                changedSinceRead: () => false,
                unconfirmed: () => false,
                failed: _ => false
            )
        );

    /// <summary>
    /// Route and scope share this, so both kinds read the same. Only failed carries
    /// a reason, and every refusal yields null.
    /// </summary>
    private static AgentOperationFailureReason? MoveFailure(AgentMoveOutcome move) =>
        move.Match(
            changed: () => null,
            notSent: () => null,
            refused: () => null,
            changedSinceRead: () => null,
            unconfirmed: () => null,
            failed: reason => (AgentOperationFailureReason?)reason
        );

    /// <summary>
    /// Only a changed move is done. One not sent counts as not done, like the refusals,
    /// so its control must not be Done.
    /// </summary>
    private static bool MoveDone(AgentMoveOutcome move) =>
        move.Match(
            changed: () => true,
            notSent: () => false,
            refused: () => false,
            changedSinceRead: () => false,
            unconfirmed: () => false,
            failed: _ => false
        );
}
