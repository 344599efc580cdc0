using System.Collections.Immutable;
using System.Diagnostics;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>The task board as the board view draws it: its lanes, in order.</summary>
public sealed record BoardPresentation(IReadOnlyList<BoardColumnPresentation> Columns)
{
    public static BoardPresentation Empty { get; } = new([]);

    public bool Equals(BoardPresentation? other) => other is not null && Columns.SequenceEqual(other.Columns);

    public override int GetHashCode() => Columns.Count;

    /// <summary>
    /// The board's lanes from the host's columns: teammate capsules resolved, every card movable
    /// only while a gesture is accepted, and a done lane that offers clearing once it holds cards.
    /// </summary>
    public static BoardPresentation For(IReadOnlyList<BoardColumn> columns, bool mayMutate, bool notSharedYet = false)
    {
        ArgumentNullException.ThrowIfNull(columns);
        return new BoardPresentation([.. columns
            .Where(column => column.Id != WorkLane.Unknown)
            .Select(column => BoardColumnPresentation.For(column, mayMutate, notSharedYet))]);
    }

    /// <summary>The board the state shows: the shared board with its drawn moves when there is one, else the local one.</summary>
    public static BoardPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var columns = state.SharedBoard is { } shared ? DrawnMove.Over(shared, state.DrawnMoves) : state.Board?.Columns;
        return columns is null
            ? Empty
            : BoardSprintPresentation.Dressed(For(columns, state.AcceptsGesture), state);
    }
}

/// <summary>One lane of the board.</summary>
public sealed record BoardColumnPresentation
{
    public required WorkLane Lane { get; init; }

    public required string Title { get; init; }

    public required IReadOnlyList<CardPresentation> ActiveCards { get; init; }

    public required IReadOnlyList<CardPresentation> BlockedCards { get; init; }

    /// <summary>Whether "Clear Done" clears every sprint's done tasks rather than the shown ones.</summary>
    public bool ClearsAllSprints { get; init; }

    public int Count => ActiveCards.Count + BlockedCards.Count;

    public bool ShowsBlockedSection => BlockedCards.Count > 0;

    /// <summary>New tasks are made in the backlog and in progress, not straight into done.</summary>
    public bool SupportsInlineTaskCreation => Lane is WorkLane.Backlog or WorkLane.InProgress;

    public bool OffersClearCompleted => Lane == WorkLane.Done && Count > 0;

    public bool OffersDeleteDropZone => Lane == WorkLane.Done;

    public bool Equals(BoardColumnPresentation? other) =>
        other is not null && Lane == other.Lane && Title == other.Title && ClearsAllSprints == other.ClearsAllSprints
        && ActiveCards.SequenceEqual(other.ActiveCards) && BlockedCards.SequenceEqual(other.BlockedCards);

    public override int GetHashCode() => HashCode.Combine(Lane, Title, ActiveCards.Count, BlockedCards.Count);

    internal static BoardColumnPresentation For(BoardColumn column, bool mayMutate, bool notSharedYet) => new()
    {
        Lane = column.Id,
        Title = column.Title,
        ActiveCards = [.. column.ActiveItems.Select(card => CardPresentation.For(card, mayMutate, notSharedYet))],
        BlockedCards = [.. column.BlockedItems.Select(card => CardPresentation.For(card, mayMutate, notSharedYet))],
    };
}

/// <summary>One card on the board.</summary>
public sealed record CardPresentation
{
    public required string Id { get; init; }

    public required string Title { get; init; }

    public required string Summary { get; init; }

    public required IReadOnlyList<CardSignalPresentation> Signals { get; init; }

    public CollectiveCapsulePresentation? Collective { get; init; }

    /// <summary>The sprint, kind and tech-debt menus, added by <see cref="BoardSprintPresentation.Dressed"/>.</summary>
    public CardBrief? Brief { get; init; }

    /// <summary>Whether the card may be dragged and changed.</summary>
    public bool MayMutate { get; init; }

    /// <summary>Made here and not on the shared board yet.</summary>
    public bool NotSharedYet { get; init; }

    public bool ShowsSummary => Summary.Trim().Length > 0;

    public bool ShowsSignals => Signals.Count > 0;

