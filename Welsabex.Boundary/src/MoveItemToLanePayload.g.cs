using System.Text.Json.Serialization;
namespace Welsabex.Boundary;
public sealed record MoveItemToLanePayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
    
    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
    
    [JsonPropertyName("lane")]
    public required WorkLane Lane { get; init; }

}
