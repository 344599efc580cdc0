using System;

namespace Welsabex.App.Shell;

// Walk away from a refusal (`docs/user/about-versioning.md` — "when Welsabex blocks
// and what to do"). Closed: both escapes of a version-preflight refusal are on offer
// at every refusal — every `GateRefusal.CheckFailed`'s `ResetCheckPath`
// decides which the shell renders.
//
// The match is a closure separate from `GateRefusal`'s and `CheckStateDecision`'s.
// A new way out is a considered change because a catamorphism will not compile against
// it (`guides/shell-projection.md` §26 — The Match Expressions that ARE the view).
public abstract record RefusalWayOut
{
    /// <summary>
    /// Only the nested records can derive from this private constructor, so Reset and OpenAnyway
    /// are the only cases and every Match call covers them all.
    /// </summary>
    private RefusalWayOut() { }

    /// <summary>
    /// Each positional record overrides this from its own parameter, so every way out has to carry
    /// an Explanation.
    /// </summary>
    public abstract string Explanation { get; init; }

    // Delete the cached verdict for these exact bytes, then re-check — blocking again if
    // they are genuinely out of date, opening if they are not (`ResetCheck` /
    // `WriteCheckState`'s compare-against-current guards). Only offered when a
    // verdict was actually cached (`ResetCheckPath = ResetArtifact(...) = Some _`).
    //
    // Both fields are pre-assembled copy; the core name stays out of the Explanation
    // because a user acting on a malformed file is not acting on the core.
    public sealed record Reset(string Explanation, string ConfirmationBody) : RefusalWayOut
    {
        /// <summary>
        /// These labels are computed properties with no backing field, so they do not take part in
        /// record equality.
        /// </summary>
        public string Label => "Reset the version check";
        public string ConfirmationTitle => "Reset the version check?";
        public string ConfirmLabel => "Reset and open";
        public string CancelLabel => "Cancel";

        /// <summary>
        /// Each case calls only its own handler and ignores the other.
        /// </summary>
        public override T Match<T>(Func<Reset, T> reset, Func<OpenAnyway, T> openAnyway) => reset(this);
    }

    // Open anyway — opening only ever waits on a verdict, so running anyway is a choice
    // the shell offers openly rather than hides behind a checkbox.
    public sealed record OpenAnyway(string Explanation) : RefusalWayOut
    {
        public string Label => "Open anyway";

        public override T Match<T>(Func<Reset, T> reset, Func<OpenAnyway, T> openAnyway) => openAnyway(this);
    }

    // THE MATCH EXPRESSION that IS the view — a closure separate from `GateRefusal`'s
    // and `CheckStateDecision`'s (`guides/shell-projection.md` §26).
    public abstract T Match<T>(Func<Reset, T> reset, Func<OpenAnyway, T> openAnyway);
}
