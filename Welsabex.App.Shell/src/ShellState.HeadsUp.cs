using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The Heads Up inbox: what it holds, the kind filter, the selected row and the answers sent from it.
public sealed partial record ShellState
{
    public HeadsUpInbox? HeadsUpInbox { get; init; }

    public HeadsUpItemKind? HeadsUpFilter { get; init; }

    public HeadsUpRef? HeadsUpSelected { get; init; }

    /// <summary>How each answer sent from the inbox stands, by the row it answered.</summary>
    public ImmutableDictionary<HeadsUpRef, HeadsUpAnswerStatus> HeadsUpAnswers { get; init; } =
        ImmutableDictionary<HeadsUpRef, HeadsUpAnswerStatus>.Empty;

    public ShellState HeadsUpFiltered(HeadsUpItemKind? kind) =>
        HeadsUpFilter == kind ? this : this with { HeadsUpFilter = kind };

    public ShellState HeadsUpRowSelected(HeadsUpRef? row) =>
        HeadsUpSelected == row ? this : this with { HeadsUpSelected = row };

    /// <summary>Records how the answer sent from <paramref name="row"/> stands; none means it settled.</summary>
    public ShellState WithHeadsUpAnswer(HeadsUpRef row, HeadsUpAnswerStatus? status) =>
        this with { HeadsUpAnswers = status is null ? HeadsUpAnswers.Remove(row) : HeadsUpAnswers.SetItem(row, status) };

    /// <summary>Folds the inbox a reread brought into each answer recorded by <paramref name="answeredBeforeRead"/>.</summary>
    public ShellState HeadsUpReread(long answeredBeforeRead)
    {
        var answers = HeadsUpAnswers;
        foreach (var (row, status) in HeadsUpAnswers)
        {
            answers = HeadsUpAnswerStatus.Reread(status, HeadsUpInbox, answeredBeforeRead) is { } folded
                ? answers.SetItem(row, folded)
                : answers.Remove(row);
        }

        return ReferenceEquals(answers, HeadsUpAnswers) ? this : this with { HeadsUpAnswers = answers };
    }
}
