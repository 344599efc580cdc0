using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// What an agent can do to a task in the Board's detail. Each case carries only the
/// data its gesture needs, so there is no sentinel payload and no optional field.
/// </summary>
/// <param name="Stop">Stop the task with the given action.</param>
/// <param name="Reopen">Reopen the task, carrying its done note and the reopen action.</param>
/// <param name="HandOver">Silent label move; <c>ShownUnder</c> is the filter on which it leaves the view.</param>
/// <param name="Release">Open the release dialog; <c>TaskTitle</c> is the task's own title.</param>
public abstract record AgentOperationOffer
{
    /// <summary>
    /// The private constructor limits the cases to the four nested records, so Match covers every
    /// offer.
    /// </summary>
    private AgentOperationOffer() { }

    /// <summary>
    /// Callers must supply all four branches, so adding a case breaks every call site at compile
    /// time.
    /// </summary>
    public abstract T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<HandOver, T> handOver, Func<Release, T> release);

    public sealed record Stop(AgentStopAction Action) : AgentOperationOffer
    {
        public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<HandOver, T> handOver, Func<Release, T> release) => stop(this);
    }

    public sealed record Reopen(string DoneNote, AgentReopenAction Action) : AgentOperationOffer
    {
        public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<HandOver, T> handOver, Func<Release, T> release) => reopen(this);
    }

    public sealed record HandOver(AgentHandOver Kind, SprintFilter ShownUnder) : AgentOperationOffer
    {
        public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<HandOver, T> handOver, Func<Release, T> release) => handOver(this);
    }

    public sealed record Release(AgentReleaseAnswer Answer, string Title, bool IsPrimary, HeadsUpDropRequest? Shown, ConfirmationPrompt? Confirm, string TaskTitle) : AgentOperationOffer
    {
        public override T Match<T>(Func<Stop, T> stop, Func<Reopen, T> reopen, Func<HandOver, T> handOver, Func<Release, T> release) => release(this);
    }

    /// <summary>
    /// The offer a read detail holds: its stop action when it has one, otherwise a
    /// reopen for a reopen slot, and none for any other state.
    /// </summary>
    public static AgentOperationOffer? Of(AgentTaskDetail detail)
    {
        ArgumentNullException.ThrowIfNull(detail);
        // A stop action takes precedence: a detail that carries one is offered Stop even when its
        // state slot would allow a reopen.
        if (detail.Stop is { } stop) return new Stop(stop);
        // Only the slot's first case yields an offer; the other two give null, and Of never builds
        // a HandOver or a Release.
        return detail.StateSlot.Match<AgentOperationOffer?>(
            slot => new Reopen(slot.DoneNote, slot.Action),
            _ => null,
            () => null);
    }
}
