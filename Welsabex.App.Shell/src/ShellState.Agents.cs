using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The agents board: its query, what was applied of it, the selection, the operation under way and
// the notice it left.
public sealed partial record ShellState
{
    public AppliedAgentBoard AgentBoard { get; init; } = AppliedAgentBoard.NotAsked;

    public AgentTaskSelection AgentSelection { get; init; } = AgentTaskSelection.None;

    /// <summary>The machine's locale and time zone that agent queries carry, or why they cannot be read.</summary>
    public AgentQueryEnvironment AgentEnvironment { get; init; } = AgentQueryEnvironment.Current();

    public AgentOpState AgentOperation { get; init; } = AgentOpState.Idle.Instance;

    public AgentActionNotice? AgentNotice { get; init; }

    public AgentProvider? AgentProvider { get; init; }

    public AgentDoneWindow AgentDoneWindow { get; init; } = AgentDoneWindow.TwoDays;

    /// <summary>Counts agent queries, so the host can tell a newer one from an older.</summary>
    public long AgentQueryGeneration { get; init; }

    /// <summary>The task a hand-over just sent to the agents, which the notice offers to show (not one that failed).</summary>
    public bool CanShowHandedOverTask =>
        AgentNotice is { Request: AgentOperationRequest.Enroll, Answer.IsProblem: false } && CanSwitchTaskSurface && SwitchTarget is null;

    /// <summary>
    /// The agent board the shared reads ask for: the project's done window, provider and selection,
    /// in this machine's locale and zone. Null without a shared project, or when the query is refused.
    /// </summary>
    public AgentBoardQuery? AgentQuery() =>
        !ShowsSharedReads ? null
        : AgentEnvironment.Match<AgentBoardQuery?>(
            valid => AgentBoardQuery.TryCreate(
                    AgentQueryGeneration, AgentDoneWindow, AgentProvider, AgentSelection.TaskId,
                    valid.Locale, valid.TimeZone, AgentsSprintFilter)
                .Match<AgentBoardQuery?>(query => query, _ => null),
            _ => null);

    /// <summary>The agent board is taken back to not asked, as after a reply that was dropped.</summary>
    public ShellState AgentBoardWithdrawn() =>
        ReferenceEquals(AgentBoard, AppliedAgentBoard.NotAsked) ? this : this with { AgentBoard = AppliedAgentBoard.NotAsked };

    /// <summary>The agents board and what was chosen on it go with the project or account they belonged to.</summary>
    public ShellState AgentsLeft() => AgentBoardWithdrawn() with
    {
        AgentSelection = AgentTaskSelection.None,
        AgentOperation = AgentOpState.Idle.Instance,
        AgentNotice = null,
    };

    /// <summary>Folds the agent board an operation's answer carried, when it answers the query shown.</summary>
    /// <remarks>
    /// A reply to another ask than the one the state makes now, or a board of another generation or
    /// project, changes nothing; an unreadable board is a fault.
    /// </remarks>
    public ShellState AgentBoardFolded(AgentBoardQuery? query, AgentBoardReply? reply) =>
        query is null || reply is null || query != AgentQuery() ? this
        : reply.Match<ShellState>(
            board => board.Generation == query.Generation && (board.ProjectId is null || board.ProjectId == ActiveProjectId)
                ? this with { AgentBoard = new AppliedAgentBoard.Applied(board, AgentBoardSource.SyncSession) }
                : this,
            (defect, detail) => this with { AgentBoard = new AppliedAgentBoard.Fault($"{defect}: {detail}", AgentBoardSource.SyncSession) });
}
