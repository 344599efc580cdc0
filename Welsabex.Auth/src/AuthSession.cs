using System.Text;

namespace Welsabex.Auth;

/// <summary>A signed-in account and the tokens that speak for it.</summary>
public sealed record AuthSession(AuthUser User, AuthTokens Tokens);

/// <summary>The bearer token and the refresh token of one session.</summary>
public sealed record AuthTokens(string AccessToken, string RefreshToken)
{
    public override string ToString() => "AuthTokens { <redacted> }";

    private bool PrintMembers(StringBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("<redacted>");
        return true;
    }
}

/// <summary>The account as the auth routes describe it.</summary>
/// <param name="ProfileDisplayName">The name the person set, as the server holds it; null when none.</param>
public sealed record AuthUser(Guid Id, string Email, string? ProfileDisplayName, DateTimeOffset CreatedAt)
{
    /// <summary>The profile name when it is not blank, else the email address.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(ProfileDisplayName) ? Email : ProfileDisplayName;
}

/// <summary>A token a sign-in provider issued, to be exchanged for a session.</summary>
public sealed record ProviderToken(AuthProviderKind Provider, string Token)
{
    /// <summary>The provider's name as the exchange route spells it.</summary>
    public string ProviderName => Provider switch
    {
        AuthProviderKind.Clerk => "clerk",
        _ => throw new ArgumentOutOfRangeException(nameof(Provider), Provider, "Not a provider the server knows."),
    };

    public override string ToString() => "ProviderToken { <redacted> }";

    private bool PrintMembers(StringBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("<redacted>");
        return true;
    }
}
