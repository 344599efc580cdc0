using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Who the host took the viewer to be, and how it resolved them. Only a viewer grounded in the
/// signed-in account is named as the author of an assumption command.
/// </summary>
public sealed record ViewerProjection
{
    [JsonPropertyName("person")] public PersonReference? Person { get; init; }
    [JsonPropertyName("resolvedBy")] public ViewerResolution ResolvedBy { get; init; }

    [JsonIgnore] public bool IsAccountGrounded => ResolvedBy.IsAccountGrounded();
}
