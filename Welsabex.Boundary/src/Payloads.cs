/*
 * Defines immutable JSON message shapes for commands that create work items, change an item's
 * recovery text or blocker fields, and link an unblocking task to a blocked item. Each record
 * carries a command identifier alongside its data. Each property has a fixed wire key, and keys
 * holding identifiers end in "ID". Because these are records, two payloads with equal property
 * values compare equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// CreateWorkItemPayload: requires Title, Status, Summary, SuggestedRecovery, CommandId
/// </summary>
public sealed record CreateWorkItemPayload
{
    /// <summary>
    /// The key "commandID" keeps an uppercase "ID", which a plain camelCase naming policy would not
    /// produce, so the explicit attribute fixes it. As a required member it must be set in object
    /// initializers, and System.Text.Json rejects JSON that lacks it.
    /// </summary>
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("status")]
    public required WorkStatus Status { get; init; }
    
    [JsonPropertyName("suggestedRecovery")]
    public required string SuggestedRecovery { get; init; }
    
    [JsonPropertyName("summary")]
    public required string Summary { get; init; }
    
    [JsonPropertyName("title")]
    public required string Title { get; init; }
}

/// <summary>
/// CreateWorkItemInLanePayload: requires Title, Lane, Summary, SuggestedRecovery, CommandId
/// </summary>
public sealed record CreateWorkItemInLanePayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    /// <summary>
    /// Unlike CreateWorkItemPayload, this shape names a lane instead of a status.
    /// </summary>
    [JsonPropertyName("lane")]
    public required WorkLane Lane { get; init; }
    
    [JsonPropertyName("suggestedRecovery")]
    public required string SuggestedRecovery { get; init; }
    
    [JsonPropertyName("summary")]
    public required string Summary { get; init; }
    
    [JsonPropertyName("title")]
    public required string Title { get; init; }
}

/// <summary>
/// UpdateSuggestedRecoveryPayload: requires ItemId, SuggestedRecovery, CommandId
/// </summary>
public sealed record UpdateSuggestedRecoveryPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
    
    [JsonPropertyName("suggestedRecovery")]
    public required string SuggestedRecovery { get; init; }
}

/// <summary>
/// UpdateBlockerFieldsPayload: requires ItemId, Kind, What, CommandId
/// and optionally Who.
/// </summary>
public sealed record UpdateBlockerFieldsPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
    
    [JsonPropertyName("kind")]
    public required BlockerKind Kind { get; init; }
    
    [JsonPropertyName("what")]
    public required string What { get; init; }
    
    /// <summary>
    /// Who is the only optional field in this record. When it is null, serialization leaves out the
    /// "who" key instead of writing a null value.
    /// </summary>
    [JsonPropertyName("who")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BlockerWho Who { get; init; }
}

/// <summary>
/// LinkUnblockingTaskPayload: requires BlockedItemId, ItemId, CommandId
/// </summary>
public sealed record LinkUnblockingTaskPayload
{
    /// <summary>
    /// Both identifiers are required strings of the same type, so nothing here stops them from
    /// being swapped or equal. Only their JSON keys tell them apart.
    /// </summary>
    [JsonPropertyName("blockedItemID")]
    public required string BlockedItemId { get; init; }

    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }
}

/// <summary>
/// CreateWorkItemInLaneWithBlockerPayload: requires BlockerKind, BlockerWhat, Lane,
/// Summary, SuggestedRecovery, Title, CommandId and optionally BlockerWho
/// </summary>
public sealed record CreateWorkItemInLaneWithBlockerPayload
{
    /// <summary>
    /// Combines the lane-create fields with the blocker fields of UpdateBlockerFieldsPayload. The
    /// blocker fields get a "blocker" prefix so they can sit flat beside the item's own fields.
    /// </summary>
    [JsonPropertyName("blockerKind")]
    public required BlockerKind BlockerKind { get; init; }

    [JsonPropertyName("blockerWhat")]
    public required string BlockerWhat { get; init; }

    /// <summary>
    /// Follows the same null-omission rule as Who in UpdateBlockerFieldsPayload.
    /// </summary>
    [JsonPropertyName("blockerWho")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public BlockerWho BlockerWho { get; init; }

    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("lane")]
    public required WorkLane Lane { get; init; }
    
    [JsonPropertyName("suggestedRecovery")]
    public required string SuggestedRecovery { get; init; }
    
    [JsonPropertyName("summary")]
    public required string Summary { get; init; }
    
    [JsonPropertyName("title")]
    public required string Title { get; init; }
}
