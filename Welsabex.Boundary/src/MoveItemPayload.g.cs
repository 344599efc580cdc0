using System.Text.Json.Serialization;
namespace Welsabex.Boundary;
public sealed record MoveItemPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
    
    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
    
    [JsonPropertyName("status")]
    public required WorkStatus Status { get; init; }

}
