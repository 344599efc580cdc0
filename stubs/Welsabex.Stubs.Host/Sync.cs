// Stand-in for the Welsabex host process (see Program.cs): the sync session, which binds local projects
// to shared ones and reads and writes the shared boards, and the directory of shared projects it syncs.
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

internal sealed class SyncBinding
{
    public string ProjectId { get; set; } = "";
    public string WorkspaceId { get; set; } = "";
    public string ServerProjectId { get; set; } = "";
}

/// <summary>The bindings of local projects to shared ones, kept in <c>sync.json</c>.</summary>
internal sealed class SyncState
{
    public List<SyncBinding> Bindings { get; set; } = [];
}

internal sealed class SharedMember
{
    public string UserId { get; set; } = "";
    public SharedWorkspaceRole Role { get; set; }
    public string? DisplayName { get; set; }
}

internal sealed class SharedProject
{
    public string ServerProjectId { get; set; } = "";
    public string Name { get; set; } = "";
    public ProjectBoardMode BoardMode { get; set; } = ProjectBoardMode.Personal;
}

/// <summary>A shared workspace: its members and projects, kept in <c>shared/&lt;workspaceID&gt;/workspace.json</c>.</summary>
internal sealed class SharedWorkspace
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SharedMember> Members { get; set; } = [];
    public List<SharedProject> Projects { get; set; } = [];
}

