using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record TaskDetail
{
    [JsonPropertyName("affectedPeople")] public IReadOnlyList<PersonReference> AffectedPeople { get; init; } = [];
    [JsonPropertyName("assumptions")] public IReadOnlyList<AssumptionRow> Assumptions { get; init; } = [];
    /// <summary>
    /// Null means no active blocker; BlockerKindOptions still arrives so one can be added.
    /// </summary>
    [JsonPropertyName("blocker")] public BlockerDetail? Blocker { get; init; }

    /// <summary>
    /// The three blocker kind choices the picker offers, in Core's declaration order,
    /// titles resolved at authoring. Always present — Core emits all three
    /// on every read, so an EMPTY list means an old build, which the app omits.
    /// </summary>
    [JsonPropertyName("blockerKindOptions")] public IReadOnlyList<BlockerKindOption> BlockerKindOptions { get; init; } = [];
    [JsonPropertyName("dependencies")] public IReadOnlyList<RelatedWorkItem> Dependencies { get; init; } = [];
    [JsonPropertyName("downstream")] public IReadOnlyList<RelatedWorkItem> Downstream { get; init; } = [];
    /// <summary>
    /// This is not an identifier – it is a string that looks like one.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    /// <summary>
    /// The people available as “Who's affected” candidates — the workspace
    /// roster minus anyone already on the task. Server-computed, like the pickers.
    /// </summary>
    [JsonPropertyName("personCandidates")] public IReadOnlyList<PersonReference> PersonCandidates { get; init; } = [];
    [JsonPropertyName("unblockedBy")] public IReadOnlyList<RelatedWorkItem> UnblockedBy { get; init; } = [];
    /// <summary>
    /// A single item, unlike UnblockedBy, so it reads as null when absent rather than empty.
    /// </summary>
    [JsonPropertyName("unblocks")] public RelatedWorkItem? Unblocks { get; init; }
}

/// <summary>
/// The *active* blocker — the non-resolved row, already projected.
/// Not a kind+resolved pair the app derives from: the host owns which row is
/// active and says so, the app just renders.
/// </summary>
public sealed record BlockerDetail
{
    /// <summary>
    /// No default, so a missing kind reads as the enum's zero value instead of failing.
    /// </summary>
    [JsonPropertyName("kind")] public BlockerKind Kind { get; init; }
    /// <summary>Core's "…" fallbacks for the missing-input case: a present, sayable string per kind.</summary>
    [JsonPropertyName("kindTitle")] public string KindTitle { get; init; } = string.Empty;
    /// <summary>
    /// Optional, unlike Reason and What, which read as empty strings when absent.
    /// </summary>
    [JsonPropertyName("owner")] public PersonReference? Owner { get; init; }
    [JsonPropertyName("reason")] public string Reason { get; init; } = string.Empty;
    /// <summary>
    /// Custom reasons stay visible explicitly — never disguised as
    /// vocabulary. The host decides; the app reads.
    /// </summary>
    [JsonPropertyName("reasonIsCustom")] public bool ReasonIsCustom { get; init; }
    [JsonPropertyName("what")] public string What { get; init; } = string.Empty;
    /// <summary>
    /// Null when absent; nothing here ties it to Owner.
    /// </summary>
    [JsonPropertyName("who")] public BlockerWho? Who { get; init; }
}
