// Stands in for the product API service's project brief routes that BriefClient and
// BriefProposalsClient call: the brief and its sections written compare-and-set against a revision,
// the sprint life cycle, sprint settings, task placement and kind, the open proposals and answers to them, and
// the project's momentum report that WorldModelMomentumClient reads. Every write carries a command id; a
// retried command is answered as before, another body under it refused.
// Beside them, the shared board the host stand-in's sync sessions read and write back whole.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welsabex.Stubs.Api;

static class BriefRoutes
{
    public static void Map(RouteGroupBuilder api, State state)
    {
        var project = api.MapGroup("/workspaces/{ws:guid}/projects/{p:guid}");

        project.MapGet("/brief", (HttpContext context, Guid ws, Guid p) => Read(state, context, ws, p, (found, workspace, me) => new JsonObject
        {
            ["document_revision"] = found.Revision,
            ["brief_revision"] = found.BriefRevision,
            ["works_in_sprints"] = found.WorksInSprints,
            ["can_write"] = workspace.Roles[me.Id] == "owner",
            ["sections"] = SectionsJson(found),
            ["sprints_open"] = ApiRoutes.Array(found.Sprints.Where(sprint => sprint.ClosedAt is null).Select(sprint => SprintJson(sprint))),
            ["sprints_closed"] = ApiRoutes.Array(found.Sprints.Where(sprint => sprint.ClosedAt is not null).Select(sprint => SprintJson(sprint))),
        }));

        project.MapPost("/brief", (HttpContext context, Guid ws, Guid p) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            WriteSections(found, Body.Number(body, "base_revision"), body["sections"] as JsonObject ?? throw Invalid("'sections' is required."));
            return null;
        }));

        project.MapPost("/sprints", (HttpContext context, Guid ws, Guid p) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var sprint = NewSprint(found, body, me, found.WorksInSprints);
            found.Sprints.Add(sprint);
            return Started(sprint);
        }));

        project.MapPost("/sprints/{sprint:guid}", (HttpContext context, Guid ws, Guid p, Guid sprint) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var open = Open(found, sprint);
            var dates = body.ContainsKey("starts") || body.ContainsKey("ends") ? Dates(body) : ((DateOnly, DateOnly)?)null;
            string[] guarded = [.. body.ContainsKey("goal") ? ["sprint"] : Array.Empty<string>(), .. body.ContainsKey("impact") ? ["impact"] : Array.Empty<string>()];
            if (body["impact"] is { } impact) Check(found, "impact", impact);
            if (guarded.Length > 0) Guard(found, Body.Number(body, "base_revision"), guarded);
            if (body["impact"] is { } edited) Put(found, "impact", edited);
            if (body.ContainsKey("goal"))
            {
                open.Goal = Body.Text(body, "goal");
                found.SectionRevisions["sprint"] = found.Revision + 1;
            }
            if (dates is var (starts, ends))
            {
                (open.Starts, open.Ends) = (starts, ends);
                open.DatesChangedBy = me.Name;
            }
            return null;
        }));

        project.MapPost("/sprints/{sprint:guid}/end", (HttpContext context, Guid ws, Guid p, Guid sprint) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var open = Open(found, sprint);
            open.ClosedAt = DateTimeOffset.UtcNow;
            open.EndedBy = me.Name;
            return null;
        }));

        project.MapPost("/sprints/{sprint:guid}/reopen", (HttpContext context, Guid ws, Guid p, Guid sprint) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var closed = found.Sprints.FirstOrDefault(known => known.Id == sprint) ?? throw new Refused(404, "UNKNOWN_SPRINT", "That sprint isn't there.");
            if (found.Sprints.Any(known => known.ClosedAt is null)) throw new Refused(409, "SPRINTS_STILL_OPEN", "A sprint is open already.");
            if (body.ContainsKey("ends"))
                closed.Ends = Body.Day(body, "ends") is { } ends && ends >= closed.Starts ? ends : throw new Refused(422, "INVALID_SPRINT_DATES", "A sprint ends on or after its first day.");
            (closed.ClosedAt, closed.EndedBy) = (null, null);
            return null;
        }));

        project.MapGet("/brief-settings", (HttpContext context, Guid ws, Guid p) => Read(state, context, ws, p, (found, _, _) => new JsonObject
        {
            ["works_in_sprints"] = found.WorksInSprints, ["coordinate"] = found.Coordinate.DeepClone(), ["propose"] = found.Propose.DeepClone(),
        }));

        project.MapPost("/brief-settings", (HttpContext context, Guid ws, Guid p) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var coordinate = body.ContainsKey("coordinate") ? Rule(body["coordinate"]) : found.Coordinate;
            var propose = body.ContainsKey("propose") ? Rule(body["propose"]) : found.Propose;
            var works = Body.Flag(body, "works_in_sprints") ?? found.WorksInSprints;
            if (!works && found.Sprints.Any(sprint => sprint.ClosedAt is null))
                throw new Refused(409, "SPRINTS_STILL_OPEN", "End the open sprint before leaving sprints.");
            var sprint = body["start"] is JsonObject start ? NewSprint(found, start, me, works) : null;
            (found.Coordinate, found.Propose, found.WorksInSprints) = (coordinate, propose, works);
            if (sprint is not null) found.Sprints.Add(sprint);
            // Clear vacates the coordinator; its receipt holds one fact when there was one to clear.
            if (Body.Flag(body, "clear_coordinator") != true) return sprint is null ? null : Started(sprint);
            var facts = found.Coordinator is null ? new JsonArray() : new JsonArray(Guid.NewGuid().ToString("D"));
            found.Coordinator = null;
            return sprint is null ? new JsonObject { ["receipt"] = new JsonObject { ["fact_ids"] = facts } } : Started(sprint);
        }));

        // The shared board every member's sync host reads, and writes back whole after a change.
        project.MapGet("/board", (HttpContext context, Guid ws, Guid p) => Read(state, context, ws, p, (found, _, _) => found.Board.DeepClone()));
        project.MapPut("/board", async (HttpContext context, Guid ws, Guid p) =>
        {
            var board = await Body.ReadAsync(context.Request);
            return Read(state, context, ws, p, (found, _, _) => found.Board = board);
        });

        // The task itself is on that board; the server also keeps which sprint it is in and its kind, which the host reads.
        project.MapGet("/task-sources", (HttpContext context, Guid ws, Guid p) => Read(state, context, ws, p, (found, _, _) =>
            new JsonObject(found.Tasks.Select(task => KeyValuePair.Create(task.Key, (JsonNode?)new JsonObject
            {
                ["sprint_id"] = task.Value.SprintId, ["kind"] = task.Value.Kind,
            })))));

        project.MapPost("/task-sources/{task}", (HttpContext context, Guid ws, Guid p, string task) => Command(state, context, ws, p, false, (body, found, me) =>
        {
            var (sprint, kind) = found.Tasks.GetValueOrDefault(task);
            if (body.ContainsKey("sprint_id"))
            {
                Guid? target = body["sprint_id"] is null ? null : Body.Id(body, "sprint_id") ?? throw Invalid("'sprint_id' is not an id.");
                if (sprint is { } current && found.Sprints.First(known => known.Id == current).ClosedAt is not null)
                    throw new Refused(409, "TASK_IN_CLOSED_SPRINT", "This task belongs to a sprint that has ended.");
                if (target is { } id) Open(found, id);
                sprint = target;
            }
            else if (body.ContainsKey("kind"))
            {
                if (Body.Text(body, "expected_kind") is { } expected && kind is not null && kind != expected)
                    throw new Refused(409, "KIND_CONFLICT", "This task's kind was changed meanwhile.");
                // A null kind clears it.
                kind = Body.Text(body, "kind") is { } next && !string.IsNullOrWhiteSpace(next) ? next : null;
            }
            else throw Invalid("Say the task's sprint or its kind.");
            found.Tasks[task] = (sprint, kind);
            return null;
        }));

        // The open proposals, which the host lists in its owner's Heads Up; a member who is no owner has none to answer.
        project.MapGet("/brief-proposals", (HttpContext context, Guid ws, Guid p) => Read(state, context, ws, p, (found, workspace, me) => new JsonObject
        {
            ["proposals"] = ApiRoutes.Array(found.Proposals.Where(open => open.Value.Status == "open" && workspace.Roles[me.Id] == "owner")
                .Select(open => new JsonObject { ["id"] = open.Key, ["sections"] = open.Value.Sections.DeepClone(), ["filed_at"] = open.Value.FiledAt })),
        }));

        // The project's momentum report as of the instant asked: its members, and the time away each declared for that day.
        project.MapGet("/world-model/momentum", (HttpContext context, Guid ws, Guid p, DateTimeOffset? as_of) => Read(state, context, ws, p, (found, workspace, _) =>
        {
            var day = DateOnly.FromDateTime((as_of ?? DateTimeOffset.UtcNow).UtcDateTime);
            return new JsonObject
            {
                ["project_id"] = found.Id,
                ["members"] = ApiRoutes.Array(workspace.Roles.Keys.Select(user => (JsonNode)new JsonObject
                {
                    ["user_id"] = user,
                    ["display_name"] = state.Users[user].Name,
                    ["away"] = state.Declarations.FirstOrDefault(away => away.UserId == user && away.StartsOn <= day && day <= away.EndsOn)?.Kind,
                })),
            };
        }));

        project.MapPost("/brief-proposals/{proposal:guid}", (HttpContext context, Guid ws, Guid p, Guid proposal) => Command(state, context, ws, p, true, (body, found, me) =>
        {
            var open = found.Proposals.GetValueOrDefault(proposal) ?? throw new Refused(404, "PROPOSAL_NOT_FOUND", "That proposal isn't there.");
            if (open.Status != "open") throw new Refused(409, "PROPOSAL_NOT_OPEN", "That proposal was already answered.");
            switch (Body.Text(body, "decision"))
            {
                case "reject":
                    open.Status = "rejected";
                    break;
                case "accept" when body["sections"] is JsonObject edited:
                    WriteSections(found, Body.Number(body, "base_revision"), edited);
                    open.Status = "accepted";
                    break;
                case "accept":
                    if (open.Sections.Any(section => found.SectionRevisions.GetValueOrDefault(section.Key) > open.BaseRevision))
                        throw new Refused(409, "PROPOSAL_STALE", "The brief changed since this was proposed.", new JsonObject { ["current_revision"] = found.Revision });
                    WriteSections(found, open.BaseRevision, open.Sections);
                    open.Status = "accepted";
                    break;
                default:
                    throw Invalid("The decision is accept or reject.");
            }
            return null;
        }));
    }

    private static Refused Invalid(string message) => Body.Invalid(message);

    private static IResult Read(State state, HttpContext context, Guid ws, Guid p, Func<Project, Workspace, User, JsonNode> read)
    {
        lock (state)
        {
            var me = ApiRoutes.Me(context);
            var found = ApiRoutes.FindProject(state, ws, p, me, out var workspace);
            return Results.Json(read(found, workspace, me));
        }
    }

    /// <summary>One write: its command id once, by a member (an owner where <paramref name="owner"/>), adding one revision.</summary>
    private static async Task<IResult> Command(State state, HttpContext context, Guid ws, Guid p, bool owner, Func<JsonObject, Project, User, JsonNode?> apply)
    {
        var body = await Body.ReadAsync(context.Request);
        var command = Body.Id(body, "command_id") ?? throw Invalid("'command_id' is required.");
        var request = body.ToJsonString();
        lock (state)
        {
            var me = ApiRoutes.Me(context);
            var found = ApiRoutes.FindProject(state, ws, p, me, out var workspace);
            if (owner && workspace.Roles[me.Id] != "owner") throw new Refused(403, "BRIEF_OWNER_REQUIRED", "Only the project's owner can change this.");
            if (found.Commands.TryGetValue(command, out var done))
                return done.Request == request
                    ? Results.Json(done.Reply?.DeepClone() ?? new JsonObject())
                    : throw new Refused(409, "IDEMPOTENCY_CONFLICT", "This command id was already used for another change.");
            var reply = apply(body, found, me) ?? new JsonObject();
            found.Revision++;
            found.Commands[command] = (request, reply.DeepClone());
            return Results.Json(reply);
        }
    }

    private static JsonObject SectionsJson(Project project)
    {
        var sections = (JsonObject)project.Sections.DeepClone();
        sections["sprint"] = new JsonObject(project.Sprints.Where(sprint => sprint.Goal is not null)
            .Select(sprint => KeyValuePair.Create(sprint.Id.ToString("D"), (JsonNode?)new JsonObject { ["goal"] = sprint.Goal })));
        return sections;
    }

    private static JsonObject SprintJson(Sprint sprint)
    {
        var row = new JsonObject
        {
            ["id"] = sprint.Id, ["number"] = sprint.Number, ["starts"] = sprint.Starts.ToString("yyyy-MM-dd"), ["ends"] = sprint.Ends.ToString("yyyy-MM-dd"),
            ["goal"] = sprint.Goal,
        };
        if (sprint.ClosedAt is { } closed)
        {
            row["closed_at"] = closed;
            row["ended_by"] = sprint.EndedBy;
        }
        else
        {
            row["time_zone"] = sprint.TimeZone;
            row["work_week"] = new JsonArray("mon", "tue", "wed", "thu", "fri");
            row["started_by"] = sprint.StartedBy;
            row["dates_changed_by"] = sprint.DatesChangedBy;
            if (sprint.CarriesUnfinished) row["unfinished_tasks_since"] = sprint.StartedAt;
        }
        return row;
    }

    private static JsonObject Started(Sprint sprint) => new()
    {
        ["sprint_id"] = sprint.Id, ["receipt"] = new JsonObject { ["fact_ids"] = new JsonArray(Guid.NewGuid().ToString("D")) },
    };

    private static Sprint Open(Project project, Guid id)
    {
        var sprint = project.Sprints.FirstOrDefault(known => known.Id == id) ?? throw new Refused(404, "UNKNOWN_SPRINT", "That sprint isn't there.");
        return sprint.ClosedAt is null ? sprint : throw new Refused(409, "SPRINT_NOT_OPEN", "That sprint has ended.");
    }

    private static (DateOnly Starts, DateOnly Ends) Dates(JsonObject body) =>
        Body.Day(body, "starts") is { } starts && Body.Day(body, "ends") is { } ends && ends >= starts
            ? (starts, ends)
            : throw new Refused(422, "INVALID_SPRINT_DATES", "A sprint runs from its first day to a last day on or after it.");

    /// <summary>A sprint to start, checked whole before anything changes but the Impact it carries.</summary>
    private static Sprint NewSprint(Project project, JsonObject start, User me, bool worksInSprints)
    {
        if (!worksInSprints) throw new Refused(409, "SPRINTS_OFF", "This project doesn't work in sprints.");
        if (project.Sprints.Any(sprint => sprint.ClosedAt is null)) throw new Refused(409, "SPRINTS_STILL_OPEN", "End the open sprint first.");
        var (starts, ends) = Dates(start);
        var zone = Body.RequireText(start, "time_zone");
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(zone, out _)) throw new Refused(422, "INVALID_TIME_ZONE", "That time zone isn't known.");
        if (start["impact"] is { } impact) WriteSections(project, Body.Number(start, "base_revision"), new JsonObject { ["impact"] = impact.DeepClone() });
        var goal = Body.Text(start, "goal");
        if (goal is not null) project.SectionRevisions["sprint"] = project.Revision + 1;
        return new Sprint
        {
            Number = project.Sprints.Count + 1, Starts = starts, Ends = ends, TimeZone = zone, Goal = goal, StartedBy = me.Name,
            CarriesUnfinished = Body.Flag(start, "with_unfinished_tasks") == true,
        };
    }

    private static JsonObject Rule(JsonNode? node) => node is JsonObject rule && Body.Text(rule, "rule") switch
    {
        "owners_agents" => true,
        "listed" => rule["agent_ids"] is JsonArray ids && ids.All(id => id is JsonValue value && value.TryGetValue<string>(out var text) && Guid.TryParse(text, out _)),
        _ => false,
    }
        ? (JsonObject)rule.DeepClone()
        : throw new Refused(422, "INVALID_BRIEF_SETTINGS", "That rule isn't one the server knows.");

    /// <summary>Writes sections compare-and-set: one changed after <paramref name="baseRevision"/> is a conflict, and nothing is written.</summary>
    private static void WriteSections(Project project, long? baseRevision, JsonObject sections)
    {
        if (sections.Count == 0) throw new Refused(422, "INVALID_BRIEF_DOCUMENT", "Nothing to write.");
        foreach (var (key, value) in sections) Check(project, key, value);
        Guard(project, baseRevision, [.. sections.Select(section => section.Key)]);
        foreach (var (key, value) in sections) Put(project, key, value!);
    }

    private static void Guard(Project project, long? baseRevision, string[] keys)
    {
        var at = baseRevision ?? throw Invalid("'base_revision' is required.");
        var conflicts = keys.Where(key => project.SectionRevisions.GetValueOrDefault(key) > at).ToArray();
        if (conflicts.Length > 0)
            throw new Refused(409, "BRIEF_REVISION_CONFLICT", "Someone changed this part of the brief meanwhile.", new JsonObject
            {
                ["conflicting_sections"] = ApiRoutes.Array(conflicts.Select(key => (JsonNode)key)), ["current_revision"] = project.Revision,
            });
    }

    /// <summary>Stores a checked section; rows without an id get one.</summary>
    private static void Put(Project project, string key, JsonNode value)
    {
        var stored = value.DeepClone();
        if (stored is JsonArray rows && key is "decisions" or "machines")
            foreach (var row in rows.OfType<JsonObject>().Where(row => row["id"] is null)) row["id"] = Guid.NewGuid().ToString("D");
        project.Sections[key] = stored;
        project.SectionRevisions[key] = project.BriefRevision = project.Revision + 1;
    }

    private static bool IsText(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.String;

    private static bool Optional(JsonObject row, string name) => row[name] is null || IsText(row[name]);

    private static bool OptionalId(JsonObject row, string name) => row[name] is null || Body.Id(row, name) is not null;

    private static bool Texts(JsonNode? node) => node is JsonArray items && items.All(IsText);

    private static bool Rows(JsonNode? node, Func<JsonObject, bool> row) => node is JsonArray rows && rows.All(item => item is JsonObject one && row(one));

    /// <summary>A writable section in its wire shape; rows name only ids the server gave, machines have distinct names.</summary>
    internal static void Check(Project project, string key, JsonNode? value)
    {
        var valid = key switch
        {
            "impact" => value is JsonObject impact && Optional(impact, "text"),
            "about" => value is JsonObject about && Optional(about, "stage") && Optional(about, "text"),
            "house_rules" => Texts(value),
            "standards" => Rows(value, row => IsText(row["area"]) && Texts(row["items"])),
            "decisions" => Rows(value, row => Body.Text(row, "scope") is "sprint" or "lasting" && IsText(row["text"]) && Body.Day(row, "date") is not null
                && OptionalId(row, "id") && OptionalId(row, "sprint_id")),
            "machines" => Rows(value, row => IsText(row["name"]) && Optional(row, "os") && Optional(row, "can") && OptionalId(row, "id")),
            _ => false,
        };
        if (!valid) throw new Refused(422, "INVALID_BRIEF_DOCUMENT", $"The '{key}' section isn't in a shape the brief takes.");
        if (value is not JsonArray rows || key is not ("decisions" or "machines")) return;
        var known = (project.Sections[key] as JsonArray)?.Select(row => Body.Text((JsonObject)row!, "id")).ToHashSet() ?? [];
        if (rows.Any(row => Body.Text((JsonObject)row!, "id") is { } id && !known.Contains(id)))
            throw new Refused(422, "UNKNOWN_BRIEF_ID", "A row names an id this brief never gave.");
        if (key == "machines" && rows.Select(row => Body.Text((JsonObject)row!, "name")!.Trim().ToUpperInvariant()).Distinct().Count() < rows.Count)
            throw new Refused(409, "DUPLICATE_MACHINE_NAME", "Two machines have the same name.");
    }
}
