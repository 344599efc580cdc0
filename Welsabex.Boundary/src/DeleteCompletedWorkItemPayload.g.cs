using System.Text.Json.Serialization;
namespace Welsabex.Boundary;
public sealed record DeleteCompletedWorkItemPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
    
    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }

}
