/*
 * Wire payload holding one required command ID, serialized as commandID.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record LoadSampleWorkspacePayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
}
