/*
 * Closed set of states for returning from a consent step; the private base constructor keeps the
 * nested records as the only subclasses, and data-free states are single shared instances.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public abstract record ConsentReturn
{
    private ConsentReturn() { }

    /// <summary>
    /// Problem defaults to null, so an offer built without a message equals one given null
    /// explicitly.
    /// </summary>
    public sealed record Offered(AgentConsentCallback Callback, string? Problem = null) : ConsentReturn;
    public sealed record Opening(AgentConsentCallback Callback) : ConsentReturn;
    public sealed record Opened : ConsentReturn
    {
        private Opened() { }

        public static Opened Instance { get; } = new();
    }
    public sealed record Lost : ConsentReturn
    {
        private Lost() { }

        public static Lost Instance { get; } = new();
    }
    public sealed record Unusable : ConsentReturn
    {
        private Unusable() { }

        public static Unusable Instance { get; } = new();
    }
}
