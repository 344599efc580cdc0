using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Auth;

namespace Welsabex.App.Shell;

/// <summary>
/// Where the workspace folder is and which host executable serves it. Both may be named in the app's
/// settings file (<see cref="AuthSettingsStore"/>'s <c>settings.json</c>) under <c>workspace_root</c> and
/// <c>host_executable</c>; a relative workspace path is read from the settings file's folder, a relative
/// host path from the app's own folder. Without them the
/// workspace is the <c>workspace</c> folder beside that settings file and the host is <c>welsabex</c> in
/// the app's folder.
/// </summary>
public sealed record WorkspaceLocation(string WorkspaceRootPath, string HostExecutablePath)
{
    public const string WorkspaceRootKey = "workspace_root";
    public const string HostExecutableKey = "host_executable";

    public static WorkspaceLocation Default() => From(new AuthSettingsStore().FilePath);

    /// <summary>The location the settings file at <paramref name="settingsPath"/> names.</summary>
    public static WorkspaceLocation From(string settingsPath)
    {
        JsonObject settings;
        try
        {
            settings = JsonNode.Parse(File.ReadAllText(settingsPath)) as JsonObject ?? [];
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            settings = [];
        }

        string? Setting(string key) =>
            settings[key] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

        string host = Setting(HostExecutableKey) ?? (OperatingSystem.IsWindows() ? "welsabex.exe" : "welsabex");
        return new WorkspaceLocation(
            Path.GetFullPath(Setting(WorkspaceRootKey) ?? "workspace", Path.GetDirectoryName(Path.GetFullPath(settingsPath))!),
            Path.GetFullPath(host, AppContext.BaseDirectory));
    }
}
