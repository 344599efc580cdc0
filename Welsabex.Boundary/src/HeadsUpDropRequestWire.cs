using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>The wire shape of a `dropRequest`, as written back.</summary>
internal sealed record HeadsUpDropRequestWire(
    [property: JsonPropertyName("agentLabel")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? AgentLabel,
    [property: JsonPropertyName("dueAt")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DueAt,
    [property: JsonPropertyName("reason")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Reason,
    [property: JsonPropertyName("request")]
    string Request,
    [property: JsonPropertyName("state")]
    string State,
    [property: JsonPropertyName("taskTitle")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? TaskTitle,
    [property: JsonPropertyName("then")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Then);
