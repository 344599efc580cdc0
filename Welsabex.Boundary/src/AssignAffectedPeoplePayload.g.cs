using System.Text.Json.Serialization;
using System.Collections.Generic;
namespace Welsabex.Boundary;
public sealed record AssignAffectedPeoplePayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }
    
    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
    
    [JsonPropertyName("peopleIDs")]
    public required IReadOnlyList<string> PeopleIds { get; init; }

}
