// Stands in for the product API service's /api/v1 routes that WorkspacesClient, TeamsClient and
// AvailabilityClient call (workspaces, their members and invitations, teams and their invitations,
// time away), wires in the auth, agent and brief routes, and holds the test-only billing call.
using System.Text.Json.Nodes;

namespace Welsabex.Stubs.Api;

static class ApiRoutes
{
    private static readonly string[] Kinds = ["holiday", "conference", "work_travel", "unavailable", "parental"];

    public static User Me(HttpContext context) => (User)context.Items[nameof(User)]!;

    public static void Map(WebApplication app, State state, bool testBilling)
    {
        var signedIn = app.MapGroup("/api/v1").AddEndpointFilter(async (invocation, next) =>
        {
            lock (state)
            {
                var session = state.Bearer(invocation.HttpContext.Request.Headers.Authorization.FirstOrDefault());
                invocation.HttpContext.Items[nameof(Session)] = session;
                invocation.HttpContext.Items[nameof(User)] = state.Users[session.UserId];
            }
            return await next(invocation);
        });
        AuthRoutes.Map(app, signedIn, state);
        MapWorkspaces(signedIn, state);
        MapTeams(signedIn, state);
        MapAvailability(signedIn, state);
        AgentRoutes.Map(signedIn, state);
        BriefRoutes.Map(signedIn, state);

        // The team's billing page the app opens in the browser: billing takes no payment here.
        app.MapGet("/billing/teams/{team:guid}", (Guid team) => Results.Content(
            $"<p>Billing is not available here: team {team:D} stays on Free.</p>", "text/html"));

        // Only a test's own call sets a paid plan, and only when the process was started for it.
        if (testBilling)
            app.MapPost("/test/billing/teams/{team:guid}", async (HttpRequest request, Guid team) =>
            {
                var paid = Body.Flag(await Body.ReadAsync(request), "paid") ?? throw Body.Invalid("'paid' is required.");
                lock (state)
                {
                    if (!state.Teams.ContainsKey(team)) throw new Refused(404, "TEAM_NOT_FOUND", "No such team.");
                    state.Billing.Set(team, paid);
                }
                return Results.NoContent();
            });
    }

    public static JsonArray Array(IEnumerable<JsonNode?> items) => new([.. items]);

    /// <summary>A workspace the caller belongs to; a deleted one only where <paramref name="deleted"/> allows it.</summary>
    public static Workspace Find(State state, Guid id, User me, bool deleted = false)
    {
        if (!state.Workspaces.TryGetValue(id, out var workspace) || !workspace.Roles.ContainsKey(me.Id))
            throw new Refused(404, "WORKSPACE_NOT_FOUND", "This project isn't there, or you aren't in it.");
        if (workspace.DeletedAt is not null && !deleted)
            throw new Refused(410, "WORKSPACE_DELETED", "This project was deleted.");
        return workspace;
    }

    public static Project FindProject(State state, Guid workspaceId, Guid projectId, User me, out Workspace workspace)
    {
        workspace = Find(state, workspaceId, me);
        return workspace.Projects.FirstOrDefault(project => project.Id == projectId)
            ?? throw new Refused(404, "PROJECT_NOT_FOUND", "This project has no such board.");
    }

    public static void RequireOwner(Dictionary<Guid, string> roles, User me)
    {
        if (roles.GetValueOrDefault(me.Id) != "owner") throw new Refused(403, "OWNER_REQUIRED", "Only an owner can do that.");
    }

    private static JsonObject Member(User user, string role) => new()
    {
        ["user_id"] = user.Id, ["email"] = user.Email, ["display_name"] = user.DisplayName, ["role"] = role,
    };

    private static JsonObject InviteJson(Invite invite) => new()
    {
        ["id"] = invite.Id, ["invited_email"] = invite.Email,
        ["status"] = invite.Status == "pending" && invite.ExpiresAt <= DateTimeOffset.UtcNow ? "expired" : invite.Status,
        ["expires_at"] = invite.ExpiresAt,
    };

