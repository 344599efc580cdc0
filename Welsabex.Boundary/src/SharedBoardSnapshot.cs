namespace Welsabex.Boundary;

/// <summary>What the shared window opens to: sync state, the shared board, the
/// vocabulary projection, the agent surface, the viewer card, the heads-up inbox, and this
/// viewer's own sprint picks for the Sprints screen's echo-back.</summary>
/// <remarks><see cref="Board"/> is in the project Desk's own vocabulary — never aggregated across
/// projects. <see cref="FocusedBoard"/> is that same board for the one
/// project actually open and <see langword="null"/> everywhere else; call sites that need "the
/// open Desk" read that rather than defaulting to <see cref="Board"/>, which keeps rendering the
/// last known board while the Collective dormancy gate freezes the panel.</remarks>
public sealed record SharedBoardSnapshot
{
    /// <summary>
    /// Must be set at construction, because FocusedBoard reads Sync.ActiveProject with no null
    /// check.
    /// </summary>
    public required SyncSession Sync { get; init; }
    /// <summary>
    /// No initializer, so an unset board is null. FocusedBoard passes this value through, so it can
    /// be null even with a project open. A null FocusedBoard alone therefore doesn't prove no
    /// project is open.
    /// </summary>
    public IReadOnlyList<BoardColumn> Board { get; init; }

    /// <summary>Whether the sidecar's own <c>write.delivered</c> landed promptly after a write,
    /// null for reads (a board write reconciles by `appendAt`).</summary>
    public bool? Delivered { get; init; }

    /// <summary>The server-assigned item id of the item a <c>createItem</c> call returned,
    /// null for every other write. Present on
    /// the snapshot the write produces — never cached, same as <see cref="Delivered"/>.</summary>
    public string? CreatedItemId { get; init; }
    /// <summary>
    /// Unlike Sync, these projections are neither required nor defaulted. Each may be null on its
    /// own, and a consumer must handle every one being absent independently of the others.
    /// </summary>
    public TaskDetail? Detail { get; init; }
    public WorkspaceVocabularyProjection? Vocabulary { get; init; }
    public AgentBoardReply? AgentBoard { get; init; }
    public ViewerProjection? Viewer { get; init; }
    public HeadsUpInbox? HeadsUp { get; init; }

    /// <summary>this viewer's own <c>sprint-picks-{authUserId}.json</c>, threaded into both
    /// <c>getSharedBoard</c>'s two parallel projections so every snapshot that
    /// carries <see cref="TechDebtDrawer"/> already reflects this viewer's own picks/dismissals —
    /// blending it here rather than only at <c>getSharedWindow</c>'s connect-time call is what
    /// lets a later <c>getSharedBoard</c> refresh (a decoration on a re-derived item)
    /// reflect earlier local edits instead of clobbering them back to the server baseline.</summary>
    public SprintPickEcho? Sprints { get; init; }

    /// <summary>The server's cap-8 tech-debt ranking (baseline), rendered against the viewer's
    /// own blended picks when <see cref="Sprints"/> is present.
    /// Rank-01 a failure/blocker item is the "DEBT/BLOCKED" decoration and rank-02
    /// in-flight is "PLANNED NEXT"; the Sprints screen's "Why it was staged" echo also reads this
    /// baseline rather than the blended vector re-rank above. This reflects sprint-picks only, never
    /// a delegation task's own dependency closure.</summary>
    public IReadOnlyList<WorkItemCard> TechDebtDrawer { get; init; }

    /// <summary>The open Desk's own board, or `null` when no project is open. This is the read
    /// call sites that previously defaulted to `.Board` and rendered the last known one across a
    /// failed open should use instead.</summary>
    public IReadOnlyList<BoardColumn>? FocusedBoard => Sync.ActiveProject is null ? null : Board;
}
