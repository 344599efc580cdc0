using System;

namespace Welsabex.Boundary;

/// <summary>
/// Everything a consumer must decide before a host exists: where the host lives,
/// how it is launched, which spawn preflight to run, and every deadline that bounds
/// the boundary's work. There are no defaults for the paths — a consumer that cannot
/// say where its host executable is cannot start one, so a default would paper over
/// a defect rather than avoid it.
/// </summary>
public sealed record WelsabexHostOptions
{
    /// <summary>
    /// The budget granted to the agent's own work within an agent operation: 90 seconds.
    /// Together with <see cref="AgentOperationMargin"/> it forms the default of <see cref="AgentOperationTimeout"/>.
    /// </summary>
    public static readonly TimeSpan CoreAgentActionBudget = TimeSpan.FromSeconds( 90 );

    /// <summary>
    /// The margin added to <see cref="CoreAgentActionBudget"/> when <see cref="AgentOperationTimeout"/> is
    /// left at its default, for the work this boundary's clock measures beyond the agent's own allowance.
    /// </summary>
    public static readonly TimeSpan AgentOperationMargin = TimeSpan.FromSeconds( 10 );

    /// <summary>
    /// The constructor runs before the object initializer, so a consumer's init value for
    /// AgentOperationTimeout replaces this default.
    /// </summary>
    public WelsabexHostOptions()
    {
        // With the shown constants the default is 90 s + 10 s = 100 s.
        AgentOperationTimeout = CoreAgentActionBudget + AgentOperationMargin;
    }

    /// <summary>
    /// Full path to the host executable. It is started here, never built here.
    /// </summary>
    public required string HostExecutablePath { get; init; }

    /// <summary>
    /// How the host process is started.
    /// </summary>
    public required HostLaunch Launch { get; init; }

    /// <summary>
    /// Which spawn preflight runs before a host is started.
    /// </summary>
    public required HostSpawnCheck SpawnCheck { get; init; }

    /// <summary>
    /// How long an exchange may take before it is reported as a timeout. Fifteen seconds
    /// on a local pipe is bug detection, not a performance target.
    /// </summary>
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds( 15 );

    /// <summary>
    /// How long an agent operation may take before it is reported as a timeout. Defaults to
    /// <see cref="CoreAgentActionBudget"/> plus <see cref="AgentOperationMargin"/>.
    /// </summary>
    public TimeSpan AgentOperationTimeout { get; init; }

    /// <summary>The longest Dispose waits for each step of a clean host shutdown.</summary>
    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds( 5 );

    /// <summary>Whether one host death is answered with one bounded restart, then surfaced rather than masked.</summary>
    public bool RestartOnHostDeath { get; init; } = true;
}
