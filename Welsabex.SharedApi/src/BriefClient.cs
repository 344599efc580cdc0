using System.Collections.Frozen;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welsabex.SharedApi;

/// The client for the project's Brief and sprints. Every call carries the bearer token and the
/// event-contract header and goes through <see cref="CappedJsonRequest.SendAsync"/>; the only cap is the
/// response's. A read decodes strictly, throwing <see cref="SharedApiException"/> on an incomplete payload.
public sealed class BriefClient : IBriefClient, IDisposable
{
    /// This client's own response cap: generous against a real Brief, small against a
    /// hostile server.
    public const long MaxBodyBytes = 1 * 1024 * 1024;

    /// <summary>
    /// One frozen header map shared by every instance and sent on every call; it is never modified
    /// after construction.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Headers =
        new Dictionary<string, string> { ["X-Welsabex-Event-Contract"] = "5" }.ToFrozenDictionary();

    private static readonly RequestSentences Read = new(
        "The Brief timed out. Try again.", "The Brief could not be loaded: ", "Brief", false);

    private static readonly RequestSentences SettingsRead = new(
        "Sprint settings timed out. Try again.", "Sprint settings could not be loaded: ", "sprint settings", false);

    /// <summary>
    /// A failed write may still have been applied, so these sentences tell the user to check the
    /// Brief rather than retry blindly.
    /// </summary>
    private static readonly RequestSentences Write = new(
        "Saving timed out. Check the Brief before trying again.",
        "This may already be saved. Check the Brief before trying again: ", "Brief", true);

    private readonly HttpClient _http;

