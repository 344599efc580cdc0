using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The introduction version the host does not support, as <c>{"_0": 3}</c>.
/// </summary>
public sealed record IntroductionVersionArm
{
    [JsonPropertyName("_0")]
    public int Value { get; init; }
}