    /// <summary>A workspace as the viewer sees it, with its members, invitations, projects and the plan billing answers.</summary>
    public static JsonObject WorkspaceJson(State state, Workspace workspace, User viewer)
    {
        var team = workspace.OwnerTeamId is { } id ? state.Teams.GetValueOrDefault(id) : null;
        return new JsonObject
        {
            ["id"] = workspace.Id,
            ["name"] = workspace.Name,
            ["role"] = workspace.Roles.GetValueOrDefault(viewer.Id),
            ["plan"] = state.Billing.Plan(workspace.OwnerTeamId),
            ["owner_team_id"] = workspace.OwnerTeamId,
            ["team"] = team is null ? null : new JsonObject { ["id"] = team.Id, ["name"] = team.Name, ["role"] = team.Roles.GetValueOrDefault(viewer.Id) },
            ["members"] = Array(workspace.Roles.Select(role => Member(state.Users[role.Key], role.Value))),
            ["invites"] = Array(workspace.Invites.Select(InviteJson)),
            ["deleted_at"] = workspace.DeletedAt,
            ["created_at"] = workspace.CreatedAt,
            ["updated_at"] = workspace.UpdatedAt,
            ["projects"] = Array(workspace.Projects.Select(project => new JsonObject
            {
                ["id"] = project.Id, ["client_project_id"] = project.ClientProjectId, ["board_mode"] = project.BoardMode, ["event_contract_version"] = 5,
            })),
        };
    }

    private static string Email(JsonObject body)
    {
        var email = Body.RequireText(body, "email");
        return email.IndexOf('@') > 0 && !email.EndsWith('@') ? email : throw Body.Invalid("That is not an email address.", "INVALID_EMAIL");
    }

    private static Team FindTeam(State state, Guid id, User me) =>
        state.Teams.TryGetValue(id, out var team) && team.Roles.ContainsKey(me.Id)
            ? team
            : throw new Refused(404, "TEAM_NOT_FOUND", "This team isn't there, or you aren't in it.");

