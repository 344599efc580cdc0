/*
 * Pairs a blocked item ID with an item ID, each empty when the JSON omits it.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionConfirmationArm
{
    [JsonPropertyName("blockedItemID")]
    public string BlockedItemID { get; init; } = string.Empty;

    [JsonPropertyName("itemID")]
    public string ItemID { get; init; } = string.Empty;
}
