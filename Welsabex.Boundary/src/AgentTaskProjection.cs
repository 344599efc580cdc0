/*
 * A task as it appears in JSON, with fixed property names. The strings start out empty, so a
 * payload that leaves out a property gives an empty string rather than null.
 */
namespace Welsabex.Boundary;

public sealed record AgentTaskProjection
{
    [System.Text.Json.Serialization.JsonPropertyName("taskID")]
    public string TaskID { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("isBlocked")]
    public bool IsBlocked { get; init; }

    /// <summary>
    /// The work data stays as an unparsed JsonElement, so its shape is left to the caller; it is
    /// null when absent.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("work")]
    public System.Text.Json.JsonElement? Work { get; init; }
}
