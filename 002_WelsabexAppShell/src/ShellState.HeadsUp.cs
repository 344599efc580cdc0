using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The Heads Up inbox: what it holds, the kind filter, the selected row and the answers in flight.
public sealed partial record ShellState
{
    public HeadsUpInbox? HeadsUpInbox { get; init; }

    public HeadsUpItemKind? HeadsUpFilter { get; init; }

    public HeadsUpRef? HeadsUpSelected { get; init; }

    /// <summary>Counts reveals, so the view scrolls a row into sight once per ask.</summary>
    public long HeadsUpReveal { get; init; }

    public ImmutableDictionary<HeadsUpRef, HeadsUpAnswerStatus> HeadsUpAnswers { get; init; } =
        ImmutableDictionary<HeadsUpRef, HeadsUpAnswerStatus>.Empty;

    public ShellState HeadsUpFiltered(HeadsUpItemKind? kind) =>
        HeadsUpFilter == kind ? this : this with { HeadsUpFilter = kind };

    public ShellState HeadsUpRowSelected(HeadsUpRef? row) =>
        HeadsUpSelected == row ? this : this with { HeadsUpSelected = row };

    /// <summary>The count the sidebar badge shows: what waits on the viewer, when anything does.</summary>
    public int? HeadsUpBadge => HeadsUpInbox?.WaitingOn is { Items.Count: > 0 and var count } ? count : null;
}
