/*
 * Lists unavailability reasons as nullable arms: incomplete seed and inconsistent state use the
 * empty arm, and unsupported version uses its own type.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionUnavailableReason
{
    [JsonPropertyName("incompleteSeed")]
    public IntroductionArm? IncompleteSeed { get; init; }

    [JsonPropertyName("inconsistentState")]
    public IntroductionArm? InconsistentState { get; init; }

    [JsonPropertyName("unsupportedVersion")]
    public IntroductionVersionArm? UnsupportedVersion { get; init; }
}
