using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The active-task selection of the agent page: either nothing, or one
/// specific task — its id plus whether its detail panel is expanded (the
/// <c>id</c> / <c>expanded</c> URL query parameters). Like
/// <see cref="AppliedAgentBoard" /> this is a closed data type: the no-selection
/// and selected-task cases are the visible variants. Pure data.
/// </summary>
public abstract record AgentTaskSelection
{
    /// <summary>
    /// Private so only the nested cases can derive; Match therefore covers every possible
    /// selection.
    /// </summary>
    private AgentTaskSelection()
    {
    }

    /// <summary>The shared nothing-selected case.</summary>
    public static AgentTaskSelection None { get; } = new Nothing();

    /// <summary>The task id when one is selected; <c>null</c> otherwise.</summary>
    public string? TaskId => Match<string?>(
        none: () => null,
        requested: requested => requested.Id);

    /// <summary>
    /// Eliminate the selection by its shape: the no-selection case, or the
    /// selected task's id and expansion.
    /// </summary>
    public abstract T Match<T>(
        Func<T> none,
        Func<Requested, T> requested);

    /// <summary>The no-selection case.</summary>
    private sealed record Nothing : AgentTaskSelection
    {
        /// <summary>
        /// Nothing has no fields, so every instance compares equal to None.
        /// </summary>
        public override T Match<T>(
            Func<T> none,
            Func<Requested, T> requested) =>
            none();
    }

    /// <summary>
    /// One selected task: its id and whether its detail panel is expanded.
    /// </summary>
    public sealed record Requested(string Id, bool Expanded) : AgentTaskSelection
    {
        /// <summary>
        /// Passes itself, so the caller reads Id and Expanded from the same record.
        /// </summary>
        public override T Match<T>(
            Func<T> none,
            Func<Requested, T> requested) =>
            requested(this);

        /// <summary>
        /// The order matches the positional parameters, so positional patterns read Id first, then
        /// Expanded.
        /// </summary>
        public void Deconstruct(
            out string Id,
            out bool Expanded)
        {
            Id = this.Id;
            Expanded = this.Expanded;
        }
    }
}