    private static void MapWorkspaces(RouteGroupBuilder api, State state)
    {
        api.MapGet("/workspaces", (HttpContext context) =>
        {
            lock (state)
            {
                var me = Me(context);
                return Results.Json(Array(state.Workspaces.Values
                    .Where(workspace => workspace.Roles.ContainsKey(me.Id) && (workspace.DeletedAt is null || workspace.Roles[me.Id] == "owner"))
                    .OrderBy(workspace => workspace.CreatedAt)
                    .Select(workspace => WorkspaceJson(state, workspace, me))));
            }
        });

        api.MapPost("/workspaces", async (HttpContext context) =>
        {
            var body = await Body.ReadAsync(context.Request);
            var name = Body.RequireText(body, "name");
            if (name.EnumerateRunes().Count() > 255) throw Body.Invalid("A project name is at most 255 characters.");
            var mode = Body.OneOf(body, "board_mode", ["personal", "collective"]);
            var creation = Body.Id(body, "client_creation_id") ?? throw Body.Invalid("'client_creation_id' is required.");
            Guid? teamId = body.ContainsKey("owner_team_id") ? Body.Id(body, "owner_team_id") ?? throw Body.Invalid("'owner_team_id' is not an id.") : null;
            lock (state)
            {
                var me = Me(context);
                // A retried create names the same creation id: the first answer stands, a different request with it is refused.
                if (state.Workspaces.Values.FirstOrDefault(workspace => workspace.CreatorId == me.Id && workspace.ClientCreationId == creation) is { } earlier)
                    return earlier.Name == name && earlier.Projects[0].BoardMode == mode && earlier.OwnerTeamId == teamId && earlier.Roles.ContainsKey(me.Id)
                        ? Results.Json(WorkspaceJson(state, earlier, me))
                        : throw new Refused(409, "CREATION_ID_REUSED", "This creation id already made another project.");
                if (teamId is { } id)
                {
                    var team = FindTeam(state, id, me);
                    if (team.CreationPolicy == "owners" && team.Roles[me.Id] != "owner")
                        throw new Refused(403, "TEAM_CREATION_RESTRICTED", "Only this team's owners can create projects for it.");
                }
                var created = new Workspace { Name = name, ClientCreationId = creation, CreatorId = me.Id, OwnerTeamId = teamId };
                created.Roles[me.Id] = "owner";
                created.Projects.Add(new Project { ClientProjectId = creation.ToString("D"), BoardMode = mode });
                state.Workspaces[created.Id] = created;
                return Results.Json(WorkspaceJson(state, created, me), statusCode: 201);
            }
        });

        api.MapDelete("/workspaces/{ws:guid}", (HttpContext context, Guid ws) => Change(state, context, ws, (workspace, me) =>
        {
            RequireOwner(workspace.Roles, me);
            workspace.DeletedAt = DateTimeOffset.UtcNow;
        }));

        api.MapPost("/workspaces/{ws:guid}/restore", (HttpContext context, Guid ws) => Change(state, context, ws, (workspace, me) =>
        {
            RequireOwner(workspace.Roles, me);
            workspace.DeletedAt = null;
        }, deleted: true));

        api.MapDelete("/workspaces/{ws:guid}/members/me", (HttpContext context, Guid ws) => Change(state, context, ws, (workspace, me) =>
        {
            if (workspace.Roles[me.Id] == "owner")
                throw new Refused(409, "OWNER_CANNOT_LEAVE", "Hand the project to another member before leaving it.");
            workspace.Roles.Remove(me.Id);
        }, deleted: true));

        api.MapPost("/workspaces/{ws:guid}/transfer-ownership", async (HttpContext context, Guid ws) =>
        {
            var body = await Body.ReadAsync(context.Request);
            var next = Body.Id(body, "new_owner_user_id") ?? throw Body.Invalid("'new_owner_user_id' is required.");
            return Change(state, context, ws, (workspace, me) =>
            {
                RequireOwner(workspace.Roles, me);
                if (next == me.Id || !workspace.Roles.ContainsKey(next))
                    throw new Refused(404, "MEMBER_NOT_FOUND", "The new owner has to be another member of the project.");
                workspace.Roles[next] = "owner";
                if (Body.Flag(body, "leave") == true) workspace.Roles.Remove(me.Id);
                else workspace.Roles[me.Id] = "member";
            });
        });

        api.MapPost("/workspaces/{ws:guid}/invites", async (HttpContext context, Guid ws) =>
        {
            var email = Email(await Body.ReadAsync(context.Request));
            return Change(state, context, ws, (workspace, me) =>
            {
                RequireOwner(workspace.Roles, me);
                if (workspace.Roles.Keys.Any(member => string.Equals(state.Users[member].Email, email, StringComparison.OrdinalIgnoreCase)))
                    throw new Refused(409, "ALREADY_MEMBER", "That person is already in the project.");
                if (!workspace.Invites.Any(invite => invite.Status == "pending" && invite.ExpiresAt > DateTimeOffset.UtcNow
                        && string.Equals(invite.Email, email, StringComparison.OrdinalIgnoreCase)))
                    workspace.Invites.Add(new Invite { Email = email });
            });
        });

        api.MapPost("/workspaces/{ws:guid}/owner", async (HttpContext context, Guid ws) =>
        {
            var body = await Body.ReadAsync(context.Request);
            lock (state)
            {
                var me = Me(context);
                var workspace = Find(state, ws, me);
                RequireOwner(workspace.Roles, me);
                Guid? teamId = Body.Id(body, "owner_team_id");
                if (teamId is { } id && FindTeam(state, id, me) is { CreationPolicy: "owners" } team && team.Roles[me.Id] != "owner")
                    throw new Refused(403, "TEAM_CREATION_RESTRICTED", "Only this team's owners can move projects into it.");
                workspace.OwnerTeamId = teamId;
                workspace.UpdatedAt = DateTimeOffset.UtcNow;
                // This stand-in keeps no attachments, so a move never deletes any.
                return Results.Json(new JsonObject { ["attachments_deleted"] = 0 });
            }
        });

        api.MapGet("/workspaces/invites/pending", (HttpContext context) =>
        {
            lock (state)
            {
                var me = Me(context);
                return Results.Json(Array(state.Workspaces.Values.Where(workspace => workspace.DeletedAt is null)
                    .SelectMany(workspace => workspace.Invites.Where(invite => invite.IsPendingFor(me)).Select(invite => new JsonObject
                    {
                        ["id"] = invite.Id, ["workspace_id"] = workspace.Id, ["invited_email"] = invite.Email, ["expires_at"] = invite.ExpiresAt,
                    }))));
            }
        });

        api.MapPost("/workspaces/invites/{invite:guid}/accept", (HttpContext context, Guid invite) =>
        {
            lock (state)
            {
                var me = Me(context);
                var workspace = state.Workspaces.Values.FirstOrDefault(workspace => workspace.DeletedAt is null
                    && workspace.Invites.Any(pending => pending.Id == invite && pending.IsPendingFor(me)))
                    ?? throw new Refused(404, "INVITE_NOT_FOUND", "This invitation is no longer open.");
                workspace.Invites.First(pending => pending.Id == invite).Status = "accepted";
                workspace.Roles.TryAdd(me.Id, "member");
                workspace.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(WorkspaceJson(state, workspace, me));
            }
        });

        // A team's invitations are what the inbox lists as company invitations: the team is the company here.
        api.MapGet("/collie/invitations/pending", (HttpContext context) =>
        {
            lock (state)
            {
                var me = Me(context);
                return Results.Json(new JsonObject
                {
                    ["invitations"] = Array(state.Teams.Values.SelectMany(team => team.Invites.Where(invite => invite.IsPendingFor(me)).Select(invite => new JsonObject
                    {
                        ["id"] = invite.Id, ["company_id"] = team.Id, ["company_name"] = team.Name, ["invited_email"] = invite.Email, ["expires_at"] = invite.ExpiresAt,
                    }))),
                });
            }
        });

        api.MapPost("/collie/invitations/{company:guid}/{invitation:guid}/accept", (HttpContext context, Guid company, Guid invitation) =>
        {
            lock (state)
            {
                var me = Me(context);
                var invite = state.Teams.GetValueOrDefault(company)?.Invites.FirstOrDefault(invite => invite.Id == invitation && invite.IsPendingFor(me))
                    ?? throw new Refused(404, "INVITATION_NOT_FOUND", "This invitation is no longer open.");
                invite.Status = "accepted";
                state.Teams[company].Roles.TryAdd(me.Id, "member");
                return Results.Json(new JsonObject());
            }
        });
    }

