using System;
using Welsabex.Auth;

namespace Welsabex.App.Shell;

/// <summary>
/// Explicit state machine for an agent operation on the run desk:
/// Idle → Confirming → InFlight → Done.
/// A confirmed operation is carried out while the desk stays responsive, and
/// its outcome is reported as a resolved answer.
/// </summary>
public abstract record AgentOpState
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these four states are the
    /// full set and every Match call covers each of them.
    /// </summary>
    private AgentOpState()
    {
    }

    /// <summary>Dispatches to the function matching the current state.</summary>
    public abstract T Match<T>(
        Func<T> idle,
        Func<Confirming, T> confirming,
        Func<InFlight, T> inFlight,
        Func<Done, T> done);

    /// <summary>No proposed or confirmed operation is pending.</summary>
    public sealed record Idle() : AgentOpState
    {
        /// <summary>
        /// Idle carries no data, and record equality treats any two Idle values as equal, so one
        /// shared instance serves every return to rest.
        /// </summary>
        public static Idle Instance { get; } = new Idle();

        /// <summary>
        /// Each override invokes only the delegate for its own state; adding a state means adding a
        /// Match parameter, which breaks every caller until it handles the new case.
        /// </summary>
        public override T Match<T>(
            Func<T> idle,
            Func<Confirming, T> confirming,
            Func<InFlight, T> inFlight,
            Func<Done, T> done) => idle();
    }

    /// <summary>
    /// The proposed operation awaits the developer's explicit confirmation or
    /// rejection.
    /// </summary>
    public sealed record Confirming(AgentOperationConfirmation Confirmation)
        : AgentOpState
    {
        public override T Match<T>(
            Func<T> idle,
            Func<Confirming, T> confirming,
            Func<InFlight, T> inFlight,
            Func<Done, T> done) => confirming(this);
    }

    /// <summary>
    /// A confirmed operation being carried out.
    /// </summary>
    public sealed record InFlight(long Token,
                                  AgentOperationRequest Request,
                                  string Title,
                                  AgentOpScope Scope) : AgentOpState
    {
        public override T Match<T>(
            Func<T> idle,
            Func<Confirming, T> confirming,
            Func<InFlight, T> inFlight,
            Func<Done, T> done) => inFlight(this);
    }

    /// <summary>
    /// A carried-out operation reached a terminal answer.
    /// </summary>
    public sealed record Done(AgentOperationRequest Request,
                              AgentOperationAnswer Answer,
                              AgentOpScope Scope) : AgentOpState
    {
        public override T Match<T>(
            Func<T> idle,
            Func<Confirming, T> confirming,
            Func<InFlight, T> inFlight,
            Func<Done, T> done) => done(this);
    }
}

/// <summary>
/// The durable outcome marker that survives after <see cref="AgentOpState" />
/// returns to <see cref="AgentOpState.Idle" />, holding the resolved request
/// and its answer.
/// </summary>
public sealed record AgentActionNotice(string TaskTitle,
                                       AgentOperationAnswer Answer,
                                       AgentOpScope Scope,
                                       long Serial,
                                       AgentOperationRequest Request);
