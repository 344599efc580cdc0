/*
 * Models a choice made from a card's brief as a closed set of three records, each carrying the
 * task id, so callers branch on the case through Match instead of testing types.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.Board;

// The carriage return out of a card's brief — always intent, never a direct patch.
internal abstract record CardBriefChoice
{
    /// <summary>
    /// Private, so only the three nested records can derive from it, and Match always has a handler
    /// for every possible choice.
    /// </summary>
    private CardBriefChoice(string taskId)
    {
        TaskId = taskId;
    }

    internal string TaskId { get; }

    internal abstract T Match<T>(Func<MoveToTechDebt, T> moveToTechDebt, Func<Sprint, T> sprint, Func<Kind, T> kind);

    internal sealed record MoveToTechDebt(string Task) : CardBriefChoice(Task)
    {
        internal override T Match<T>(Func<MoveToTechDebt, T> moveToTechDebt, Func<Sprint, T> sprint, Func<Kind, T> kind) => moveToTechDebt(this);
    }

    internal sealed record Sprint(string Task, SprintFilter Target) : CardBriefChoice(Task)
    {
        internal override T Match<T>(Func<MoveToTechDebt, T> moveToTechDebt, Func<Sprint, T> sprint, Func<Kind, T> kind) => sprint(this);
    }

    internal sealed record Kind(string Task, KindChoice Choice, RowKind Shown) : CardBriefChoice(Task)
    {
        internal override T Match<T>(Func<MoveToTechDebt, T> moveToTechDebt, Func<Sprint, T> sprint, Func<Kind, T> kind) => kind(this);
    }
}
