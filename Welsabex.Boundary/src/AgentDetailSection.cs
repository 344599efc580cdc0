/*
 * Models the sections of an agent detail page as a closed set of immutable records, all nested
 * under one abstract base. A caller holding any section calls Match with twelve delegates, one per
 * variant. The variant's override invokes only its own delegate and returns that delegate's value,
 * so rendering needs no type switch and no default branch. Because the abstract Match names every
 * variant as a parameter, adding a variant means adding a parameter. Every override and every call
 * site then fails to compile until it supplies a handler for the new variant.
 */
using System.Runtime.CompilerServices;

namespace Welsabex.Boundary;

/// <summary>
/// Detail-page section derived from <see cref="AgentDetail"/> and the message tail — one variant
/// per section, each carrying exactly the data its renderer needs. <see cref="AgentDetail.ToSections"/>
/// is the single decider of which sections apply and what they hold — a source change is one edit
/// there; the renderer binds each variant to a private renderer, the total <see cref="Match{T}"/>
/// rejecting a section added here until its renderer is supplied. Each nested variant is a nested
/// data type — a closed .NET hierarchy, not a discriminator field.
/// </summary>
public abstract record AgentDetailSection
{
    /// <summary>
    /// Only types nested inside this record can chain to this private constructor, so each variant
    /// is declared here beside its siblings and next to the Match signature that must list it.
    /// </summary>
    private AgentDetailSection()
    {
    }

    /// <summary>Direct-handle arm — a <see cref="AgentTakenBy"/> value log.</summary>
    public sealed record Tagged(IReadOnlyList<AgentTagRow> Rows) : AgentDetailSection
    {
        /// <summary>
        /// Hands the Rows list itself to the tagged delegate and returns its result. None of the
        /// other eleven delegates is invoked, so a handler for an unrelated variant may even throw
        /// without effect here. Example: a Tagged holding three rows, matched with tagged: rows
        /// =&gt; rows.Count, returns 3.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => tagged(Rows);
    }

    /// <summary>A re-dispatch round's inbound blockers, in arrival order.</summary>
    public sealed record Requests(IReadOnlyList<AgentRequest> Items) : AgentDetailSection
    {
        /// <summary>
        /// Passes Items to requests in the order they were stored; Match never sorts or filters.
        /// Record equality compares this property through the list's own Equals, so for a List two
        /// Requests built from separate lists with identical items are not equal.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => requests(Items);
    }

    /// <summary>The blockage state — caption (vibe), stuck-since, and the waiting-on gist there is.</summary>
    public sealed record Blocked(string Caption, DateTimeOffset? SinceAt, string? WaitingOnPerson, string? Reason,
        IReadOnlyList<AgentMention> Mentions) : AgentDetailSection
    {
        /// <summary>
        /// Unlike the list-carrying variants, Blocked passes itself, because the handler needs all
        /// five values at once. The delegate is typed to Blocked, so no cast is needed. The handler
        /// must cope with SinceAt, WaitingOnPerson and Reason each being null.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => blocked(this);
    }

    /// <summary>The immutable result.md text.</summary>
    public sealed record Result(string Text) : AgentDetailSection
    {
        /// <summary>
        /// Passes Text to result. The result and noOutputs parameters are both Func&lt;string,
        /// T&gt;, so swapping them in a positional call still compiles and renders a Result with
        /// the placeholder handler; named arguments prevent that mix-up. Example: new
        /// Result("done") matched with result: s =&gt; s.Length yields 4.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => result(Text);
    }

    /// <summary>The latest progress note, with the phase the prefix denotes.</summary>
    public sealed record LatestProgress(string Text, AgentProgressPhase Phase) : AgentDetailSection
    {
        /// <summary>
        /// Passes itself for the same reason as Blocked: the handler receives Text and Phase
        /// together instead of needing two parameters. The Phase value is whatever the section was
        /// constructed with; Match does not derive it from Text.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => latestProgress(this);
    }

    /// <summary>The agent's progress log — the newest <c>WORKING</c>/<c>PHASE</c> lines, oldest first.</summary>
    public sealed record Phases(IReadOnlyList<AgentPhaseRow> Rows) : AgentDetailSection
    {
        /// <summary>
        /// Passes Rows through unchanged to phases. The oldest-first order and the cut to the
        /// newest lines come from whoever built the list; an empty list reaches the handler as it
        /// is.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => phases(Rows);
    }

