using System.Collections.Generic;

namespace Welsabex.Boundary;

/// <summary>
/// The board, read-only. <see cref="Columns"/> is exactly what the host returned:
/// nothing is filtered, renamed, or joined against either taskboard file.
/// </summary>
public sealed record BoardSnapshot
{
    /// <summary>Non-null because a successful reply always carries the board.</summary>
    public required IReadOnlyList<BoardColumn> Columns { get; init; }

    /// <summary>Whether the request changed the board, when the host said so.</summary>
    public bool? Changed { get; init; }

    /// <summary>A stable task id created by <c>createFollowUp</c>, when the action admitted one authoritatively.</summary>
    public string? CreatedItemId { get; init; }

    /// <summary>The awareness projection's source-event count as last rendered — a change measure, not an item count.</summary>
    public required int EventCount { get; init; }

    /// <summary>
    /// The selected item's full detail (description, review gate state, etc.), present only
    /// when the read asked for one via <see cref="BoardRequestOptions.ItemId"/>.
    /// </summary>
    public TaskDetail? Detail { get; init; }

    /// <summary>
    /// The current host's admitted work-type vocabulary for the current viewer.
    /// </summary>
    public WorkspaceVocabularyProjection? Vocabulary { get; init; }

    /// <summary>
    /// Whether the opener's board version is first-observed, current, or stale, plus the
    /// rendering documents needed to materialise it.
    /// </summary>
    public IntroductionProjection? Introduction { get; init; }

    /// <summary>
    /// Collaborate's read-only waiting-review inbox. Present only when
    /// <see cref="BoardRequestOptions.HeadsUp"/> was true.
    /// </summary>
    public HeadsUpInbox? HeadsUp { get; init; }

    /// <summary>
    /// The opener's viewer-matched work, separated from ordinary board facts.
    /// </summary>
    public ViewerProjection? Viewer { get; init; }

    /// <summary>
    /// The bounded first-pass summary the host supplied when an agent asked this read a question.
    /// Present only on a read that named an <see cref="AgentBoardQuery"/> and reached the host.
    /// </summary>
    public AgentBoardReply? AgentBoard { get; init; }
}
