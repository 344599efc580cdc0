namespace Welsabex.App.Shell {
    using Welsabex.Boundary;

    /// <summary>
    /// One action closing a drop request — which answer it gives, what the button says, whether
    /// it leads, and whether it may be pressed right now. Which answers the safety rails permit,
    /// and whether the row is secure, are read once in <c>DropRequestActions</c> and handed here
    /// already resolved, so the shell only decides how a button looks and where it sits.
    /// </summary>
    public sealed record DropRequestButton(AgentReleaseAnswer Answer, string Title, bool IsPrimary, bool Enabled);
}
