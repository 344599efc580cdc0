/*
 * Closed record hierarchies for connection state: ConnectPhase covers reading setup, snapshotting,
 * failure, reporting off and guidance, and guidance nests a ConnectWait sub-state.
 */
using System;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record ConnectWait
{
    /// <summary>
    /// The private constructor lets only nested records derive, so these three cases form the full
    /// set.
    /// </summary>
    private ConnectWait() { }

    public sealed record Waiting(bool Approved) : ConnectWait;
    public sealed record Connected(string Label) : ConnectWait;
    public sealed record TimedOut(bool Approved) : ConnectWait;
}

public abstract record ConnectPhase
{
    private ConnectPhase() { }

    public sealed record ReadingSetup : ConnectPhase
    {
        /// <summary>
        /// No data is carried, so Instance is the sole value.
        /// </summary>
        private ReadingSetup() { }

        public static ReadingSetup Instance { get; } = new();
    }

    public sealed record Snapshotting(AgentConnectionSetup Setup) : ConnectPhase;

    public sealed record Failed(string Message) : ConnectPhase;

    public sealed record ReportingOff(AgentReportingOff Reason) : ConnectPhase;

    public sealed record Guidance(AgentConnectionSetup Setup, ValueList<Guid> Known, ConnectWait Wait) : ConnectPhase;
}
