namespace Welsabex.Auth;

/// <summary>Where sign-in stands: not yet known, signed out, or signed in with a session.</summary>
public abstract record AuthSessionState
{
    private AuthSessionState() { }

    /// <summary>The session the state carries; null unless signed in.</summary>
    public virtual AuthSession? CurrentSession => null;

    /// <summary>Before the stored session has been tried.</summary>
    public sealed record Unknown : AuthSessionState { public static Unknown Instance { get; } = new(); }

    public sealed record SignedOut : AuthSessionState { public static SignedOut Instance { get; } = new(); }

    public sealed record SignedIn(AuthSession Session) : AuthSessionState
    {
        public override AuthSession? CurrentSession => Session;
    }
}
