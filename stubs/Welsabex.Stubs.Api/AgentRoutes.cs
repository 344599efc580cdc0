// Stands in for the product API service's agent routes that AgentConnectionsClient calls: the
// caller's agent connections and their setup steps, disconnecting one, agent reporting per project,
// reading and answering an agent's access request, and what agents reported on their tasks; and, for tests
// only, making what agents make (connections, access requests, proposals, coordination, reports).
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace Welsabex.Stubs.Api;

static class AgentRoutes
{
    private static readonly string[] ClientKinds = ["claude", "chatgpt", "codex", "other"];

    public static void Map(RouteGroupBuilder api, State state)
    {
        api.MapGet("/agent-connections", (HttpContext context, [FromQuery(Name = "project_id")] Guid? projectId) =>
        {
            lock (state)
            {
                var me = ApiRoutes.Me(context);
                return Results.Json(new JsonObject
                {
                    ["connections"] = ApiRoutes.Array(state.Connections.Values
                        .Where(connection => connection.UserId == me.Id && (projectId is null || connection.ProjectId == projectId))
                        .OrderBy(connection => connection.CreatedAt)
                        .Select(connection => ConnectionJson(state, context.Request, connection))),
                });
            }
        });

        api.MapGet("/agent-connections/setup", (HttpContext context, [FromQuery(Name = "workspace_id")] Guid workspaceId, [FromQuery(Name = "project_id")] Guid projectId) =>
        {
            lock (state)
            {
                var project = ApiRoutes.FindProject(state, workspaceId, projectId, ApiRoutes.Me(context), out var workspace);
                var url = McpUrl(context.Request, project.Id);
                return Results.Json(new JsonObject
                {
                    ["mcp_url"] = url,
                    ["server_name"] = "welsabex",
                    ["project_name"] = workspace.Name,
                    ["clients"] = new JsonObject
                    {
                        ["claude"] = new JsonArray($"claude mcp add --transport http welsabex {url}"),
                        ["chatgpt"] = new JsonArray($"Add a connector with the URL {url}"),
                        ["codex"] = new JsonArray($"codex mcp add welsabex --url {url}"),
                    },
                    // The link that adds the connector in Claude, named as the app names it.
                    ["install_links"] = new JsonObject
                    {
                        ["claude"] = "https://claude.ai/settings/connectors?modal=add-custom-connector&connectorName="
                            + Uri.EscapeDataString("Welsabex · " + workspace.Name) + "&connectorUrl=" + Uri.EscapeDataString(url),
                    },
                });
            }
        });

        api.MapDelete("/agent-connections/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                if (!state.Connections.TryGetValue(id, out var connection) || connection.UserId != ApiRoutes.Me(context).Id)
                    throw new Refused(404, "CONNECTION_NOT_FOUND", "That connection isn't there.");
                Disconnect(connection, "disconnected_by_user");
                return Results.NoContent();
            }
        });

        api.MapGet("/workspaces/{ws:guid}/projects/{p:guid}/agent-enablement", (HttpContext context, Guid ws, Guid p) =>
        {
            lock (state)
            {
                var me = ApiRoutes.Me(context);
                var project = ApiRoutes.FindProject(state, ws, p, me, out var workspace);
                return Results.Json(project.AgentReporting
                    ? new JsonObject { ["enabled"] = true, ["eligible"] = false }
                    : Refusal(state, workspace, project, me) is { } reason
                        ? new JsonObject { ["enabled"] = false, ["eligible"] = false, ["reason"] = reason }
                        : new JsonObject { ["enabled"] = false, ["eligible"] = true });
            }
        });

        api.MapPost("/workspaces/{ws:guid}/projects/{p:guid}/agent-enablement", (HttpContext context, Guid ws, Guid p) =>
        {
            lock (state)
            {
                var me = ApiRoutes.Me(context);
                var project = ApiRoutes.FindProject(state, ws, p, me, out var workspace);
                if (!project.AgentReporting)
                {
                    switch (Refusal(state, workspace, project, me))
                    {
                        case "not_owner": throw new Refused(403, "OWNER_REQUIRED", "Only the project's owner can turn on agent reporting.");
                        case "collie_bound": throw new Refused(409, "UNBOUND_PILOT_PROJECT_REQUIRED", "Agent reporting needs a project not bound to a company.");
                        case "has_history": throw new Refused(409, "EMPTY_PILOT_PROJECT_REQUIRED", "Agent reporting needs a project with no history yet.");
                    }
                    project.AgentReporting = true;
                }
                return Results.Json(new JsonObject { ["event_contract_version"] = 5 });
            }
        });

        // What agents reported on the project's tasks, which the sync host carries into the agents' board.
        api.MapGet("/workspaces/{ws:guid}/projects/{p:guid}/agent-reports", (HttpContext context, Guid ws, Guid p) =>
        {
            lock (state)
            {
                var project = ApiRoutes.FindProject(state, ws, p, ApiRoutes.Me(context), out _);
                return Results.Json(new JsonObject { ["reports"] = ApiRoutes.Array(project.Reports.Select(report => report.DeepClone())) });
            }
        });

        api.MapGet("/agent-connections/authorizations/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                var me = ApiRoutes.Me(context);
                var request = Pending(state, id, me, out var workspace, decided: true);
                return Results.Json(new JsonObject
                {
                    ["authorization_id"] = request.Id,
                    ["status"] = request.Status,
                    ["expires_at"] = request.ExpiresAt,
                    ["client"] = new JsonObject { ["name"] = request.ClientName, ["kind_hint"] = request.ClientKind, ["redirect_host"] = request.RedirectUri.Host },
                    ["project"] = new JsonObject { ["workspace_id"] = workspace.Id, ["project_id"] = request.ProjectId, ["name"] = workspace.Name },
                    ["requested_scopes"] = ApiRoutes.Array(request.Scopes.Select(scope => (JsonNode)scope)),
                    ["persistence"] = new JsonObject { ["inactivity_days"] = 30 },
                    ["reconnects"] = ApiRoutes.Array(Replaced(state, me, request.ProjectId, request.ClientKind).Select(connection => new JsonObject
                    {
                        ["client_kind"] = connection.ClientKind, ["connection_id"] = connection.Id, ["agent_id"] = connection.AgentId,
                        ["agent_label"] = connection.Label, ["signs_out"] = true,
                    })),
                });
            }
        });

        api.MapPost("/agent-connections/authorizations/{id:guid}/decision", async (HttpContext context, Guid id) =>
        {
            var body = await Body.ReadAsync(context.Request);
            lock (state)
            {
                var me = ApiRoutes.Me(context);
                var request = Pending(state, id, me, out _, decided: false);
                var expires = DateTimeOffset.UtcNow.AddMinutes(5);
                if (Body.Text(body, "decision") == "deny")
                {
                    request.Status = "denied";
                    return Callback(request.RedirectUri, "error=access_denied", expires);
                }
                if (Body.Text(body, "decision") != "approve") throw Body.Invalid("The decision is approve or deny.");
                var kind = Body.OneOf(body, "client_kind", ClientKinds);
                var scopes = (body["scopes"] as JsonArray)?.Select(scope => (string?)scope).ToArray() ?? [];
                if (scopes.Length == 0 || scopes.Any(scope => scope is null || !request.Scopes.Contains(scope)))
                    throw new Refused(422, "SCOPES_NOT_REQUESTED", "Grant only scopes the agent asked for.");
                var label = Body.RequireText(body, "new_agent_label");
                foreach (var replaced in Replaced(state, me, request.ProjectId, kind)) Disconnect(replaced, "replaced");
                var connection = new Connection
                {
                    UserId = me.Id, ClientKind = kind, Label = label, WorkspaceId = request.WorkspaceId, ProjectId = request.ProjectId, Scopes = scopes!,
                };
                state.Connections[connection.Id] = connection;
                request.Status = "approved";
                return Callback(request.RedirectUri, "code=" + State.Random(16), expires);
            }
        });
    }

    /// <summary>
    /// Test-only (<c>--test-agents</c>): what agents make and the app never does. A connection of the
    /// caller's to a project (pending, <c>awaiting_verification</c>, unless the body names another
    /// status) and an agent's access request to a project, each answered with its id; a brief proposal,
    /// an agent coordinating the open sprint, and a report on a task, on a project the caller is in.
    /// </summary>
    public static void MapTest(WebApplication app, State state)
    {
        app.MapPost("/test/agents/connections", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            lock (state)
            {
                var me = state.Users[state.Bearer(request.Headers.Authorization.FirstOrDefault()).UserId];
                var project = ApiRoutes.FindProject(state, Body.Id(body, "workspace_id") ?? Guid.Empty, Body.Id(body, "project_id") ?? Guid.Empty, me, out var workspace);
                var connection = new Connection
                {
                    UserId = me.Id, ClientKind = Body.OneOf(body, "client_kind", ClientKinds), Label = Body.RequireText(body, "label"),
                    WorkspaceId = workspace.Id, ProjectId = project.Id, Scopes = ["welsabex.read"], Status = Body.Text(body, "status") ?? "awaiting_verification",
                };
                state.Connections[connection.Id] = connection;
                return Results.Json(new JsonObject { ["connection_id"] = connection.Id });
            }
        });

        app.MapPost("/test/agents/authorizations", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            lock (state)
            {
                var workspace = state.Workspaces.GetValueOrDefault(Body.Id(body, "workspace_id") ?? Guid.Empty);
                var project = workspace?.Projects.Find(project => project.Id == Body.Id(body, "project_id"))
                    ?? throw new Refused(404, "PROJECT_NOT_FOUND", "This project has no such board.");
                var authorization = new Authorization
                {
                    ClientName = Body.RequireText(body, "client_name"), ClientKind = Body.OneOf(body, "client_kind", ClientKinds),
                    RedirectUri = new Uri(Body.RequireText(body, "redirect_uri")), WorkspaceId = workspace!.Id, ProjectId = project.Id,
                    Scopes = [.. (body["scopes"] as JsonArray ?? []).Select(scope => (string)scope!)],
                };
                state.Authorizations[authorization.Id] = authorization;
                return Results.Json(new JsonObject { ["authorization_id"] = authorization.Id });
            }
        });

        // A brief change an agent proposes (its sections as the brief takes them), for the owner to answer.
        app.MapPost("/test/agents/proposals", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            lock (state)
            {
                var project = Caller(state, request, body);
                var sections = body["sections"] as JsonObject is { Count: > 0 } given ? given : throw Body.Invalid("'sections' is required.");
                foreach (var (key, value) in sections) BriefRoutes.Check(project, key, value);
                var id = Guid.NewGuid();
                project.Proposals[id] = new Proposal { Sections = (JsonObject)sections.DeepClone(), BaseRevision = Body.Number(body, "base_revision") ?? project.Revision };
                return Results.Json(new JsonObject { ["proposal_id"] = id });
            }
        });

        // An agent takes up coordinating the open sprint, as the project's coordinate rule allows it.
        app.MapPost("/test/agents/coordinator", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            lock (state)
            {
                var project = Caller(state, request, body);
                var agent = Body.Id(body, "agent_id") ?? throw Body.Invalid("'agent_id' is required.");
                if (Body.Text(project.Coordinate, "rule") == "listed" && project.Coordinate["agent_ids"]!.AsArray().All(id => (string?)id != agent.ToString("D")))
                    throw new Refused(403, "NOT_A_COORDINATOR", "This agent may not coordinate this project.");
                if (project.Sprints.All(sprint => sprint.ClosedAt is not null)) throw new Refused(409, "NO_OPEN_SPRINT", "No sprint is open to coordinate.");
                project.Coordinator = agent;
                return Results.NoContent();
            }
        });

        // What an agent reports on a task handed to it (task_id): its lane (backlog, inProgress, done), provider,
        // text, a drop request, a request to the caller, an output link, the tasks it waits after. Answers its sequence.
        app.MapPost("/test/agents/reports", async (HttpRequest request) =>
        {
            var body = await Body.ReadAsync(request);
            lock (state)
            {
                var project = Caller(state, request, body);
                Body.RequireText(body, "task_id");
                var report = (JsonObject)body.DeepClone();
                report["sequence"] = project.Reports.Count + 1;
                report["to"] = state.Bearer(request.Headers.Authorization.FirstOrDefault()).UserId;
                project.Reports.Add(report);
                return Results.Json(new JsonObject { ["sequence"] = project.Reports.Count });
            }
        });
    }

    /// <summary>The project the body names, as the caller's bearer token sees it.</summary>
    private static Project Caller(State state, HttpRequest request, JsonObject body) =>
        ApiRoutes.FindProject(state, Body.Id(body, "workspace_id") ?? Guid.Empty, Body.Id(body, "project_id") ?? Guid.Empty,
            state.Users[state.Bearer(request.Headers.Authorization.FirstOrDefault()).UserId], out _);

    private static string McpUrl(HttpRequest request, Guid project) => $"{request.Scheme}://{request.Host}/mcp/{project:D}";

    private static JsonObject ConnectionJson(State state, HttpRequest request, Connection connection) => new()
    {
        ["connection_id"] = connection.Id,
        ["client_kind"] = connection.ClientKind,
        ["label"] = connection.Label,
        ["agent"] = new JsonObject { ["agent_id"] = connection.AgentId, ["label"] = connection.Label },
        ["workspace_id"] = connection.WorkspaceId,
        ["project_id"] = connection.ProjectId,
        ["project_name"] = state.Workspaces.GetValueOrDefault(connection.WorkspaceId)?.Name,
        ["scopes"] = ApiRoutes.Array(connection.Scopes.Select(scope => (JsonNode)scope)),
        ["status"] = connection.Status,
        ["created_at"] = connection.CreatedAt,
        ["verified_at"] = connection.CreatedAt,
        ["revoked_at"] = connection.RevokedAt,
        ["revoked_reason"] = connection.RevokedReason,
        ["mcp_url"] = McpUrl(request, connection.ProjectId),
    };

    private static void Disconnect(Connection connection, string reason)
    {
        connection.Status = "disconnected";
        connection.RevokedAt ??= DateTimeOffset.UtcNow;
        connection.RevokedReason ??= reason;
    }

    /// <summary>Why agent reporting cannot be turned on, or null when it can.</summary>
    private static string? Refusal(State state, Workspace workspace, Project project, User me) =>
        workspace.Roles[me.Id] != "owner" ? "not_owner"
        : workspace.OwnerTeamId is { } team && state.Teams.GetValueOrDefault(team)?.CompanyName is not null ? "collie_bound"
        : project.Revision > 0 ? "has_history"
        : null;

    /// <summary>The caller's live connections of one kind to one project, which an approval replaces.</summary>
    private static IEnumerable<Connection> Replaced(State state, User me, Guid project, string kind) =>
        state.Connections.Values.Where(connection => connection.UserId == me.Id && connection.ProjectId == project
            && connection.ClientKind == kind && connection.Status != "disconnected").ToList();

    private static Authorization Pending(State state, Guid id, User me, out Workspace workspace, bool decided)
    {
        if (!state.Authorizations.TryGetValue(id, out var request))
            throw new Refused(404, "AUTHORIZATION_NOT_FOUND", "This connection request isn't there.");
        if (state.Workspaces.GetValueOrDefault(request.WorkspaceId)?.Roles.ContainsKey(me.Id) != true)
            throw new Refused(403, "PROJECT_ACCESS_REQUIRED", "You don't have access to this project.");
        ApiRoutes.FindProject(state, request.WorkspaceId, request.ProjectId, me, out workspace);
        if (request.Status == "pending" && request.ExpiresAt <= DateTimeOffset.UtcNow)
            throw new Refused(410, "AUTHORIZATION_EXPIRED", "This connection request has expired.");
        if (request.Status != "pending" && !decided)
            throw new Refused(409, "AUTHORIZATION_DECIDED", "This connection request was already answered.");
        return request;
    }

    private static IResult Callback(Uri redirect, string query, DateTimeOffset expires) => Results.Json(new JsonObject
    {
        ["redirect_to"] = redirect.AbsoluteUri + (redirect.Query.Length > 0 ? "&" : "?") + query,
        ["expires_at"] = expires,
    });
}
