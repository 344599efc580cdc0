using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

#if false // Repeats BoundaryWire.cs's UpsertPersonPayload, RenamePersonPayload and UpdateWorkItemTextPayload, which are built.
public sealed record UpsertPersonPayload
{
    /// <summary>
    /// Wire names spell "ID" in capitals. The C# property names can change freely, but these
    /// strings are the contract and must match exactly.
    /// </summary>
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// When null, the "personID" key is left out of the JSON entirely rather than written as null.
    /// </summary>
    [JsonPropertyName("personID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PersonId { get; init; }

    [JsonPropertyName("role")]
    public required string Role { get; init; }
}

public sealed record RenamePersonPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("personID")]
    public required string PersonId { get; init; }
}

public sealed record UpdateWorkItemTextPayload
{
    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("itemID")]
    public required string ItemId { get; init; }

    [JsonPropertyName("summary")]
    public required string Summary { get; init; }

    [JsonPropertyName("title")]
    public required string Title { get; init; }
}

#endif

public sealed record ResolveAssumptionPayload
{
    /// <summary>
    /// Under the same rule, a null actor omits "actorID" from the payload.
    /// </summary>
    [JsonPropertyName("actorID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    [JsonPropertyName("assumptionID")]
    public required string AssumptionId { get; init; }

    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("note")]
    public required string Note { get; init; }

    [JsonPropertyName("outcome")]
    public required AssumptionResolutionOutcome Outcome { get; init; }
}

public sealed record ChallengeAssumptionPayload
{
    [JsonPropertyName("actorID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    [JsonPropertyName("assumptionID")]
    public required string AssumptionId { get; init; }

    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("reason")]
    public required string Reason { get; init; }

    [JsonPropertyName("type")]
    public required ChallengeType Type { get; init; }
}

public sealed record CommentOnAssumptionPayload
{
    [JsonPropertyName("actorID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActorId { get; init; }

    [JsonPropertyName("assumptionID")]
    public required string AssumptionId { get; init; }

    [JsonPropertyName("commandID")]
    public required string CommandId { get; init; }

    [JsonPropertyName("comment")]
    public required string Comment { get; init; }
}

#if false // Repeats BoundaryWire.cs's WorkLaneCommands, which is built: that copy refuses the Unknown lane WorkLane has.
/// <summary>
/// Helpers for canonical work-item lane moves and creates. <c>BlockedHere</c> is rejected before send.
/// </summary>
public static class WorkLaneCommands
{
    /// <summary>
    /// BlockedHere gives null rather than an exception, so callers must check for null before
    /// sending.
    /// </summary>
    public static WorkspaceCommand? Move(string commandId, string itemId, WorkLane lane) =>
        lane == WorkLane.BlockedHere ? null : WorkspaceCommand.ForMoveItemToLane(commandId, itemId, lane);

    public static WorkspaceCommand? Create(
        string commandId,
        WorkLane lane,
        string title,
        string summary,
        string suggestedRecovery) =>
        lane == WorkLane.BlockedHere
            ? null
            : WorkspaceCommand.ForCreateWorkItemInLane(commandId, lane, title, summary, suggestedRecovery);

    public static WorkspaceCommand? CreateWithBlocker(
        string commandId,
        WorkLane lane,
        string title,
        string summary,
        string suggestedRecovery,
        BlockerKind blockerKind,
        BlockerWho blockerWho,
        string blockerWhat) =>
        lane == WorkLane.BlockedHere || blockerKind == BlockerKind.Unknown
            ? null
            : WorkspaceCommand.ForCreateWorkItemInLaneWithBlocker(
                commandId,
                lane,
                title,
                summary,
                suggestedRecovery,
                blockerKind,
                blockerWho,
                blockerWhat);
}
#endif

[JsonConverter(typeof(WireEnumConverter<AgentCheckpointStatus>))]
public enum AgentCheckpointStatus
{
    /// <summary>
    /// Unknown is the zero value and has no wire name, so an unset or default field holds it. Keep
    /// it first in each enum so that default stays Unknown.
    /// </summary>
    Unknown,
    [WireName("pending")] Pending,
    [WireName("working")] Working,
    [WireName("completed")] Completed,
    [WireName("skipped")] Skipped,
    /// <summary>The detail view's names for a checkpoint in progress and one finished.</summary>
    Doing = Working,
    Done = Completed,
}

[JsonConverter(typeof(WireEnumConverter<AgentDoneWindow>))]
public enum AgentDoneWindow
{
    Unknown,
    /// <summary>
    /// Wire values are duration strings such as "48h", and only these three windows are named.
    /// </summary>
    [WireName("24h")] Day,
    [WireName("48h")] TwoDays,
    [WireName("7d")] Week,
}

[JsonConverter(typeof(WireEnumConverter<AgentHandOver>))]
public enum AgentHandOver
{
    Unknown,
    [WireName("asOwner")] AsOwner,
    [WireName("takeFirst")] TakeFirst,
    [WireName("noAssistedRoute")] NoAssistedRoute,
    /// <summary>The shell's names: an owner's task moves, another's is taken first and moved.</summary>
    Move = AsOwner,
    TransferAndMove = TakeFirst,
}

[JsonConverter(typeof(WireEnumConverter<AgentOperationControl>))]
public enum AgentOperationControl
{
    Unknown,
    [WireName("retire")] Retire,
    [WireName("keep")] Keep,
    /// <summary>The shell's name for a control the operation has retired.</summary>
    Done = Retire,
}

[JsonConverter(typeof(WireEnumConverter<AgentOperationFailureReason>))]
public enum AgentOperationFailureReason
{
    Unknown,
    [WireName("network")] Network,
    [WireName("noAccess")] NoAccess,
    [WireName("agentsOff")] AgentsOff,
    [WireName("updateRequired")] UpdateRequired,
    [WireName("serverTooOld")] ServerTooOld,
    [WireName("other")] Other,
}

[JsonConverter(typeof(WireEnumConverter<AgentOperationPresentation>))]
public enum AgentOperationPresentation
{
    Unknown,
    [WireName("answer")] Answer,
    [WireName("problem")] Problem,
    /// <summary>The shell's name for a problem presentation.</summary>
    Refusal = Problem,
}

[JsonConverter(typeof(WireEnumConverter<AgentProvider>))]
public enum AgentProvider
{
    Unknown,
    [WireName("codex")] Codex,
    [WireName("claude")] Claude,
    [WireName("other")] Other,
    /// <summary>
    /// The wire string "unknown" maps to Unspecified, a named provider value. The Unknown member
    /// above has no wire name and is separate from it.
    /// </summary>
    [WireName("unknown")] Unspecified,
}

[JsonConverter(typeof(WireEnumConverter<AgentReleaseAnswer>))]
public enum AgentReleaseAnswer
{
    Unknown,
    [WireName("keep")] Keep,
    [WireName("freeIt")] FreeIt,
    [WireName("moveToTechDebt")] MoveToTechDebt,
}

[JsonConverter(typeof(WireEnumConverter<AgentStateGlyph>))]
public enum AgentStateGlyph
{
    Unknown,
    [WireName("needsYou")] NeedsYou,
    [WireName("paused")] Paused,
    [WireName("actionNeeded")] ActionNeeded,
    [WireName("blocked")] Blocked,
    [WireName("testsFailing")] TestsFailing,
    [WireName("readyForReview")] ReadyForReview,
    [WireName("draftReview")] DraftReview,
    [WireName("mergeable")] Mergeable,
    [WireName("conflicting")] Conflicting,
    [WireName("behindBase")] BehindBase,
    [WireName("working")] Working,
    [WireName("waiting")] Waiting,
    [WireName("stale")] Stale,
    [WireName("passing")] Passing,
    [WireName("done")] Done,
}

[JsonConverter(typeof(WireEnumConverter<AgentTone>))]
public enum AgentTone
{
    Unknown,
    [WireName("accent")] Accent,
    [WireName("attention")] Attention,
    [WireName("information")] Information,
    [WireName("live")] Live,
    [WireName("problem")] Problem,
    [WireName("subdued")] Subdued,
}

/// <summary>Which board a linked task sits on.</summary>
[JsonConverter(typeof(WireEnumConverter<AgentTaskBoard>))]
public enum AgentTaskBoard
{
    Unknown,
    [WireName("agents")] Agents,
    [WireName("mine")] Mine,
    [WireName("you")] You,
}

[JsonConverter(typeof(WireEnumConverter<AssumptionResolutionOutcome>))]
public enum AssumptionResolutionOutcome
{
    Unknown,
    [WireName("maintainedAsProvided")] MaintainedAsProvided,
    [WireName("negotiationAccepted")] NegotiationAccepted,
    [WireName("conditionallyAccepted")] ConditionallyAccepted,
}

[JsonConverter(typeof(WireEnumConverter<ChallengeType>))]
public enum ChallengeType
{
    Unknown,
    [WireName("recordedFact")] RecordedFact,
}

/// <summary>
/// Why an agents payload could not be read. No wire names: it only travels inside this build.
/// </summary>
public enum AgentWireDefect
{
    MalformedPayload,
    UnknownVocabulary,
    IllegalCombination,
}
