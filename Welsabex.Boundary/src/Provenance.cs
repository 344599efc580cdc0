using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>Why a card exists: the explanation and the event, item and meeting IDs behind it.</summary>
public sealed record Provenance
{
    [JsonPropertyName("explanation")]
    public string Explanation { get; init; } = string.Empty;

    /// <summary>Event-kind items among <see cref="SourceItemIDs"/>.</summary>
    [JsonPropertyName("sourceEventIDs")]
    public IReadOnlyList<string> SourceEventIDs { get; init; } = [];

    /// <summary>
    /// Defaults to empty, so these lists are written as empty arrays rather than omitted.
    /// </summary>
    [JsonPropertyName("sourceItemIDs")]
    public IReadOnlyList<string> SourceItemIDs { get; init; } = [];

    /// <summary>Empty on a solo card.</summary>
    [JsonPropertyName("sourceMeetingIDs")]
    public IReadOnlyList<string> SourceMeetingIDs { get; init; } = [];
}
