using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Reply to a host command. Each slot carries the answer for the commands that produce it; agent
/// commands fill the agent task, board, or operation slots, other commands fill their own slots.
/// </summary>
public sealed record HostResponse
{
    /// <summary>
    /// Agent commands that list tasks answer here. The wire name is fixed by the attribute, so
    /// renaming the property leaves the JSON unchanged, but editing the string breaks every reader.
    /// Null means no agent task answer was given, which a reader can tell apart from an empty list.
    /// </summary>
    [JsonPropertyName("agentTasks")]
    public IReadOnlyList<AgentTaskProjection>? AgentTasks { get; init; }

    /// <summary>
    /// The agent board has its own slot and wire name, apart from the dashboard's "board" columns
    /// below. Readers of agent replies should look here and not under "board".
    /// </summary>
    [JsonPropertyName("agentBoard")]
    public AgentBoardReply? AgentBoard { get; init; }

    /// <summary>
    /// Agent commands that act rather than read put their result here. This is separate from the
    /// top-level "changed" and "ok" flags, which are nullable and plain bool respectively and are
    /// set independently of this slot.
    /// </summary>
    [JsonPropertyName("agentOperation")]
    public AgentOperationReply? AgentOperation { get; init; }

    /// <summary>The active-sprint Kanban board columns.</summary>
    [JsonPropertyName("board")]
    public IReadOnlyList<BoardColumn>? Board { get; init; }

    /// <summary>The active sprint filter, serialized through <see cref="SprintFilterConverter"/>.</summary>
    [JsonPropertyName("sprintPick"), JsonConverter(typeof(SprintFilterConverter))]
    public SprintFilter? SprintPick { get; init; }

    /// <summary>The sprint-selector entries.</summary>
    [JsonPropertyName("sprintPicker")]
    public IReadOnlyList<SprintPickerEntry>? SprintPicker { get; init; }

    /// <summary>The Tech Debt drawer rows.</summary>
    [JsonPropertyName("techDebtDrawer")]
    public IReadOnlyList<WorkItemCard>? TechDebtDrawer { get; init; }

    /// <summary>The "Your closed-sprint tasks" row.</summary>
    [JsonPropertyName("closedSprintTasks")]
    public ClosedSprintTasks? ClosedSprintTasks { get; init; }

    /// <summary>The document's Introduction chapter.</summary>
    [JsonPropertyName("introduction")]
    public IntroductionProjection? Introduction { get; init; }

    /// <summary>The viewer-identity projection.</summary>
    [JsonPropertyName("viewer")]
    public ViewerProjection? Viewer { get; init; }

    /// <summary>The root-project directory.</summary>
    [JsonPropertyName("catalog")]
    public ProjectCatalog? Catalog { get; init; }

    /// <summary>The sync-session readout.</summary>
    [JsonPropertyName("sync")]
    public SyncSession? Sync { get; init; }

    /// <summary>The shared roster.</summary>
    [JsonPropertyName("roster")]
    public SharedRoster? Roster { get; init; }

    /// <summary>Whether the command changed state.</summary>
    [JsonPropertyName("changed")]
    public bool? Changed { get; init; }

    /// <summary>Whether a delivery took place.</summary>
    [JsonPropertyName("delivered")]
    public bool? Delivered { get; init; }

    /// <summary>The work-item ID a create command produced.</summary>
    [JsonPropertyName("createdItemID")]
    public string? CreatedItemID { get; init; }

    /// <summary>The task-detail editor value that was read or saved.</summary>
    [JsonPropertyName("detail")]
    public TaskDetail? Detail { get; init; }

    /// <summary>The workspace vocabulary, carried as data on the reply.</summary>
    [JsonPropertyName("vocabulary")]
    public WorkspaceVocabularyProjection? Vocabulary { get; init; }

    /// <summary>The structured form of a typed error.</summary>
    [JsonPropertyName("error")]
    public HostErrorPayload? Error { get; init; }

    /// <summary>The Event Log's entry count.</summary>
    [JsonPropertyName("eventCount")]
    public int? EventCount { get; init; }

    /// <summary>The Heads-up inbox.</summary>
    [JsonPropertyName("headsUp")]
    public HeadsUpInbox? HeadsUp { get; init; }

    /// <summary>The dashboard's application id.</summary>
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    /// <summary>The momentum panel object.</summary>
    [JsonPropertyName("momentum")]
    public MomentumProjection? Momentum { get; init; }

    /// <summary>The momentum pressure projection.</summary>
    [JsonPropertyName("momentumPressure")]
    public MomentumPressureProjection? MomentumPressure { get; init; }

    /// <summary>The governed momentum result carried beside the reply.</summary>
    [JsonPropertyName("momentumGoverned")]
    public MomentumGovernedProjection? MomentumGoverned { get; init; }

    /// <summary>Whether the reply served a command.</summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }
}
