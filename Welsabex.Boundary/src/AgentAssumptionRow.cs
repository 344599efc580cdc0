namespace Welsabex.Boundary;

/// <summary>
/// Returns the checker/adder assumption row contract.
/// </summary>
public sealed record AgentAssumptionRow(
    string Title,
    string Line)
{
}
