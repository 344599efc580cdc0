/*
 * Enumerations naming a board's two data sources and its three card lanes.
 */
namespace Welsabex.App.Shell;

using System.Text.Json;

public enum AgentBoardSource
{
    SyncSession,
    ProjectHost
}

public enum AgentCardLane
{
    Backlog,
    InProgress,
    Done
}
