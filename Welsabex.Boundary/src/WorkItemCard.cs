using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// A work item as the CLI publishes it: delegation, recovery, provenance and relations precomputed.
/// </summary>
public sealed record WorkItemCard
{
    /// <summary>
    /// Absent properties keep these defaults, so a packet that omits a required string or list
    /// still decodes to empty values rather than null. The nullable properties below stay null when
    /// absent.
    /// </summary>
    public WorkItemCard() => (Id, Provenance, Signals, SuggestedRecovery, Summary, TaskKindGlyph, TaskKindLabel, TaskKindTitle, Title) =
        (string.Empty, new Provenance(), [], string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Nullable so an absent flag stays distinct from an explicit false; MoveToTechDebt reads both
    /// this and the block reason.
    /// </summary>
    [JsonPropertyName("canMoveToTechDebt")] public bool? CanMoveToTechDebt { get; init; }
    [JsonPropertyName("handToAgents")] public AgentHandOver? HandToAgents { get; init; }
    [JsonPropertyName("id")] public string Id { get; init; }
    [JsonPropertyName("moveToTechDebtBlock")] public string? MoveToTechDebtBlock { get; init; }

    /// <summary>Whether, and why not, this item can be moved to tech debt, derived from the bare flag and block reason.</summary>
    [JsonIgnore] public TechDebtMoveOffer MoveToTechDebt => TechDebtMoveOffer.Of(CanMoveToTechDebt, MoveToTechDebtBlock);

    /// <summary>
    /// Defaults to an empty Provenance, whose own constructor empties its lists.
    /// </summary>
    [JsonPropertyName("provenance")] public Provenance Provenance { get; init; }
    [JsonPropertyName("runsOn")] public TaskRunsOn? RunsOn { get; init; }
    [JsonPropertyName("signals")] public IReadOnlyList<CardSignal> Signals { get; init; }
    [JsonPropertyName("splitFrom")] public string? SplitFrom { get; init; }
    [JsonPropertyName("status")] public WorkStatus Status { get; init; }
    [JsonPropertyName("suggestedRecovery")] public string SuggestedRecovery { get; init; }
    [JsonPropertyName("summary")] public string Summary { get; init; }
    [JsonPropertyName("taskKind")] public string? TaskKind { get; init; }
    [JsonPropertyName("taskKindGlyph")] public string TaskKindGlyph { get; init; }
    [JsonPropertyName("taskKindLabel")] public string TaskKindLabel { get; init; }
    [JsonPropertyName("taskKindTitle")] public string TaskKindTitle { get; init; }
    [JsonPropertyName("techDebt")] public bool? TechDebt { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; }

    /// <summary>Present on rows that stand for a collective task, not a directly executable item.</summary>
    [JsonPropertyName("collective")] public CollectiveCard? Collective { get; init; }
}

/// <summary>A signal chip the CLI decided exists for this item.</summary>
public sealed record CardSignal
{
    /// <summary>
    /// As on WorkItemCard, a chip missing its icon or label decodes with empty strings; Detail
    /// stays null when absent.
    /// </summary>
    public CardSignal() => (Icon, Label) = (string.Empty, string.Empty);

    [JsonPropertyName("detail")] public string? Detail { get; init; }
    [JsonPropertyName("icon")] public string Icon { get; init; }
    [JsonPropertyName("kind")] public CardSignalKind Kind { get; init; }
    [JsonPropertyName("label")] public string Label { get; init; }
    [JsonPropertyName("tone")] public SignalTone Tone { get; init; }
}

/// <summary>Why an item is here: the meetings, events or items it came from.</summary>
public sealed record Provenance
{
    /// <summary>
    /// Every list starts empty, so a packet that lists no sources of one kind reads as an empty
    /// list.
    /// </summary>
    public Provenance() => (Explanation, SourceEventIDs, SourceItemIDs, SourceMeetingIDs) =
        (string.Empty, [], [], []);

    [JsonPropertyName("explanation")] public string Explanation { get; init; }
    [JsonPropertyName("sourceEventIDs")] public IReadOnlyList<string> SourceEventIDs { get; init; }
    [JsonPropertyName("sourceItemIDs")] public IReadOnlyList<string> SourceItemIDs { get; init; }
    [JsonPropertyName("sourceMeetingIDs")] public IReadOnlyList<string> SourceMeetingIDs { get; init; }
}
