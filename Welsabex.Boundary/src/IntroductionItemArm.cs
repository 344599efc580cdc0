/*
 * Maps the JSON key "_0" to Value, which stays empty when that key is missing.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionItemArm
{
    [JsonPropertyName("_0")]
    public string Value { get; init; } = string.Empty;
}
