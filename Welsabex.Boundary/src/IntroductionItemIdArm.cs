/*
 * Wraps one item ID under the JSON key "itemID", empty by default.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record IntroductionItemIdArm
{
    [JsonPropertyName("itemID")]
    public string ItemID { get; init; } = string.Empty;
}
