using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>A person as the host names one: its id and the name to show.</summary>
public sealed record PersonReference
{
    [JsonPropertyName("displayName")] public string DisplayName { get; init; } = string.Empty;
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
}

/// <summary>An assumption bound to a task: its title, the state it stands in, and who leads it.</summary>
public sealed record AssumptionRow
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    /// <summary>Null when no one leads the assumption.</summary>
    [JsonPropertyName("person")] public PersonReference? Person { get; init; }
    /// <summary>The state as the host words it, such as "Open" or "Challenged".</summary>
    [JsonPropertyName("state")] public string State { get; init; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}

/// <summary>A task linked to the one in detail. An unresolved link is one this viewer cannot read.</summary>
public sealed record RelatedWorkItem
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("isUnresolved")] public bool IsUnresolved { get; init; }
    [JsonPropertyName("summary")] public string? Summary { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}

/// <summary>One blocker kind the picker offers, and whether that kind asks for a "what".</summary>
public sealed record BlockerKindOption
{
    [JsonPropertyName("id")] public BlockerKind Id { get; init; }
    [JsonPropertyName("takesWhat")] public bool TakesWhat { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}

/// <summary>
/// Who a blocker waits on: a known person, <c>{"person":{"id":…,"displayName":…}}</c>, or free text,
/// <c>{"text":{"_0":"…"}}</c>. A reference type, so a payload's null who leaves its key out.
/// </summary>
public sealed record BlockerWho
{
    [JsonPropertyName("person")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PersonReference? Person { get; init; }

    [JsonPropertyName("text")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BlockerWhoText? Text { get; init; }
}

/// <summary>The free-text arm of <see cref="BlockerWho"/>.</summary>
public sealed record BlockerWhoText
{
    [JsonPropertyName("_0")] public string Value { get; init; } = string.Empty;
}
