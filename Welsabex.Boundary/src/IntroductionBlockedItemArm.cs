/*
 * Wraps one blocked item ID, which stays empty when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionBlockedItemArm
{
    [JsonPropertyName("blockedItemID")]
    public string BlockedItemID { get; init; } = string.Empty;
}