    /// <summary>Blocking (<c>depends_on</c>) links.</summary>
    public sealed record After(IReadOnlyList<AgentTaskLink> Links) : AgentDetailSection
    {
        /// <summary>
        /// Passes Links to after. This delegate has the same type as neededBy, so a positional call
        /// with the two handlers swapped compiles and draws blocking links under the needed-by
        /// renderer. Keep after before neededBy, or name both arguments.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => after(Links);
    }

    /// <summary>Needed-by (inverted <c>depends_on</c>) links.</summary>
    public sealed record NeededBy(IReadOnlyList<AgentTaskLink> Links) : AgentDetailSection
    {
        /// <summary>
        /// Mirror of After: the same list type goes to the eighth delegate rather than the seventh,
        /// so only parameter position tells the two link directions apart at a call site.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => neededBy(Links);
    }

    /// <summary>Final-answer artifacts.</summary>
    public sealed record Outputs(IReadOnlyList<AgentOutput> Items) : AgentDetailSection
    {
        /// <summary>
        /// Passes Items to outputs even when the list is empty. Match never swaps in the NoOutputs
        /// variant; choosing the placeholder happens where sections are built.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => outputs(Items);
    }

    /// <summary>The placeholder line when a done task closed without recording any output.</summary>
    public sealed record NoOutputs(string Text) : AgentDetailSection
    {
        /// <summary>
        /// Passes Text to noOutputs, the tenth delegate, which directly follows outputs. Like
        /// result it is string-typed, so the compiler cannot catch the two being exchanged.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => noOutputs(Text);
    }

    /// <summary>The task's assumption log — what the agent stood on without checking, oldest first.</summary>
    public sealed record Assumptions(IReadOnlyList<AgentAssumptionRow> Rows) : AgentDetailSection
    {
        /// <summary>
        /// Passes Rows to assumptions. A null delegate throws NullReferenceException only when an
        /// Assumptions section is matched, since the other variants never invoke this parameter.
        /// Leaving a handler null can therefore go unnoticed until such a section appears.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => assumptions(Rows);
    }

    /// <summary>Agent → user messages, oldest first — the agent's voice, its to-dos and its blockage.</summary>
    public sealed record AgentMessages(IReadOnlyList<AgentMessageRow> Rows) : AgentDetailSection
    {
        /// <summary>
        /// Passes Rows to agentMessages, the last parameter. The abstract declaration and all
        /// twelve overrides repeat the same twelve-parameter list in the same order, and each
        /// override invokes its own parameter. A new variant needs its parameter added to every one
        /// of these lists as well as its own override.
        /// </summary>
        public override T Match<T>(
            Func<IReadOnlyList<AgentTagRow>, T> tagged,
            Func<IReadOnlyList<AgentRequest>, T> requests,
            Func<Blocked, T> blocked,
            Func<string, T> result,
            Func<LatestProgress, T> latestProgress,
            Func<IReadOnlyList<AgentPhaseRow>, T> phases,
            Func<IReadOnlyList<AgentTaskLink>, T> after,
            Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
            Func<IReadOnlyList<AgentOutput>, T> outputs,
            Func<string, T> noOutputs,
            Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
            Func<IReadOnlyList<AgentMessageRow>, T> agentMessages) => agentMessages(Rows);
    }

    /// <summary>
    /// Total dispatch — the single fold over the closed set.
    /// </summary>
    public abstract T Match<T>(
        Func<IReadOnlyList<AgentTagRow>, T> tagged,
        Func<IReadOnlyList<AgentRequest>, T> requests,
        Func<Blocked, T> blocked,
        Func<string, T> result,
        Func<LatestProgress, T> latestProgress,
        Func<IReadOnlyList<AgentPhaseRow>, T> phases,
        Func<IReadOnlyList<AgentTaskLink>, T> after,
        Func<IReadOnlyList<AgentTaskLink>, T> neededBy,
        Func<IReadOnlyList<AgentOutput>, T> outputs,
        Func<string, T> noOutputs,
        Func<IReadOnlyList<AgentAssumptionRow>, T> assumptions,
        Func<IReadOnlyList<AgentMessageRow>, T> agentMessages);
}