    public string AccessibleName =>
        string.Join(". ", new[] { Title, Collective?.Label }.Concat(Signals.Select(signal => signal.Label))
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    public bool Equals(CardPresentation? other) =>
        other is not null && Id == other.Id && Title == other.Title && Summary == other.Summary
        && Signals.SequenceEqual(other.Signals) && Collective == other.Collective && Brief == other.Brief
        && MayMutate == other.MayMutate && NotSharedYet == other.NotSharedYet;

    public override int GetHashCode() => HashCode.Combine(Id, Title, Summary, Signals.Count);

    public static CardPresentation For(WorkItemCard card, bool mayMutate, bool notSharedYet = false)
    {
        ArgumentNullException.ThrowIfNull(card);
        var collective = card.Collective?.Match<CollectiveCapsulePresentation?>(
            readable => CollectiveCapsulePresentation.For(readable),
            _ => null);
        return new CardPresentation
        {
            Id = card.Id,
            Title = card.Title ?? string.Empty,
            Summary = card.Summary ?? string.Empty,
            Signals = [.. (card.Signals ?? []).Select(CardSignalPresentation.For)],
            Collective = collective,
            // A card someone else holds and may not be edited is not ours to move.
            MayMutate = mayMutate && collective?.MayEdit != false,
            NotSharedYet = notSharedYet,
        };
    }
}

/// <summary>One signal chip on a card.</summary>
public sealed record CardSignalPresentation(string Glyph, string Label, string? Detail, SignalTone Tone)
{
    public bool ShowsGlyph => Glyph.Length > 0;

    public bool ShowsDetail => !string.IsNullOrWhiteSpace(Detail);

    public static CardSignalPresentation For(CardSignal signal)
    {
        ArgumentNullException.ThrowIfNull(signal);
        return new CardSignalPresentation(signal.Icon ?? string.Empty, signal.Label ?? string.Empty, signal.Detail, signal.Tone);
    }
}

/// <summary>The responsibility capsule of a card: who holds it, and whether it can be taken or released.</summary>
public sealed record CollectiveCapsulePresentation(
    string Label,
    bool IsTeammateOwned,
    bool MayTake,
    bool MayRelease,
    bool? MayEdit,
    string? CreatorLine)
{
    public static CollectiveCapsulePresentation For(CollectiveCard.Readable card)
    {
        ArgumentNullException.ThrowIfNull(card);
        return new CollectiveCapsulePresentation(
            card.Label,
            card.IsTeammateOwned,
            card.Action == CollectiveCardAction.Take,
            card.Action == CollectiveCardAction.Release,
            card.MayEdit,
            null);
    }
}

/// <summary>The board one load is for: which project, under which account, as of which generation.</summary>
public sealed record BoardLoadContext(string? ProjectId, string? AccountId, long Generation);

/// <summary>Where the board's load stands.</summary>
public abstract record BoardLoadState
{
    private BoardLoadState() { }

    /// <summary>The board is being read for the first time in this context.</summary>
    public sealed record Awaiting(BoardLoadContext? Context) : BoardLoadState;

    /// <summary>A board is shown; its last refresh may have failed.</summary>
    public sealed record Ready(BoardLoadContext? Context, BoardRefreshStatus RefreshStatus = BoardRefreshStatus.Idle) : BoardLoadState;

    /// <summary>No board could be read.</summary>
    public sealed record Unavailable(BoardLoadContext? Context, FailurePresentation Failure) : BoardLoadState;

    public static BoardLoadState Initial { get; } = new Awaiting(null);
}

/// <summary>The board-load steps' correlation to one load, and the marks between its measures.</summary>
public static partial class BoardLoadDiagnostics
{
    private static readonly AsyncLocal<BoardLoadContext?> Current = new();

    /// <summary>Whether a caller should build contexts only to diagnose; the WELSABEX_BOARD_DIAGNOSTICS variable turns it on.</summary>
    public static bool IsEnabled { get; } =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WELSABEX_BOARD_DIAGNOSTICS"));

    /// <summary>Marks and measures until disposal are about this context.</summary>
    public static IDisposable Correlate(BoardLoadContext? context)
    {
        var before = Current.Value;
        Current.Value = context;
        return new Restore(before);
    }

    public static IDisposable Measure(BoardLoadContext? context, string step) =>
        Measure($"{context?.ProjectId} {step}");

    public static void Mark(string name) => Mark(Current.Value, name);

    public static void Mark(BoardLoadContext? context, string name) =>
        Trace.WriteLine($"{context?.ProjectId} {name}", "board-load");

    public static void LinkContexts(BoardLoadContext from, BoardLoadContext to) =>
        Mark(to, $"continues {from.ProjectId}");

    private sealed class Restore(BoardLoadContext? before) : IDisposable
    {
        public void Dispose() => Current.Value = before;
    }
}

public static partial class BoardSprintPresentation
{
    /// <summary>The strip of one surface's brief: the sprint chip and bar, the tech-debt pill and drawer, the pull choices and the write notice.</summary>
    public static BoardSprintStrip Strip(SurfaceBrief board, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(board);
        return new BoardSprintStrip(
            Chip(board),
            Bar(board, now),
            TechDebtButton(board),
            board.Ui.DrawerOpen,
            board.Drawer ?? ImmutableArray<TechDebtRow>.Empty,
            PullChoices(board),
            board.Ui.Notice)
        {
            Busy = board.Ui.Write is BoardWritePhase.Sending,
        };
    }

    /// <summary>Whether cards on this surface offer a move to tech debt: the surface keeps a tech-debt drawer.</summary>
    private static bool OffersTechDebt(SurfaceBrief board) => board.Drawer is not null;
}
