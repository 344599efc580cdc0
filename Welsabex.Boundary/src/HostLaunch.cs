namespace Welsabex.Boundary;

/// <summary>
/// Which session a host process runs. The host executable is started with these arguments:
/// <list type="bullet">
///   <item><c>project &lt;workspaceRoot&gt;</c>: the project host, serving the catalog's active project.</item>
///   <item><c>catalog &lt;workspaceRoot&gt;</c>: the catalog session.</item>
///   <item><c>sync &lt;workspaceRoot&gt; [apiBaseUrl]</c>: the sync session; the URL, when given, is the API it syncs with.</item>
/// </list>
/// </summary>
public abstract record HostLaunch
{
    private HostLaunch()
    {
    }

    /// <summary>The command-line arguments, in order.</summary>
    public abstract IReadOnlyList<string> Arguments { get; }

    public sealed record Project(string WorkspaceRootPath) : HostLaunch
    {
        public override IReadOnlyList<string> Arguments => ["project", WorkspaceRootPath];
    }

    public sealed record Catalog(string WorkspaceRootPath) : HostLaunch
    {
        public override IReadOnlyList<string> Arguments => ["catalog", WorkspaceRootPath];
    }

    public sealed record Sync(string WorkspaceRootPath, string? ApiBaseUrl = null) : HostLaunch
    {
        public override IReadOnlyList<string> Arguments =>
            ApiBaseUrl is null ? ["sync", WorkspaceRootPath] : ["sync", WorkspaceRootPath, ApiBaseUrl];
    }
}
