namespace Welsabex.Boundary;

/// <summary>
/// Returns the checker/adder operator-message row contract.
/// </summary>
public sealed record AgentMessageRow(
    string Heading,
    string Prompt,
    string Answer,
    string OpenTaskId)
{
}