/// <summary>
/// Where the sync session learns which shared projects exist and who belongs to them: the one place that
/// lists them. Without a server they are the workspaces kept under the workspace folder's <c>shared/</c>;
/// a sync session started with an API base URL lists the workspaces that server answers for the account's
/// token (<c>GET /api/v1/workspaces</c>), and keeps the last answer to show while the server cannot be reached.
/// </summary>
internal sealed class SharedDirectory(Store store, string? apiBaseUrl)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private IReadOnlyList<SharedWorkspace> _known = [];

    /// <summary>The access token of the account's credential, sent to the server.</summary>
    public string? Token { get; set; }

    /// <summary>Why the last list did not come from the server: null when it answered, or without a server.</summary>
    public SyncFreshness? Trouble { get; private set; }

    public IReadOnlyList<SharedWorkspace> Workspaces()
    {
        if (apiBaseUrl is not null)
        {
            return Fetch();
        }

        string shared = Path.Combine(store.Root, "shared");
        return Directory.Exists(shared)
            ? [.. Directory.GetDirectories(shared).Select(folder => store.Read<SharedWorkspace>(Path.Combine(folder, "workspace.json"))).Where(ws => ws.Id.Length > 0)]
            : [];
    }

    /// <summary>The server's workspaces of the token's owner; a refused token is authorizationRejected.</summary>
    private IReadOnlyList<SharedWorkspace> Fetch()
    {
        using HttpRequestMessage request = new(HttpMethod.Get, apiBaseUrl!.TrimEnd('/') + "/api/v1/workspaces");
        request.Headers.Authorization = new("Bearer", Token);
        try
        {
            using HttpResponseMessage response = Http.Send(request);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                Trouble = new SyncFreshness.AuthorizationRejected("The server no longer accepts this sign-in.");
                throw new HostFault(HostErrorKind.AuthorizationRejected, "The server refused the account's access token.");
            }

            response.EnsureSuccessStatusCode();
            _known = [.. JsonNode.Parse(response.Content.ReadAsStream())!.AsArray().Where(ws => ws!["deleted_at"] is null).Select(ws => new SharedWorkspace
            {
                Id = (string)ws!["id"]!,
                Name = (string)ws["name"]!,
                Members = [.. ws["members"]!.AsArray().Select(m => new SharedMember
                {
                    UserId = (string)m!["user_id"]!,
                    Role = m["role"].Deserialize<SharedWorkspaceRole>(BoundaryJson.Options),
                    DisplayName = (string?)m["display_name"] ?? (string?)m["email"],
                })],
                // A server project has no name of its own: it goes by its workspace's.
                Projects = [.. ws["projects"]!.AsArray().Select(p => new SharedProject
                {
                    ServerProjectId = (string)p!["id"]!,
                    Name = (string)ws["name"]!,
                    BoardMode = p["board_mode"].Deserialize<ProjectBoardMode>(BoundaryJson.Options),
                })],
            })];
            Trouble = null;
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException)
        {
            Trouble = new SyncFreshness.OfflineRetrying($"The server could not be reached; retrying. ({failure.Message})");
        }

        return _known;
    }

    /// <summary>One call on the server with the account's token: its answer, or null without a server or when it did not answer yes.</summary>
    public JsonNode? Call(HttpMethod method, string path, JsonObject? body = null)
    {
        if (apiBaseUrl is null)
        {
            return null;
        }

        using HttpRequestMessage request = new(method, apiBaseUrl.TrimEnd('/') + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", Token);
        try
        {
            using HttpResponseMessage response = Http.Send(request);
            return response.IsSuccessStatusCode ? JsonNode.Parse(response.Content.ReadAsStream()) : null;
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A shared project's board: with a server, the one it keeps for every member's sync host, kept in the workspace
    /// folder as the last answer to show while the server cannot be reached; without one, the workspace folder's.
    /// </summary>
    public Board BoardOf(string workspaceId, string serverProjectId)
    {
        string path = store.SharedBoardPath(workspaceId, serverProjectId);
        if (Call(HttpMethod.Get, BoardRoute(workspaceId, serverProjectId)) is { } kept)
        {
            store.Write(path, kept);
        }

        return store.Read<Board>(path);
    }

    /// <summary>Keeps a changed shared board: on the server when there is one, and in the workspace folder.</summary>
    public void Keep(string workspaceId, string serverProjectId, Board board)
    {
        if (apiBaseUrl is not null && Call(HttpMethod.Put, BoardRoute(workspaceId, serverProjectId), JsonSerializer.SerializeToNode(board, Store.Json)!.AsObject()) is null)
        {
            throw new HostFault(HostErrorKind.WriteFailed, "The server did not take the shared board.");
        }

        store.Write(store.SharedBoardPath(workspaceId, serverProjectId), board);
    }

    private static string BoardRoute(string workspaceId, string serverProjectId) => $"/api/v1/workspaces/{workspaceId}/projects/{serverProjectId}/board";

    /// <summary>
    /// Binding to a project the directory does not hold yet creates it: in a new workspace the binder owns, or
    /// in a workspace the binder belongs to. A workspace the binder is no member of refuses. A server's
    /// projects are the server's to create: binding to one it does not list refuses.
    /// </summary>
    public SharedWorkspace Ensure(string workspaceId, string serverProjectId, string projectName, string userId)
    {
        SharedWorkspace? listed = Workspaces().FirstOrDefault(ws => ws.Id == workspaceId);
        if (apiBaseUrl is not null && listed?.Projects.Any(project => project.ServerProjectId == serverProjectId) != true)
        {
            throw new HostFault(HostErrorKind.PreconditionUnmet, $"The server lists no shared project \"{serverProjectId}\" in \"{workspaceId}\" for this account.");
        }

        SharedWorkspace workspace = listed
            ?? new SharedWorkspace { Id = workspaceId, Name = workspaceId, Members = [new SharedMember { UserId = userId, Role = SharedWorkspaceRole.Owner }] };
        if (workspace.Members.All(member => member.UserId != userId))
        {
            throw new HostFault(HostErrorKind.CommandRejected, $"You are not a member of the workspace \"{workspaceId}\".");
        }

        if (workspace.Projects.All(project => project.ServerProjectId != serverProjectId))
        {
            workspace.Projects.Add(new SharedProject { ServerProjectId = serverProjectId, Name = projectName });
            store.Write(store.WorkspacePath(workspaceId), workspace);
        }

        return workspace;
    }
}

/// <summary>
/// The <c>sync</c> kind. The bindings and the shared boards are on disk (a server keeps its shared boards too); the
/// account it works for and the project it has open live in this process only, as the credential does: a new session
/// is reconciled again.
/// </summary>
internal sealed class SyncHost(Store store, SharedDirectory directory) : IHostKind
{
    private string? _user;
    private string? _open;
    private DateTimeOffset? _polledAt;

    public HostResponse Answer(string op, Req request)
    {
        SyncState state = store.Read<SyncState>(store.SyncPath);
        DateTimeOffset now = Clock.Now;
        switch (op)
        {
            case "syncStatus":
                return new HostResponse { Sync = Projection(state) };
            case "syncReconcile":
                string user = Credential(request, reconciling: true);
                (_user, _open) = (user, _user == user ? _open : null);
                return new HostResponse { Sync = Projection(state) };
            case "syncBind":
                Bind(state, request.Required("workspaceID"), request.Required("serverProjectID"), request.Required("projectID"));
                return new HostResponse { Sync = Projection(state) };
            case "syncRoster":
                (_, _, SharedWorkspace workspace) = Opened(state);
                return new HostResponse
                {
                    Roster = new SharedRoster
                    {
                        ProjectId = _open!,
                        WorkspaceId = workspace.Id,
                        Members = [.. workspace.Members.Select(m => new SharedRosterMember { UserId = m.UserId, Role = m.Role, DisplayName = m.DisplayName })],
                    },
                };
        }

        string actor = Credential(request, reconciling: false);
        if (op == "syncOpen")
        {
            string projectId = request.Required("projectID");
            _open = state.Bindings.Any(binding => binding.ProjectId == projectId)
                ? projectId
                : throw new HostFault(HostErrorKind.PreconditionUnmet, $"\"{projectId}\" is not bound to a shared project.");
        }

        if (op is "syncOpen" or "syncPoll")
        {
            _polledAt = now;
            if (_open is null)
            {
                return new HostResponse { Sync = Projection(state) };
            }
        }

        (SyncBinding bound, Board board, _) = Opened(state);
        if (Reports.Pull(board, bound, directory, now))
        {
            directory.Keep(bound.WorkspaceId, bound.ServerProjectId, board);
        }

        HostResponse extra = new();
        bool changed;
        switch (op)
        {
            case "syncOpen" or "syncPoll":
                changed = false;
                break;
            case "syncDispatch":
                (string name, var payload) = request.Command();
                (changed, string? created) = board.Dispatch(name, payload, actor, now);
                extra = new HostResponse { Changed = changed, CreatedItemID = created, Delivered = true };
                break;
            case "syncAgentBoard":
                return new HostResponse
                {
                    Sync = Projection(state),
                    AgentBoard = request.Node("agentBoardQuery") is System.Text.Json.Nodes.JsonObject query
                        ? Agents.Board(board, bound.ProjectId, query, now)
                        : throw new HostFault(HostErrorKind.MissingField, "An agent board read names its query."),
                };
            case "syncAgentStop" or "syncAgentReopen" or "syncAgentRoute" or "syncAgentScope" or "syncAgentEnroll" or "syncAgentRelease":
                (AgentOperation operation, changed) = Agents.Operate(board, op, request, now);
                extra = new HostResponse { AgentOperation = new AgentOperationReply.Readable(operation) };
                break;
            default:
                throw new HostFault(HostErrorKind.UnsupportedOperation, $"A sync session does not serve \"{op}\".");
        }

        if (changed)
        {
            directory.Keep(bound.WorkspaceId, bound.ServerProjectId, board);
            if (op == "syncAgentScope")
            {
                Sprints.PulledIn(request, bound, directory);
            }
        }

        return Reports.HeadsUp(Sprints.Dressed(View.Reply(board, request, now, bound.ProjectId), board, request, bound, directory), board, request, bound, directory) with
        {
            Sync = Projection(state),
            Changed = extra.Changed,
            CreatedItemID = extra.CreatedItemID,
            Delivered = extra.Delivered,
            AgentOperation = extra.AgentOperation,
        };
    }

    /// <summary>The credential's account: the reconciled one, or reconcileRequired.</summary>
    private string Credential(Req request, bool reconciling)
    {
        string token = request.Required("accessToken");
        string user = request.Required("authUserID");
        if (!reconciling && user != _user)
        {
            throw new HostFault(HostErrorKind.ReconcileRequired, "This sync session has not been reconciled with that account.");
        }

        directory.Token = token;
        return user;
    }

    private void Bind(SyncState state, string workspaceId, string serverProjectId, string projectId)
    {
        string user = _user ?? throw new HostFault(HostErrorKind.ReconcileRequired, "Reconcile an account before binding a project.");
        if (state.Bindings.Any(b => b.ProjectId == projectId && (b.WorkspaceId, b.ServerProjectId) != (workspaceId, serverProjectId)))
        {
            throw new HostFault(HostErrorKind.PreconditionUnmet, $"\"{projectId}\" is bound to another shared project.");
        }

        string name = store.Read<ProjectCatalog>(store.CatalogPath).Projects.FirstOrDefault(p => p.Id == projectId)?.Name ?? projectId;
        SharedWorkspace workspace = directory.Ensure(workspaceId, serverProjectId, name, user);
        Board board = directory.BoardOf(workspaceId, serverProjectId);
        if (board.People.All(person => person.Id != user))
        {
            board.People.Add(new Person { Id = user, Name = workspace.Members.Find(m => m.UserId == user)?.DisplayName ?? user, Role = "Member" });
            directory.Keep(workspaceId, serverProjectId, board);
        }

        if (state.Bindings.All(b => b.ProjectId != projectId))
        {
            state.Bindings.Add(new SyncBinding { ProjectId = projectId, WorkspaceId = workspaceId, ServerProjectId = serverProjectId });
            store.Write(store.SyncPath, state);
        }
    }

    /// <summary>The open project's binding, shared board (seen by the account) and workspace.</summary>
    private (SyncBinding, Board, SharedWorkspace) Opened(SyncState state)
    {
        SyncBinding bound = state.Bindings.Find(binding => binding.ProjectId == _open)
            ?? throw new HostFault(HostErrorKind.PreconditionUnmet, "No shared project is open.");
        SharedWorkspace workspace = directory.Workspaces().FirstOrDefault(ws => ws.Id == bound.WorkspaceId && ws.Members.Any(m => m.UserId == _user))
            ?? throw new HostFault(HostErrorKind.AuthorizationRejected, "This account no longer belongs to the project's workspace.");
        Board board = directory.BoardOf(bound.WorkspaceId, bound.ServerProjectId);
        (board.ViewerPersonId, board.ViewerBy) = (_user, ViewerResolution.AccountMember);
        board.Collective = workspace.Projects.Find(project => project.ServerProjectId == bound.ServerProjectId)?.BoardMode == ProjectBoardMode.Collective;
        return (bound, board, workspace);
    }

    private SyncSession Projection(SyncState state)
    {
        List<SharedWorkspace> mine;
        try
        {
            mine = _user is null ? [] : [.. directory.Workspaces().Where(ws => ws.Members.Any(m => m.UserId == _user))];
        }
        catch (HostFault fault) when (fault.Kind == HostErrorKind.AuthorizationRejected)
        {
            // The server refused the token: the projection says so in its freshness.
            mine = [];
        }

        List<SharedProjectSync> projects =
        [
            .. state.Bindings.SelectMany(binding => mine.Where(ws => ws.Id == binding.WorkspaceId).SelectMany(ws => ws.Projects
                .Where(project => project.ServerProjectId == binding.ServerProjectId)
                .Select(project => new SharedProjectSync
                {
                    Id = binding.ProjectId,
                    IsSwitchable = true,
                    WorkspaceId = ws.Id,
                    ServerProjectId = project.ServerProjectId,
                    WorkspaceName = ws.Name,
                    ProjectName = project.Name,
                    BoardMode = project.BoardMode,
                    Role = ws.Members.First(m => m.UserId == _user).Role,
                }))),
        ];
        SharedProjectSync? open = projects.Find(project => project.Id == _open);
        Board? board = open is null ? null : directory.BoardOf(open.WorkspaceId, open.ServerProjectId);
        return new SyncSession
        {
            Projects = projects,
            UnboundProjects =
            [
                .. mine.SelectMany(ws => ws.Projects
                    .Where(project => state.Bindings.All(b => (b.WorkspaceId, b.ServerProjectId) != (ws.Id, project.ServerProjectId)))
                    .Select(project => new UnboundSharedProject
                    {
                        Id = project.ServerProjectId,
                        ProjectName = project.Name,
                        ServerProjectId = project.ServerProjectId,
                        WorkspaceId = ws.Id,
                        WorkspaceName = ws.Name,
                    })),
            ],
            ActiveProjectId = open?.Id,
            AvailableCount = open?.BoardMode == ProjectBoardMode.Collective
                ? board!.Items.Count(item => item.Lane == WorkLane.Backlog && item.ClaimedBy is null)
                : null,
            Freshness = _user is null ? new SyncFreshness.Idle("No account is reconciled.")
                : directory.Trouble is { } trouble ? trouble
                : open is not null && _polledAt is { } polled ? new SyncFreshness.UpToDate(polled) : SyncFreshness.Idle.Nothing,
            Cadence = new SyncCadence { DeltaPollIntervalSeconds = 5, TickIntervalSeconds = 2 },
            CachedEventCount = board?.EventCount,
            ServerLatestSequence = board?.EventCount,
            LocalEventLogPath = open is null ? null : store.SharedBoardPath(open.WorkspaceId, open.ServerProjectId),
            ViewerPersonId = _user,
        };
    }
}
