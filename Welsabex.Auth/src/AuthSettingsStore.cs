using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welsabex.Auth;

/// <summary>
/// The app's settings file, <c>%LocalAppData%\Welsabex\settings.json</c>, which holds the API base
/// URL under <c>api_base_url</c> and the Clerk publishable key under <c>clerk_publishable_key</c>.
/// Setting them to, say, <c>http://127.0.0.1:5080</c> and a <c>pk_test_</c> key for <c>localhost</c>
/// points the app at servers on this machine.
/// </summary>
public sealed class AuthSettingsStore
{
    public const string FileName = "settings.json";
    public const string BaseUrlKey = "api_base_url";
    public const string ClerkKeyKey = "clerk_publishable_key";

    private readonly string _path;

    public AuthSettingsStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Welsabex",
            FileName))
    {
    }

    /// <summary>The file itself, so tests need no sandbox.</summary>
    public AuthSettingsStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _path = path;
    }

    public string FilePath => _path;

    /// <summary>
    /// The stored base URL when it is an absolute http(s) URL, else the production one; the
    /// answer is written back, so the file always names the URL in use.
    /// </summary>
    public string LoadMigratedBaseUrl()
    {
        var root = ReadRoot();
        var stored = Stored(root, BaseUrlKey);
        var baseUrl = stored is not null
            && Uri.TryCreate(stored, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? stored
            : ApiBaseUrl.Production;
        if (baseUrl != stored)
        {
            root[BaseUrlKey] = baseUrl;
            Write(root);
        }
        return baseUrl;
    }

    /// <summary>
    /// The Clerk instance the stored publishable key names, by <see cref="ClerkInstance.FromPublishableKey"/>'s
    /// rules, else production's; the key in use is written back like the base URL.
    /// </summary>
    public ClerkInstance LoadMigratedClerkInstance()
    {
        var root = ReadRoot();
        var stored = Stored(root, ClerkKeyKey);
        ClerkInstance instance;
        try
        {
            instance = stored is null ? ClerkInstance.Production : ClerkInstance.FromPublishableKey(stored);
        }
        catch (ArgumentException)
        {
            instance = ClerkInstance.Production;
        }
        if (instance.PublishableKey != stored)
        {
            root[ClerkKeyKey] = instance.PublishableKey;
            Write(root);
        }
        return instance;
    }

    private static string? Stored(JsonObject root, string key) =>
        root[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : null;

    /// <summary>Any other keys the file holds are kept.</summary>
    private JsonObject ReadRoot()
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? [];
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Best effort: a file that cannot be written leaves the URL in use all the same.</summary>
    private void Write(JsonObject root)
    {
        try
        {
            if (Path.GetDirectoryName(_path) is { Length: > 0 } directory) Directory.CreateDirectory(directory);
            File.WriteAllText(_path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>The product API's base URL and what the sync host is started with.</summary>
public static class ApiBaseUrl
{
    public const string Production = "https://app.example";

    /// <summary>
    /// Null for the production URL, which the sync host knows already; any other URL is handed on
    /// so the host syncs with the same server as the app.
    /// </summary>
    public static string? SyncOverride(string baseUrl) =>
        Uri.TryCreate(baseUrl?.Trim(), UriKind.Absolute, out var uri)
        && Uri.Compare(uri, new Uri(Production), UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0
            ? null
            : baseUrl;
}
