/*
 * Host error as JSON: a kind, a message that defaults to empty, and a refusal left null when
 * absent.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record HostErrorPayload
{
    [JsonPropertyName("kind")]
    public HostErrorKind Kind { get; init; }

    [JsonPropertyName("message")]
    public string Message { get; init; } = string.Empty;

    [JsonPropertyName("refusal")]
    public HeadsUpAnswerRefusal? Refusal { get; init; }
}
