using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// One agent's way through the consent sheet: loading the request, showing it,
/// deciding, and the answer coming back. The sheet switches on the
/// <see cref="ConsentFlow"/> it's handed.
/// </summary>
public abstract record ConsentFlow
{
    /// <summary>
    /// Only the nested records can derive from this, so the states below are the full set and a
    /// switch over them covers every case.
    /// </summary>
    private ConsentFlow()
    {
    }

    // No sheet without an agent session, nor while sign-in is pending.
    public bool WantsSheet => this is not None and not WaitingForSignIn;

    /// <summary>
    /// Only Deciding blocks closing; Failed, Decided and the rest can always be dismissed.
    /// </summary>
    public bool CanClose => this is not Deciding;

    /// <summary>
    /// Null only for None and InvalidLink; every other state carries the request's id.
    /// </summary>
    public abstract Guid? AuthorizationId { get; }

    /// <summary>No active agent session.</summary>
    public sealed record None : ConsentFlow
    {
        private None()
        {
        }

        /// <summary>
        /// The constructor is private, so this is the only None there is.
        /// </summary>
        public static ConsentFlow.None Instance { get; } = new();

        public override Guid? AuthorizationId => null;
    }

    /// <summary>The link could not be used.</summary>
    public sealed record InvalidLink : ConsentFlow
    {
        private InvalidLink()
        {
        }

        public static ConsentFlow.InvalidLink Instance { get; } = new();

        public override Guid? AuthorizationId => null;
    }

    /// <summary>Sign-in is pending; the sheet stays hidden meanwhile.</summary>
    public sealed record WaitingForSignIn(Guid Id) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;
    }

    /// <summary>The request is being fetched.</summary>
    public sealed record Loading(Guid Id) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;
    }

    /// <summary>
    /// The request is loaded and the owner can read and answer it. The prose is
    /// <see cref="ConsentReview"/>'s and the answer is <see cref="ConsentDraft"/>'s.
    /// </summary>
    public sealed record Showing(Guid Id, AgentConsent Consent, ConsentDraft Draft, string? Line = null) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;

        /// <summary>
        /// Worked out on each read, so a Showing copied with a new Draft gets a fresh name and
        /// approval check.
        /// </summary>
        public string SentAgentName =>
            ConsentReview.SentAgentName(Draft.Label, Draft.Kind, Consent);

        public bool CanApprove => ConsentReview.CanApprove(SentAgentName, Draft.ScopeSet, isWorking: false);
    }

    /// <summary>
    /// The owner has answered and the decision is on its way; the sheet cannot be
    /// closed meanwhile.
    /// </summary>
    public sealed record Deciding(Guid Id, AgentConsent Consent, ConsentDraft Draft) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;
    }

    /// <summary>
    /// The decision came back, together with where to return to.
    /// </summary>
    public sealed record Decided(Guid Id, AgentConsent Consent, ConsentDraft Draft, ConsentReturn Return) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;
    }

    /// <summary>
    /// The decision failed: a line to show and how to retry.
    /// </summary>
    public sealed record Failed(Guid Id, string? Line, ConsentRetry Retry) : ConsentFlow
    {
        public override Guid? AuthorizationId => Id;
    }
}
