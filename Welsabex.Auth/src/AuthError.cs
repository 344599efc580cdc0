namespace Welsabex.Auth;

/// <summary>Why an auth step did not give a session. A closed set: Match names every case.</summary>
public abstract record AuthError
{
    private AuthError() { }

    /// <summary>No one is signed in.</summary>
    public sealed record SignedOut : AuthError { public static SignedOut Instance { get; } = new(); }

    /// <summary>The auth server did not answer in time.</summary>
    public sealed record Timeout : AuthError { public static Timeout Instance { get; } = new(); }

    /// <summary>No refresh token is stored, so there is no session to restore.</summary>
    public sealed record MissingRefreshToken : AuthError { public static MissingRefreshToken Instance { get; } = new(); }

    /// <summary>The auth server answered with a status that is not success.</summary>
    public sealed record Http(int Status, string? Message) : AuthError;

    /// <summary>The request did not reach the server, or its answer did not arrive.</summary>
    public sealed record Transport(string Message) : AuthError;

    /// <summary>A success reply that lacks the user or a token, or is not JSON.</summary>
    public sealed record InvalidResponse : AuthError { public static InvalidResponse Instance { get; } = new(); }

    /// <summary>The sign-in provider refused the step.</summary>
    public sealed record Provider(string Message) : AuthError;

    /// <summary>The stored session can no longer be renewed; the person signs in again.</summary>
    public sealed record SessionExpired : AuthError { public static SessionExpired Instance { get; } = new(); }

    /// <summary>Any other failure, with its message.</summary>
    public sealed record Unexpected(string Message) : AuthError;

    public T Match<T>(
        Func<T> signedOut,
        Func<T> timeout,
        Func<T> missingRefreshToken,
        Func<int, string?, T> http,
        Func<string, T> transport,
        Func<T> invalidResponse,
        Func<string, T> provider,
        Func<T> sessionExpired,
        Func<string, T> unexpected) => this switch
        {
            SignedOut => signedOut(),
            Timeout => timeout(),
            MissingRefreshToken => missingRefreshToken(),
            Http h => http(h.Status, h.Message),
            Transport t => transport(t.Message),
            InvalidResponse => invalidResponse(),
            Provider p => provider(p.Message),
            SessionExpired => sessionExpired(),
            Unexpected u => unexpected(u.Message),
            _ => throw new InvalidOperationException("Unknown auth error."),
        };
}

/// <summary>An auth step failed; <see cref="Error"/> says why.</summary>
public sealed class AuthException(AuthError error)
    : Exception(error.Match(
        () => "Not signed in.",
        () => "The sign-in server did not answer in time.",
        () => "No stored session.",
        (status, message) => message ?? $"The sign-in server answered {status}.",
        message => message,
        () => "The sign-in server's reply could not be read.",
        message => message,
        () => "The session has expired. Sign in again.",
        message => message))
{
    public AuthError Error { get; } = error;
}
