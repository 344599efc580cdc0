/*
 * Carries the reason object for the unavailable stage arm.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionUnavailableArm
{
    [JsonPropertyName("reason")]
    public IntroductionUnavailableReason Reason { get; init; }
}
