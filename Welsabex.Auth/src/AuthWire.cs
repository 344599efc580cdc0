using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Auth;

/// <summary>The over-the-wire shapes of the auth routes.</summary>
/// <remarks>
/// The surface accepts and returns snake_case, so the shape DTOs carry explicit
/// <c>[JsonPropertyName]</c> mappings.
/// <para>Every read endpoint decodes through those DTOs and then validates the required fields
/// (session = user + both tokens; user = user) so a malformed 200 body becomes an
/// <see cref="AuthError.InvalidResponse"/>, not a later null-deref or a misleading
/// empty-credential 401. The shapes that carry a provider, access or refresh token render
/// <c>&lt;redacted&gt;</c> from <c>ToString</c>, so a stray interpolation, logger capture, or
/// test-failure rendering never surfaces secret material.</para>
/// </remarks>
internal static class AuthWire
{
    // MARK: Client identifier + outbound request shapes

    /// <summary>The client identifier sent in the <c>client</c> field of a session
    /// exchange.</summary>
    internal const string ClientAppIdentifier = "welsabex-buzz";

    /// <summary>Outbound session exchange body.</summary>
    internal sealed record ExchangeBody(
        [property: JsonPropertyName("provider")] string Provider,
        [property: JsonPropertyName("provider_token")] string ProviderToken,
        [property: JsonPropertyName("client")] string Client)
    {
        public override string ToString() => "ExchangeBody { <redacted> }";

        /// <summary>
        /// Records build their ToString output through PrintMembers, so replacing it keeps the
        /// provider token out even if the ToString override above is removed. Returning true marks
        /// the member list as written.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            ArgumentNullException.ThrowIfNull(builder);
            builder.Append("<redacted>");
            return true;
        }
    }

    /// <summary>Outbound token refresh body.</summary>
    internal sealed record RefreshBody(
        [property: JsonPropertyName("refresh_token")] string RefreshToken)
    {
        public override string ToString() => "RefreshBody { <redacted> }";

        /// <summary>
        /// Same redaction as ExchangeBody, so the refresh token never reaches printed output.
        /// </summary>
        private bool PrintMembers(StringBuilder builder)
        {
            ArgumentNullException.ThrowIfNull(builder);
            builder.Append("<redacted>");
            return true;
        }
    }

    /// <summary>Outbound profile update body.</summary>
    internal sealed record ProfileUpdateBody(
        [property: JsonPropertyName("display_name")] string DisplayName);

    // MARK: Inbound shapes — tolerant, with required-field validation

    /// <summary>Inbound account shape, mapped to the domain <see cref="AuthUser"/>.</summary>
    internal sealed record AuthUserDto
    {
        /// <summary>
        /// Only the user object's presence is checked. A missing id, email or created_at decodes to
        /// Guid.Empty, an empty string, or the default instant.
        /// </summary>
        [JsonPropertyName("id")] public Guid Id { get; init; }
        [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
        [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
        [JsonPropertyName("created_at"), JsonConverter(typeof(FlexibleInstantConverter))]
        public DateTimeOffset CreatedAt { get; init; }

        internal AuthUser ToDomain() => new(Id, Email, DisplayName, CreatedAt);
    }

    /// <summary>Inbound session shape, snake_case.</summary>
    internal sealed record AuthResponseDto
    {
        [JsonPropertyName("user")] public AuthUserDto? User { get; init; }
        [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }

        /// <summary>
        /// The user plus both tokens, or throws <see cref="AuthError.InvalidResponse"/>: a 200
        /// "session" without them is malformed, and must not masquerade as a 401 (which would
        /// otherwise make it a no-op refresh, or sign out with empty credentials).
        /// </summary>
        internal AuthSession RequireSession()
        {
            var user = User;
            // An empty token counts as missing, so "access_token": "" is rejected just like an
            // absent field.
            if (user is null || string.IsNullOrEmpty(AccessToken) || string.IsNullOrEmpty(RefreshToken))
                throw new AuthException(AuthError.InvalidResponse.Instance);
            return new AuthSession(user.ToDomain(), new AuthTokens(AccessToken, RefreshToken));
        }

        /// <summary>The user, or throws <see cref="AuthError.InvalidResponse"/>.</summary>
        internal AuthUser RequireUser() =>
            User?.ToDomain() ?? throw new AuthException(AuthError.InvalidResponse.Instance);

        /// <summary>Renders <c>&lt;redacted&gt;</c>: this DTO carries both session
        /// secrets.</summary>
        public override string ToString() => "<redacted>";
    }

    /// <summary>Reads the platform's <c>detail.message</c>, null for any deviation.
    /// Whitespace-only counts as absent.</summary>
    internal static string? ReadErrorMessage(string body) => ReadErrorField(body, "message");

    /// <summary>Reads the platform's error code (<c>detail.code</c>), null for any
    /// deviation.</summary>
    internal static string? ReadErrorCode(string body) => ReadErrorField(body, "code");

    /// <summary>One string property of the platform envelope's <c>detail</c> object. Null for
    /// any deviation: not JSON, not an object root, no/wrong-typed <c>detail</c> or field.
    /// Whitespace-only counts as absent.</summary>
    private static string? ReadErrorField(string body, string field)
    {
        // JsonDocument.Parse throws on empty input, so blank bodies short-circuit to null.
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // TryGetProperty throws InvalidOperationException on a non-object element, and that
            // exception is not caught below. The kind check must therefore come first: an array or
            // scalar root yields null.
            if (doc.RootElement.ValueKind is not JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("detail", out var detail))
                return null;
            // The same guard applies to detail. A string or array detail yields null instead of
            // throwing.
            if (detail.ValueKind is JsonValueKind.Object
                && detail.TryGetProperty(field, out var value)
                && value.ValueKind is JsonValueKind.String)
            {
                // GetString copies the value out before the using disposes the document.
                var read = value.GetString();
                return string.IsNullOrWhiteSpace(read) ? null : read;
            }
            return null;
        }
        catch (JsonException)
        {
            // Malformed JSON means there is no readable field, so the result is null rather than a
            // parse error.
            return null;
        }
    }
}
