using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>What the shell should do after a wait step.</summary>
public abstract record ConnectWaitOutcome
{
    /// <summary>
    /// The private constructor limits outcomes to the nested cases; no other type can derive.
    /// </summary>
    private ConnectWaitOutcome()
    {
    }

    /// <summary>
    /// NothingYet and Stopped carry no data, so each exposes one shared instance.
    /// </summary>
    public sealed record NothingYet : ConnectWaitOutcome
    {
        private NothingYet()
        {
        }

        public static NothingYet Instance { get; } = new();
    }

    /// <summary>The app already marked the agent as connected; skip the separate first-request step.</summary>
    public sealed record Connected(AgentConnection Connection) : ConnectWaitOutcome;

    public sealed record ApprovedAwaitingFirstRequest(AgentConnection Connection) : ConnectWaitOutcome;

    public sealed record Stopped : ConnectWaitOutcome
    {
        private Stopped()
        {
        }

        public static Stopped Instance { get; } = new();
    }
}
