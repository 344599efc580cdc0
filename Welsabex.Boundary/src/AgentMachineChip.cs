namespace Welsabex.Boundary;

/// <summary>
/// One fleet machine's presence rollup for the lane chip: how many of its
/// reported tasks the board currently classifies Working, Quiet, or Waiting.
/// </summary>
public sealed record AgentMachineChip(
    AgentReportedMachine Machine,
    int Working,
    int Quiet,
    int Waiting);
