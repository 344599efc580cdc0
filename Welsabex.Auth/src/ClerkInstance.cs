using System.Text;

namespace Welsabex.Auth;

/// <summary>
/// A Clerk instance, identified by the Frontend API origin that its publishable key names.
/// </summary>
public sealed record ClerkInstance
{
    /// <summary>The Clerk test instance.</summary>
    public static ClerkInstance Development { get; } = FromPublishableKey("pk_test_Y2xlcmsuZGV2LmV4YW1wbGUk");

    /// <summary>The one a production build names.</summary>
    public static ClerkInstance Production { get; } = ForProduction("pk_live_Y2xlcmsuYXBwLmV4YW1wbGUk");

    /// <summary>The Frontend API origin of this instance; always https.</summary>
    public required Uri FrontendApiBaseUrl
    {
        get;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            if (value.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException(
                    "Clerk's Frontend API must be reached over https; got '" + value.Scheme + "'.",
                    nameof(value));
            }
            // The value is stored only after the https check, so an instance can never hold
            // another scheme.
            field = value;
        }
    }

    /// <summary>
    /// The publishable key this instance was read from.
    /// </summary>
    public required string PublishableKey { get; init; }

    /// <summary>A production Clerk instance; <paramref name="publishableKey"/> has to say <c>pk_live_</c>.</summary>
    public static ClerkInstance ForProduction(string publishableKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publishableKey);
        if (!publishableKey.StartsWith("pk_live_", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A production Clerk instance needs a pk_live_ key.", nameof(publishableKey));
        }
        // FromPublishableKey accepts test keys too, so the pk_live_ check has to come first.
        return FromPublishableKey(publishableKey);
    }

    /// <summary>
    /// Decodes a Clerk publishable key into the Frontend API origin it names:
    /// strip <c>pk_test_</c>/<c>pk_live_</c>, base64-decode the rest and strip the trailing
    /// <c>$</c>.
    /// </summary>
    public static ClerkInstance FromPublishableKey(string publishableKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publishableKey);
        if (!publishableKey.StartsWith("pk_test_", StringComparison.Ordinal)
            && !publishableKey.StartsWith("pk_live_", StringComparison.Ordinal))
        {
            throw new ArgumentException("Not a Clerk publishable key.", nameof(publishableKey));
        }

        // Both prefixes are eight characters long, so this one slice strips either pk_test_ or
        // pk_live_.
        var encoded = publishableKey["pk_test_".Length..];
        string host;
        string decoded;
        // (4 - length % 4) % 4 adds no padding when the length is already a multiple of 4; a
        // 22-character part gets two '=' and a 24-character part gets none.
        try
        {
            // Clerk's publishable keys use unpadded base64.
            decoded = encoded.PadRight(encoded.Length + (4 - encoded.Length % 4) % 4, '=');
            host = Encoding.UTF8.GetString(Convert.FromBase64String(decoded));
        }
        catch (FormatException)
        {
            throw new ArgumentException(
                "A Clerk publishable key's instance part is not base64.", nameof(publishableKey));
        }

        // The decoded value is the Frontend API hostname with a single trailing `$`
        // ("<host>$"). Anything else means this is not the publishable key shape.
        if (!host.EndsWith('$') || Uri.CheckHostName(host[..^1]) != UriHostNameType.Dns)
        {
            // The checked name excludes the '$', so a bare "$" or an IP address also ends up here,
            // because only a DNS name passes.
            throw new ArgumentException(
                "A Clerk publishable key does not name a Frontend API host.", nameof(publishableKey));
        }

        return new ClerkInstance
        {
            FrontendApiBaseUrl = new Uri("https://" + host[..^1]),
            PublishableKey = publishableKey,
        };
    }
}
