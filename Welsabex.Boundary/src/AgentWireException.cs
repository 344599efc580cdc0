/*
 * An exception naming a wire defect and the path where it was found.
 */
using System.Text.Json;

namespace Welsabex.Boundary;

internal sealed class AgentWireException(AgentWireDefect defect, string path, string message)
    : Exception(path + ": " + message)
{
    public AgentWireDefect Defect { get; } = defect;
    public string Path { get; } = path;
}
