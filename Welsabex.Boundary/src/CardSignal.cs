using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One typed observation about a card, described by its <see cref="Kind"/> and
/// <see cref="Tone"/>.</summary>
public sealed record CardSignal
{
    /// <summary>The supporting sentence when there is one.</summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    /// <summary>
    /// Defaults to empty, which is written out, unlike a null Detail.
    /// </summary>
    [JsonPropertyName("icon")]
    public string Icon { get; init; } = string.Empty;

    /// <summary>
    /// Kind and Tone are enums with no string converter here, so they travel as their numeric
    /// values.
    /// </summary>
    [JsonPropertyName("kind")]
    public CardSignalKind Kind { get; init; }

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonPropertyName("tone")]
    public SignalTone Tone { get; init; }
}
