using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// Internal, so it stays inside the library; Defect and Path are read-only.
/// </summary>
internal sealed class AgentWireException : Exception
{
    public AgentWireDefect Defect { get; }
    public string Path { get; }
}
