/*
 * Immutable records carry display-ready data for a sprints page, where the page record holds one
 * entry per open and closed sprint plus edit state for a new sprint and an orphan. Required
 * members must be set in an object initializer, and with-expressions give changed copies.
 */
using System.Collections.Immutable;

namespace Welsabex.App.Shell;

/// <summary>
/// Dates, Bar and Notice arrive as finished strings, and CanEdit and CanEnd are stored as given;
/// nothing here formats or computes them.
/// </summary>
public sealed record OpenSprintPresentation
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required string Goal { get; init; }
    public required string EmptyGoal { get; init; }
    public required string Dates { get; init; }
    public required string Bar { get; init; }
    public required ImmutableArray<ReportedLine> Reported { get; init; }
    public required bool CanEdit { get; init; }
    public required bool CanEnd { get; init; }
    public required string EndTitle { get; init; }
    public required SprintEditPresentation Editing { get; init; }
    public required SprintConfirmPresentation Confirm { get; init; }
    public required string Notice { get; init; }
}

/// <summary>
/// Unlike the open record, this one holds expansion and reopen fields and no edit state.
/// </summary>
public sealed record ClosedSprintPresentation
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required string Goal { get; init; }
    public required string Dates { get; init; }
    public required ImmutableArray<ReportedLine> Reported { get; init; }
    public required bool IsExpanded { get; init; }
    public required bool CanReopen { get; init; }
    public required string ReopenTitle { get; init; }
    public required SprintConfirmPresentation Confirm { get; init; }
    public ClosedSprintTasks? Tasks => null;
}

// The tasks a closed sprint remembers.
public sealed record ClosedSprintTasks(
    ImmutableArray<string> Done,
    ImmutableArray<string> Unfinished);

public sealed record SprintsPagePresentation
{
    public required bool IsOff { get; init; }

    /// <summary>
    /// OffLine and OffPath follow IsOff alone. When it is true, both return fixed text, and when it
    /// is false, both are null, so a view can test for null.
    /// </summary>
    public string? OffLine =>
        IsOff ? "This project doesn’t work in sprints. Turn on Work in sprints in Settings first." : null;

    public string? OffPath => IsOff ? "Settings › Projects › Sprints" : null;

    public required string Impact { get; init; }
    public required bool CanEditImpact { get; init; }
    public required bool ShowsNewSprint { get; init; }
    public required bool CanStartNewSprint { get; init; }
    public required SprintEditPresentation NewSprint { get; init; }
    public required ImmutableArray<OpenSprintPresentation> Open { get; init; }
    public required ImmutableArray<ClosedSprintPresentation> Closed { get; init; }
    public required SprintEditPresentation Orphan { get; init; }
}
