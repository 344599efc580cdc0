/*
 * Bundles coach steps, a presentation and an introduction stage into one JSON object.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionProjection
{
    /// <summary>
    /// Starts as an empty list when the JSON omits coach.
    /// </summary>
    [JsonPropertyName("coach")]
    public IReadOnlyList<IntroductionCoachStep> Coach { get; init; } = [];

    [JsonPropertyName("presentation")]
    public IntroductionPresentation Presentation { get; init; }

    [JsonPropertyName("stage")]
    public IntroductionStage Stage { get; init; }
}
