namespace Welsabex.Boundary;

/// <summary>
/// Returns the checker/adder phase-card row contract.
/// </summary>
public sealed record AgentPhaseRow(
    string Title,
    AgentCheckpointStatus Status,
    string VisibleStatusTitle,
    string Spoken)
{
}
