using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>The wire form of a work item card: its title, summary, status, typed signals,
/// provenance and an optional collective rollup.</summary>
public sealed record WorkItemCard
{
    /// <summary>
    /// Defaults to empty, so a card read without an id still deserializes.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty provenance, so the member is written as an object with empty fields
    /// rather than left out.
    /// </summary>
    [JsonPropertyName("provenance")]
    public Provenance Provenance { get; init; } = new();

    /// <summary>
    /// Defaults to an empty list, so a card with no signals is written as an empty array, never
    /// null.
    /// </summary>
    [JsonPropertyName("signals")]
    public IReadOnlyList<CardSignal> Signals { get; init; } = [];

    /// <summary>Read together with <see cref="Signals"/>.</summary>
    [JsonPropertyName("status")]
    public WorkStatus Status { get; init; }

    [JsonPropertyName("suggestedRecovery")]
    public string SuggestedRecovery { get; init; } = string.Empty;

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;

    /// <summary>Omitted from the wire when absent.</summary>
    [JsonPropertyName("collective")]
    public CollectiveCard? Collective { get; init; }
}