    /// <summary>One change to a workspace the caller is in, answered with the workspace as it now stands.</summary>
    private static IResult Change(State state, HttpContext context, Guid ws, Action<Workspace, User> change, bool deleted = false)
    {
        lock (state)
        {
            var me = Me(context);
            var workspace = Find(state, ws, me, deleted);
            change(workspace, me);
            workspace.UpdatedAt = DateTimeOffset.UtcNow;
            return Results.Json(WorkspaceJson(state, workspace, me));
        }
    }

    private static JsonObject TeamJson(State state, Team team, User viewer) => new()
    {
        ["id"] = team.Id,
        ["name"] = team.Name,
        ["role"] = team.Roles.GetValueOrDefault(viewer.Id),
        ["paid"] = state.Billing.IsPaid(team.Id),
        ["creation_policy"] = team.CreationPolicy,
        ["company_link"] = team.CompanyName is null ? null : new JsonObject { ["company_name"] = team.CompanyName },
        ["members"] = Array(team.Roles.Select(role => Member(state.Users[role.Key], role.Value))),
        ["invites"] = Array(team.Invites.Select(InviteJson)),
    };

    private static void MapTeams(RouteGroupBuilder api, State state)
    {
        api.MapGet("/teams", (HttpContext context) =>
        {
            lock (state)
            {
                var me = Me(context);
                return Results.Json(Array(state.Teams.Values.Where(team => team.Roles.ContainsKey(me.Id)).Select(team => TeamJson(state, team, me))));
            }
        });

        api.MapPost("/teams", async (HttpContext context) =>
        {
            var body = await Body.ReadAsync(context.Request);
            var name = Body.RequireText(body, "name");
            var creation = Body.Id(body, "client_creation_id") ?? throw Body.Invalid("'client_creation_id' is required.");
            lock (state)
            {
                var me = Me(context);
                if (state.Teams.Values.FirstOrDefault(team => team.CreatorId == me.Id && team.ClientCreationId == creation) is { } earlier)
                    return earlier.Name == name ? Results.Json(TeamJson(state, earlier, me)) : throw new Refused(409, "CREATION_ID_REUSED", "This creation id already made another team.");
                var created = new Team { Name = name, ClientCreationId = creation, CreatorId = me.Id };
                created.Roles[me.Id] = "owner";
                state.Teams[created.Id] = created;
                return Results.Json(TeamJson(state, created, me), statusCode: 201);
            }
        });

        api.MapPost("/teams/{team:guid}/invites", async (HttpContext context, Guid team) =>
        {
            var email = Email(await Body.ReadAsync(context.Request));
            return TeamChange(state, context, team, (found, me) =>
            {
                RequireOwner(found.Roles, me);
                if (found.Roles.Keys.Any(member => string.Equals(state.Users[member].Email, email, StringComparison.OrdinalIgnoreCase)))
                    throw new Refused(409, "ALREADY_MEMBER", "That person is already in the team.");
                if (!found.Invites.Any(invite => invite.Status == "pending" && string.Equals(invite.Email, email, StringComparison.OrdinalIgnoreCase)))
                    found.Invites.Add(new Invite { Email = email });
            });
        });

        api.MapPost("/teams/{team:guid}/members/{user:guid}/role", async (HttpContext context, Guid team, Guid user) =>
        {
            var role = Body.OneOf(await Body.ReadAsync(context.Request), "role", ["owner", "member"]);
            return TeamChange(state, context, team, (found, me) =>
            {
                RequireOwner(found.Roles, me);
                if (!found.Roles.ContainsKey(user)) throw new Refused(404, "MEMBER_NOT_FOUND", "That person isn't in the team.");
                if (role == "member" && found.Roles[user] == "owner" && found.Roles.Values.Count(held => held == "owner") == 1)
                    throw new Refused(409, "LAST_OWNER", "A team keeps at least one owner.");
                found.Roles[user] = role;
            });
        });

        api.MapPost("/teams/{team:guid}/creation-policy", async (HttpContext context, Guid team) =>
        {
            var policy = Body.OneOf(await Body.ReadAsync(context.Request), "creation_policy", ["owners", "everyone"]);
            return TeamChange(state, context, team, (found, me) =>
            {
                RequireOwner(found.Roles, me);
                found.CreationPolicy = policy;
            });
        });

        api.MapDelete("/teams/{team:guid}/members/me", (HttpContext context, Guid team) => TeamChange(state, context, team, (found, me) =>
        {
            if (found.Roles[me.Id] == "owner" && found.Roles.Values.Count(held => held == "owner") == 1)
                throw new Refused(409, "LAST_OWNER", "Make someone else an owner before leaving the team.");
            found.Roles.Remove(me.Id);
        }));

        // The person's company is named by their email address's domain.
        api.MapPost("/teams/{team:guid}/company-link", (HttpContext context, Guid team) => TeamChange(state, context, team, (found, me) =>
        {
            RequireOwner(found.Roles, me);
            found.CompanyName = me.Email[(me.Email.IndexOf('@') + 1)..];
        }));

        api.MapDelete("/teams/{team:guid}/company-link", (HttpContext context, Guid team) => TeamChange(state, context, team, (found, me) =>
        {
            RequireOwner(found.Roles, me);
            found.CompanyName = null;
        }));
    }

