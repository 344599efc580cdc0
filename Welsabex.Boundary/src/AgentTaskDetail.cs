/*
 * Holds immutable records for an agent task's detail view: a closed evidence union read through
 * Match, and AgentTaskDetail, whose constructor checks its invariants before storing get-only
 * values. Sections go into a content-compared array, so details built from equal lists compare
 * equal.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

#pragma warning disable 1591
#pragma warning disable IDE0005
#pragma warning disable IDE1006
#pragma warning disable IL2026

namespace Welsabex.Boundary
{
    public abstract record AgentEvidence
    {
        /// <summary>
        /// The private constructor lets only the nested cases derive, so Match covers every
        /// possible case.
        /// </summary>
        private AgentEvidence() { }

        /// <summary>
        /// Each case calls exactly one of the two callbacks; None hands over only its Text.
        /// </summary>
        public abstract T Match<T>(Func<Reported, T> reported, Func<string, T> none);

        public sealed record Reported(string Shown, int More, string Spoken) : AgentEvidence
        {
            public override T Match<T>(Func<Reported, T> reported, Func<string, T> none) => reported(this);
        }
        public sealed record None(string Text) : AgentEvidence
        {
            public override T Match<T>(Func<Reported, T> reported, Func<string, T> none) => none(Text);
        }
    }
    public sealed record AgentAfterLine(string Title, int More);
    public sealed record AgentSelection(string TaskId, AgentTaskDetail Detail);
    public sealed record AgentTaskDetail
    {
        public AgentTaskDetail(string summary, AgentReopenLine reopenLine, AgentStateSlot stateSlot, AgentStopAction stop, AgentTaskLink waitingOn, IReadOnlyList<AgentDetailSection> sections, AgentFooter footer)
        {
            // Only these three arguments are required; the other four may be null.
            if (stateSlot is null) throw new ArgumentNullException(nameof(stateSlot));
            if (sections is null) throw new ArgumentNullException(nameof(sections));
            if (footer is null) throw new ArgumentNullException(nameof(footer));
            if (stop is not null && OffersReopen(stateSlot)) throw new ArgumentException("A stop offer never sits beside a reopen offer.", nameof(stop));
            // ToArray copies the caller's list, so later changes to that list never reach this
            // detail.
            Summary = summary; ReopenLine = reopenLine; StateSlot = stateSlot; Stop = stop; WaitingOn = waitingOn; Sections = new EquatableArray<AgentDetailSection>(sections.ToArray()); Footer = footer;
        }
        public string Summary { get; }
        public AgentReopenLine ReopenLine { get; }
        public AgentStateSlot StateSlot { get; }
        public AgentStopAction Stop { get; }
        public AgentTaskLink WaitingOn { get; }
        public IReadOnlyList<AgentDetailSection> Sections { get; }
        public AgentFooter Footer { get; }

        /// <summary>
        /// True only for the first of the slot's three Match cases, so the constructor's stop check
        /// fires just for that case.
        /// </summary>
        internal static bool OffersReopen(AgentStateSlot slot) => slot.Match(reopen => true, note => false, () => false);
    }
}
