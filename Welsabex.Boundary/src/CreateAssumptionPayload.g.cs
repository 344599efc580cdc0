using System.Text.Json.Serialization;
using System.Collections.Generic;
namespace Welsabex.Boundary;
public sealed record CreateAssumptionPayload
{
    [JsonPropertyName("affectedPersonIDs")]
    public required IReadOnlyList<string> AffectedPersonIds { get; init; }
    
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
    
    [JsonPropertyName("createdBy")]
    public string? CreatedBy { get; init; }
    
    [JsonPropertyName("description")]
    public required string Description { get; init; }
    
    [JsonPropertyName("linkedWorkItemIDs")]
    public required IReadOnlyList<string> LinkedWorkItemIds { get; init; }
    
    [JsonPropertyName("title")]
    public required string Title { get; init; }

}
