/*
 * Four enumerations for agent presentation: panel kinds from Unavailable through Settled, connect
 * handoff routes, reasons reporting is off, and trailing reporting states.
 */
using System.Text.Json;

namespace Welsabex.App.Shell {
    public enum AgentPanelKind {
        Unavailable,
        UpdateRequired,
        NoAccess,
        Error,
        Working,
        Settled
    }

    public enum AgentConnectHandoff {
        Form,
        Command,
        Terminal,
        Web
    }

    public enum AgentReportingOff {
        CanTurnOn,
        NotOwner,
        HasHistory,
        CollieBound,
        Unavailable
    }

    public enum AgentReportingTrailing {
        Checking,
        On,
        Off,
        TurnOn,
        Retry
    }
}