    public BriefClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler()))
    {
    }

    /// <summary>
    /// The client takes ownership: Dispose disposes this HttpClient, including one passed in here.
    /// </summary>
    internal BriefClient(HttpClient http) => _http = http;

    public async Task<BriefRead> ReadBriefAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId,
        CancellationToken cancellationToken = default) =>
        DecodeBrief(await SendAsync(
            baseUrl, accessToken, HttpMethod.Get, $"{ProjectPath(workspaceId, projectId)}/brief", null, Read, cancellationToken)
            .ConfigureAwait(false));

    public async Task WriteSectionsAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId,
        long baseRevision, IReadOnlyList<BriefSection> sections, string? reason,
        CancellationToken cancellationToken = default)
    {
        var body = SectionsBody(commandId, baseRevision, sections, reason);
        await SendAsync(
            baseUrl, accessToken, HttpMethod.Post, $"{ProjectPath(workspaceId, projectId)}/brief", body, Write,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<BriefWriteResult> StartSprintAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId,
        SprintStart start, CancellationToken cancellationToken = default)
    {
        var body = StartBody(start);
        // Added here rather than in StartBody because SettingsBody nests the same start object,
        // and there the command id belongs to the outer body only.
        body["command_id"] = commandId.ToString("D");
        return DecodeWriteResult(await SendAsync(
            baseUrl, accessToken, HttpMethod.Post, $"{ProjectPath(workspaceId, projectId)}/sprints", body, Write,
            cancellationToken).ConfigureAwait(false));
    }

    public async Task EditSprintAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId,
        SprintEdit edit, CancellationToken cancellationToken = default)
    {
        var body = EditBody(commandId, edit);
        await SendAsync(
            baseUrl, accessToken, HttpMethod.Post, SprintPath(workspaceId, projectId, sprintId), body, Write,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task EndSprintAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId,
        CancellationToken cancellationToken = default) =>
        await SendAsync(
                baseUrl, accessToken, HttpMethod.Post, $"{SprintPath(workspaceId, projectId, sprintId)}/end",
                new JsonObject { ["command_id"] = commandId.ToString("D") }, Write, cancellationToken)
            .ConfigureAwait(false);

    public async Task ReopenSprintAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid sprintId, Guid commandId,
        DateOnly? ends, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject { ["command_id"] = commandId.ToString("D") };
        if (ends is { } day) body["ends"] = Day(day);
        await SendAsync(
            baseUrl, accessToken, HttpMethod.Post, $"{SprintPath(workspaceId, projectId, sprintId)}/reopen", body,
            Write, cancellationToken).ConfigureAwait(false);
    }

    public async Task<BriefSettings> ReadSettingsAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId,
        CancellationToken cancellationToken = default) =>
        DecodeSettings(await SendAsync(
            baseUrl, accessToken, HttpMethod.Get, $"{ProjectPath(workspaceId, projectId)}/brief-settings", null,
            SettingsRead, cancellationToken).ConfigureAwait(false));

    public async Task<BriefWriteResult> WriteSettingsAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, Guid commandId,
        BriefSettingsWrite write, CancellationToken cancellationToken = default) =>
        DecodeWriteResult(await SendAsync(
            baseUrl, accessToken, HttpMethod.Post, $"{ProjectPath(workspaceId, projectId)}/brief-settings",
            SettingsBody(commandId, write), Write, cancellationToken).ConfigureAwait(false));

    public async Task SetTaskSprintAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, string taskId, Guid commandId,
        Guid? sprintId, CancellationToken cancellationToken = default)
    {
        // Checked before building the path; the id is then escaped as one segment, so "a/b"
        // becomes "a%2Fb" rather than adding a path level.
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        var body = new JsonObject { ["command_id"] = commandId.ToString("D") };
        // A null sprint is sent as an explicit JSON null rather than omitted, so the member is
        // always present.
        body["sprint_id"] = sprintId is { } id ? id.ToString("D") : null;
        await SendAsync(
            baseUrl, accessToken, HttpMethod.Post,
            $"{ProjectPath(workspaceId, projectId)}/task-sources/{Uri.EscapeDataString(taskId)}", body, Write,
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SetTaskKindAsync(
        Uri baseUrl, string accessToken, Guid workspaceId, Guid projectId, string taskId, Guid commandId,
        string kind, ExpectedKind? expected, CancellationToken cancellationToken = default)
    {
        // Same endpoint as SetTaskSprintAsync; only the body members differ.
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        var body = KindBody(commandId, kind, expected);
        await SendAsync(
            baseUrl, accessToken, HttpMethod.Post,
            $"{ProjectPath(workspaceId, projectId)}/task-sources/{Uri.EscapeDataString(taskId)}", body, Write,
            cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// The request body of a set-task-kind retag — the project's own values out verbatim. The expected
    /// kind is sent only when one is known, so a create (no prior kind) omits it. Exposed for the wire test.
    internal static JsonObject KindBody(Guid commandId, string kind, ExpectedKind? expected)
    {
        var body = new JsonObject { ["command_id"] = commandId.ToString("D"), ["kind"] = kind };
        // Omitted when null, which per ExpectedKind overwrites whatever kind is stored.
        if (expected is not null) body["expected_kind"] = expected.Raw;
        return body;
    }

    /// The request body of a Brief write: the sections supplied, in one command against one revision.
    /// Every section rides under its wire member name, and a non-empty reason rides in canonical form.
    /// Exposed for the wire tests.
    internal static JsonObject SectionsBody(
        Guid commandId, long baseRevision, IReadOnlyList<BriefSection> sections, string? reason)
    {
        ArgumentNullException.ThrowIfNull(sections);
        var events = new JsonObject();
        foreach (var section in sections)
            events[BriefSectionNames.Wire(section.Name)] = section.ToWire();
        var body = new JsonObject
        {
            ["command_id"] = commandId.ToString("D"),
            ["base_revision"] = baseRevision,
            ["sections"] = events
        };
        // A reason that canonicalises to empty text is omitted; otherwise its canonical lines are
        // sent, not the text form that was tested.
        if (reason is not null && BriefCanonical.Text(reason).Length > 0) body["reason"] = BriefCanonical.Lines(reason);
        return body;
    }

    /// The body of starting a sprint: the days, the time zone, a non-empty goal, and Impact with its base
    /// revision. Exposed for the wire test.
    internal static JsonObject StartBody(SprintStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        var body = new JsonObject
        {
            ["starts"] = Day(start.Starts),
            ["ends"] = Day(start.Ends),
            ["time_zone"] = start.TimeZone
        };
        // A goal that canonicalises to empty is dropped from a start, while EditBody sends any
        // non-null goal.
        if (start.Goal is { } goal && BriefCanonical.Text(goal).Length > 0)
            body["goal"] = BriefCanonical.Lines(goal);
        if (start.Impact is { } impact)
        {
            body[BriefSectionKeys.Wire(BriefSectionKey.Impact)] = new BriefSection.Impact(impact).ToWire();
            // Throws before any request is made, so a start that carries Impact without a base
            // revision never reaches the wire.
            body["base_revision"] = start.BaseRevision ?? throw new ArgumentException(
                "Impact is compare-and-set: a start that edits it carries its base revision.", nameof(start));
        }
        return body;
    }

    /// A sprint's editable fields alone: the goal, Impact and the dates. The base revision rides only with
    /// the goal or Impact. Exposed for the wire test.
    internal static JsonObject EditBody(Guid commandId, SprintEdit edit)
    {
        ArgumentNullException.ThrowIfNull(edit);
        var body = new JsonObject { ["command_id"] = commandId.ToString("D") };
        if (edit.Goal is { } goal) body["goal"] = BriefCanonical.Lines(goal);
        if (edit.Impact is { } impact)
            body[BriefSectionKeys.Wire(BriefSectionKey.Impact)] = new BriefSection.Impact(impact).ToWire();
        // Dates alone carry no base revision; either the goal or Impact requires one.
        if (edit.Goal is not null || edit.Impact is not null)
            body["base_revision"] = edit.BaseRevision ?? throw new ArgumentException(
                "The goal and Impact are compare-and-set: send the base revision.", nameof(edit));
        if (edit.Dates is { } dates)
        {
            // Item1 is the start day and Item2 the end day.
            body["starts"] = Day(dates.Item1);
            body["ends"] = Day(dates.Item2);
        }
        return body;
    }

    /// The body of applying a sprint setting: the present members, unchanged where omitted — a start rides
    /// in its own member and with its flag. Exposed for the wire test.
    internal static JsonObject SettingsBody(Guid commandId, BriefSettingsWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        var body = new JsonObject { ["command_id"] = commandId.ToString("D") };
        if (write.WorksInSprints is { } works) body["works_in_sprints"] = works;
        if (write.Coordinate is { } coordinate) body["coordinate"] = RuleBody(coordinate);
        if (write.Propose is { } propose) body["propose"] = RuleBody(propose);
        if (write.ClearCoordinator) body["clear_coordinator"] = true;
        if (write.Start is { } start)
        {
            // Reuses the plain start body, so the nested object has no command id of its own.
            var field = StartBody(start);
            // Only takes effect inside a start; it is ignored when Start is null.
            if (write.WithUnfinishedTasks) field["with_unfinished_tasks"] = true;
            body["start"] = field;
        }
        return body;
    }

    /// A wire rule body out of the model — this build's own two forms and nothing else, never a guess.
    private static JsonObject RuleBody(AgentRule rule) => rule switch
    {
        AgentRule.OwnersAgents => new JsonObject { ["rule"] = "owners_agents" },
        AgentRule.Listed listed => new JsonObject
        {
            ["rule"] = "listed",
            ["agent_ids"] = new JsonArray(listed.AgentIds.Select(id => (JsonNode?)JsonValue.Create(id.ToString("D"))).ToArray())
        },
        _ => throw new ArgumentException("A rule this build doesn't know is never written back.", nameof(rule))
    };

    /// <summary>
    /// Invariant culture keeps a four-digit year and two-digit month and day whatever the machine's
    /// culture is.
    /// </summary>
    private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// The payload decoded to the exact, order-preserving read; an incomplete one is a thrown error the
    /// caller phrases exactly. Exposed for the wire tests.
    internal static BriefRead DecodeBrief(string payload) =>
        Parse(payload, Read, BriefJson.Read) ?? throw Incomplete(Read);

    /// The effective settings read out; an incomplete one is a thrown error. Exposed for the wire tests.
    internal static BriefSettings DecodeSettings(string payload) =>
        Parse(payload, SettingsRead, BriefJson.Settings) ?? throw Incomplete(SettingsRead);

    /// The optional result surface of a Brief write: the sprint a start opened, and the receipt's fact
    /// count — each member alone, each its own "absent or wrong shape".
    internal static BriefWriteResult DecodeWriteResult(string payload)
    {
        // This never reports a body that isn't JSON as an error: the write's request has already
        // returned, so it yields None instead.
        try
        {
            // OptionalGuid reads the root before the document is disposed; JsonElements are
            // invalid once it is.
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            int? factCount = null;
            // A null count means the receipt or fact_ids is absent or not an array. An empty array
            // gives 0, which is a different result.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("receipt", out var receipt) && receipt.ValueKind == JsonValueKind.Object
                && receipt.TryGetProperty("fact_ids", out var facts) && facts.ValueKind == JsonValueKind.Array)
                factCount = facts.GetArrayLength();
            return new BriefWriteResult(BriefJson.OptionalGuid(root, "sprint_id"), factCount);
        }
        catch (JsonException)
        {
            return BriefWriteResult.None;
        }
    }

    /// <summary>
    /// A null from lift means incomplete; callers turn that into the "incomplete" error.
    /// </summary>
    private static T? Parse<T>(string payload, RequestSentences sentences, Func<JsonElement, T> lift) where T : class
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            // lift must finish reading before this returns, because disposing the document
            // invalidates every element taken from it.
            return lift(document.RootElement);
        }
        catch (JsonException problem)
        {
            // A JsonException thrown inside lift is caught here too, and is phrased with the same
            // could-not-load prefix.
            throw new SharedApiException(sentences.CouldNotFetchPrefix + problem.Message);
        }
    }

    private static SharedApiException Incomplete(RequestSentences sentences) =>
        new(sentences.CouldNotFetchPrefix + "the response was incomplete.");

    /// <summary>
    /// "D" gives the 36-character hyphenated form with no braces.
    /// </summary>
    private static string ProjectPath(Guid workspaceId, Guid projectId) =>
        $"/api/v1/workspaces/{workspaceId:D}/projects/{projectId:D}";

    private static string SprintPath(Guid workspaceId, Guid projectId, Guid sprintId) =>
        $"{ProjectPath(workspaceId, projectId)}/sprints/{sprintId:D}";

    private async Task<string> SendAsync(
        Uri baseUrl, string accessToken, HttpMethod method, string path, JsonObject? body,
        RequestSentences sentences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        // Both checks happen before the request is sent, so a blank token never leaves the
        // process.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        return await CappedJsonRequest.SendAsync(
                _http, method, baseUrl, path, accessToken, body, MaxBodyBytes, sentences, cancellationToken,
                Headers)
            .ConfigureAwait(false);
    }
}
