using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// Everything the connecting window can react to: the user's button presses, and the completion
// of each side effect it asks the host for.
public abstract record ConnectEvent
    {
    /// <summary>
    /// Private, so only the records nested here can derive from it, which keeps the set of events
    /// closed.
    /// </summary>
    private ConnectEvent()
        {
        }

    /// <summary>
    /// The user asked to try the connection again.
    /// </summary>
    /// <param name="ProjectId">What the user wants to open when it connects, if any.</param>
    public sealed record Restart(Guid? ProjectId) : ConnectEvent;

    // The user asked for a recheck of the agent's status.
    public sealed record CheckStatus : ConnectEvent
        {
        /// <summary>
        /// Carries no data, so one shared instance serves every request; the private constructor
        /// below makes callers use it instead of new.
        /// </summary>
        public static CheckStatus Instance { get; } = new();
        private CheckStatus()
            {
            }
        }

    public sealed record ProjectUnavailable(ConnectTicket Ticket) : ConnectEvent;

    public sealed record SetupLoaded(AgentConnectionSetup Setup, ConnectTicket Ticket) : ConnectEvent;

    public sealed record SetupFailed(ConnectProblem Problem, ConnectTicket Ticket) : ConnectEvent;

    public sealed record ConnectionsRead(ConnectionsLoadState LoadState, ValueList<Guid> Ids, ConnectTicket Ticket)
        : ConnectEvent;

    public sealed record WaitEnded(ConnectWaitOutcome Outcome, bool Cancelled, ConnectTicket Ticket)
        : ConnectEvent;
    }
