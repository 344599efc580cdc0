/*
 * Closed set of enablement states: the private base constructor lets only the nested records
 * derive, so Enabled, Eligible and Ineligible with its reason code are the only cases.
 */
namespace Welsabex.SharedApi;

public abstract record AgentEnablement
{
    private AgentEnablement() { }

    private protected abstract void Closed();

    public sealed record Enabled : AgentEnablement
    {
        private Enabled() { }
        /// <summary>
        /// Carries no data, so one shared instance serves every use.
        /// </summary>
        public static Enabled Instance { get; } = new();
        private protected override void Closed() { }
    }

    public sealed record Eligible : AgentEnablement
    {
        private Eligible() { }
        public static Eligible Instance { get; } = new();
        private protected override void Closed() { }
    }

    public sealed record Ineligible(string ReasonCode) : AgentEnablement
    {
        private protected override void Closed() { }
    }
}
