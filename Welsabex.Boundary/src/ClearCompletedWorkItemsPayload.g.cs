using System.Text.Json.Serialization;
namespace Welsabex.Boundary;
public sealed record ClearCompletedWorkItemsPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

}
