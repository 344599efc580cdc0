/*
 * Closed set of retry choices: the private constructor lets only the nested records derive, so a
 * switch over these four cases is complete.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record ConsentRetry
{
    private ConsentRetry() { }

    public sealed record None : ConsentRetry
    {
        private None() { }

        /// <summary>
        /// The private constructor leaves this shared instance as the only None value.
        /// </summary>
        public static None Instance { get; } = new();
    }
    public sealed record AnotherAccount : ConsentRetry
    {
        private AnotherAccount() { }

        public static AnotherAccount Instance { get; } = new();
    }
    public sealed record Reload : ConsentRetry
    {
        private Reload() { }

        public static Reload Instance { get; } = new();
    }
    /// <summary>
    /// The only case carrying data; record equality compares both the consent and the draft.
    /// </summary>
    public sealed record Recheck(AgentConsent Consent, ConsentDraft Draft) : ConsentRetry;
}