    private static IResult TeamChange(State state, HttpContext context, Guid team, Action<Team, User> change)
    {
        lock (state)
        {
            var me = Me(context);
            var found = FindTeam(state, team, me);
            change(found, me);
            return Results.Json(found.Roles.ContainsKey(me.Id) ? TeamJson(state, found, me) : new JsonObject());
        }
    }

    private static JsonObject DeclarationJson(Declaration declaration) => new()
    {
        ["id"] = declaration.Id, ["kind"] = declaration.Kind, ["availability"] = declaration.Availability,
        ["starts_on"] = declaration.StartsOn.ToString("yyyy-MM-dd"), ["ends_on"] = declaration.EndsOn.ToString("yyyy-MM-dd"),
    };

    private static void MapAvailability(RouteGroupBuilder api, State state)
    {
        api.MapGet("/availability", (HttpContext context) =>
        {
            lock (state)
            {
                var me = Me(context);
                return Results.Json(Array(state.Declarations.Where(mine => mine.UserId == me.Id).OrderBy(mine => mine.StartsOn).Select(DeclarationJson)));
            }
        });

        api.MapGet("/availability/workspaces/{ws:guid}", (HttpContext context, Guid ws) =>
        {
            lock (state)
            {
                var workspace = Find(state, ws, Me(context));
                return Results.Json(Array(state.Declarations.Where(entry => workspace.Roles.ContainsKey(entry.UserId)).OrderBy(entry => entry.StartsOn)
                    .Select(entry =>
                    {
                        var row = DeclarationJson(entry);
                        row.Remove("id");
                        row["user_id"] = entry.UserId;
                        row["display_name"] = state.Users[entry.UserId].Name;
                        return row;
                    })));
            }
        });

        async Task<IResult> Save(HttpContext context, Guid? id)
        {
            var body = await Body.ReadAsync(context.Request);
            var kind = Body.OneOf(body, "kind", Kinds);
            var mode = Body.OneOf(body, "availability", ["unavailable", "limited"]);
            if (Body.Day(body, "starts_on") is not { } starts || Body.Day(body, "ends_on") is not { } ends || ends < starts)
                throw Body.Invalid("Time away runs from its first day to a last day on or after it.");
            lock (state)
            {
                var me = Me(context);
                var at = id is { } existing ? state.Declarations.FindIndex(mine => mine.Id == existing && mine.UserId == me.Id) : state.Declarations.Count;
                if (at < 0) throw new Refused(404, "DECLARATION_NOT_FOUND", "That time away isn't there.");
                var saved = new Declaration(id ?? Guid.NewGuid(), me.Id, kind, mode, starts, ends);
                if (at == state.Declarations.Count) state.Declarations.Add(saved);
                else state.Declarations[at] = saved;
                return Results.Json(DeclarationJson(saved));
            }
        }

        api.MapPost("/availability", (HttpContext context, HttpRequest _) => Save(context, null));
        api.MapPost("/availability/{id:guid}", (HttpContext context, Guid id) => Save(context, id));

        api.MapDelete("/availability/{id:guid}", (HttpContext context, Guid id) =>
        {
            lock (state)
            {
                var me = Me(context);
                if (state.Declarations.RemoveAll(mine => mine.Id == id && mine.UserId == me.Id) == 0)
                    throw new Refused(404, "DECLARATION_NOT_FOUND", "That time away isn't there.");
                return Results.NoContent();
            }
        });
    }
}
