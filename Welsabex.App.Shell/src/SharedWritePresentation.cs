using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What finishing a shared-rule write came to, phrased for people.
/// </summary>
public abstract record SharedWritePresentation : IEquatable<SharedWritePresentation>
{
    /// <summary>The message used when the route gave no words for a not-confirmed write. Never blank.</summary>
    public const string CouldNotConfirm = "Welsabex could not confirm this change reached your team. It has not been saved. Try again.";

    /// <summary>
    /// The private constructor lets only the nested records derive, which keeps the four outcomes
    /// the complete set that Match must cover.
    /// </summary>
    private SharedWritePresentation()
    {
    }

    /// <summary>Welsabex made the change and taught the team.</summary>
    public sealed record Landed() : SharedWritePresentation
    {
        /// <summary>The single landed outcome every caller shares.</summary>
        public static Landed Instance { get; } = new();

        /// <summary>
        /// Landed has no fields, so any two instances compare equal. The shared Instance only saves
        /// allocations.
        /// </summary>
        public override T Match<T>(
            Func<T> landed,
            Func<string, T> refused,
            Func<string, SyncRemedy, T> notDelivered,
            Func<BoundaryError, T> broken) => landed();
    }

    /// <summary>A rule the team's policy rejected, carrying the team's own words.</summary>
    public sealed record Refused(string CoreMessage) : SharedWritePresentation
    {
        public override T Match<T>(
            Func<T> landed,
            Func<string, T> refused,
            Func<string, SyncRemedy, T> notDelivered,
            Func<BoundaryError, T> broken) => refused(CoreMessage);
    }

    /// <summary>A shared rule Welsabex did not save because the team's copy could not be confirmed.</summary>
    public sealed record NotDelivered(string Message, SyncRemedy Remedy) : SharedWritePresentation
    {
        /// <summary>
        /// The message and remedy reach the branch exactly as stored, with no second blank check
        /// here.
        /// </summary>
        public override T Match<T>(
            Func<T> landed,
            Func<string, T> refused,
            Func<string, SyncRemedy, T> notDelivered,
            Func<BoundaryError, T> broken) => notDelivered(Message, Remedy);
    }

    /// <summary>Nothing could be read — a condition, not a thing the team decided.</summary>
    public sealed record Broken(BoundaryError Error) : SharedWritePresentation
    {
        public override T Match<T>(
            Func<T> landed,
            Func<string, T> refused,
            Func<string, SyncRemedy, T> notDelivered,
            Func<BoundaryError, T> broken) => broken(Error);
    }

    /// <summary>Fold every outcome once. A return without a branch does not compile — the point of closing
    /// the type — so a new outcome cannot land quietly as 'something went wrong'.</summary>
    public abstract T Match<T>(
        Func<T> landed,
        Func<string, T> refused,
        Func<string, SyncRemedy, T> notDelivered,
        Func<BoundaryError, T> broken);

    /// <summary>True only when Welsabex changed something on this machine AND taught the team.</summary>
    public bool IsLanded => Match(landed: () => true, refused: _ => false, notDelivered: (_, _) => false, broken: _ => false);

    /// <summary>True when the outcome cannot say the team has the change.</summary>
    public bool IsUnsure => Match(landed: () => false, refused: _ => false, notDelivered: (_, _) => true, broken: _ => true);

    /// <summary>
    /// Turn the route's answer into words for the person. Exhaustive over both the closed
    /// outcome union and the closed <see cref="BoundaryFailureTreatment"/> enum: a new treatment is a new
    /// arm to write, never a quiet 'something went wrong'.
    /// </summary>
    public static SharedWritePresentation From(SharedWriteOutcome outcome)
    {
        // A null outcome throws here, before any branch runs.
        ArgumentNullException.ThrowIfNull(outcome);

        // A blank or whitespace-only route message is swapped for CouldNotConfirm, so a
        // NotDelivered built here never shows empty words. Its remedy comes from the snapshot's
        // sync freshness, not from any error.
        return outcome.Match(
            written: _ => Landed.Instance,
            notDelivered: (snapshot, message) => new NotDelivered(
                string.IsNullOrWhiteSpace(message) ? CouldNotConfirm : message,
                SyncFreshnessPresentation.RemedyFor(snapshot.Sync.Freshness)),
            refused: Failure);
    }

    /// <summary>
    /// There is no discard arm, so an enum value not listed here throws SwitchExpressionException
    /// at runtime instead of quietly becoming Broken. RetryThisLaunch shares the WaitAndRetry
    /// remedy, and only Refusal keeps the team's words as a refusal.
    /// </summary>
    private static SharedWritePresentation Failure(BoundaryError error) => error.Treatment switch
    {
        BoundaryFailureTreatment.Refusal => new Refused(error.UserMessage),
        BoundaryFailureTreatment.EarnAccess => new NotDelivered(error.UserMessage, SyncRemedy.SignIn),
        BoundaryFailureTreatment.WaitAndRetry => new NotDelivered(error.UserMessage, SyncRemedy.WaitAndRetry),
        BoundaryFailureTreatment.RetryThisLaunch => new NotDelivered(error.UserMessage, SyncRemedy.WaitAndRetry),

        BoundaryFailureTreatment.ShowEnvironment => new Broken(error),
        BoundaryFailureTreatment.Resync => new Broken(error),
        BoundaryFailureTreatment.HandOff => new Broken(error),
        BoundaryFailureTreatment.PreserveLocalStart => new Broken(error),
        BoundaryFailureTreatment.ReturnToWork => new Broken(error),
        BoundaryFailureTreatment.StopStarting => new Broken(error),
    };
}
