using System.Collections.Frozen;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Welsabex.Auth;

namespace Welsabex.SharedApi;

/// <summary>
/// The agent-connections API client. It lists the caller's agent connections, reads the
/// connection steps for one project, disconnects one connection, reads and turns on agent
/// reporting, and reads and answers an agent's access request.
///
/// Every request goes through <see cref="CappedJsonRequest"/> with the caller's bearer token
/// and the event contract header, and a reply that cannot be read fails with the request's
/// own sentence rather than a stack trace.
/// </summary>
public sealed partial class AgentConnectionsClient : IAgentConnectionsClient, IAgentEnablementClient, IAgentConsentClient, IDisposable
{
    /// <summary>
    /// The most bytes one answer may carry.
    /// </summary>
    public const long MaxBodyBytes = 1048576L;

    /// <summary>
    /// The header every request carries the event contract version on.
    /// </summary>
    internal const string EventContractHeader = "X-Welsabex-Event-Contract";

    /// <summary>
    /// The value one outbound request carries on <see cref="EventContractHeader"/>, spelled once.
    /// </summary>
    internal const string EventContractVersion = "5";

    /// <summary>
    /// This client owns the HttpClient. Dispose disposes it, including one handed in through the
    /// internal constructor.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// The handler comes from CappedJsonRequest. The HttpClient built here lives as long as this
    /// client.
    /// </summary>
    public AgentConnectionsClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler()))
    {
    }

    /// <summary>A client that uses <paramref name="http"/> — a test can hand it a stub.</summary>
    internal AgentConnectionsClient(HttpClient http) => _http = http;

    /// <summary>
    /// Reads the caller's agent connections. A caller may scope the list to one project by
    /// passing its id.
    /// </summary>
    public async Task<IReadOnlyList<AgentConnection>> ListConnectionsAsync(
        Uri baseUrl,
        string accessToken,
        Guid? projectId,
        CancellationToken cancellationToken = default)
    {
        // A null project id sends no query string and asks for the whole list. Format "D" writes
        // the id as 32 hex digits in 8-4-4-4-12 groups (36 characters with hyphens), so the query
        // needs no escaping.
        var path = "/api/v1/agent-connections" + (projectId is { } id ? "?project_id=" + id.ToString("D") : string.Empty);
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Get, path, null, ConnectionsRead, cancellationToken).ConfigureAwait(false);
        return DecodeConnections(payload);
    }

    /// <summary>
    /// Reads the connection steps for one workspace's one project: the deployment's MCP
    /// address, what it calls itself, the steps per client and any install links.
    /// </summary>
    public async Task<AgentConnectionSetup> GetSetupAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // Both ids are required here. The same "D" form keeps the query free of characters that
        // would need escaping.
        var path = "/api/v1/agent-connections/setup?workspace_id=" + workspaceId.ToString("D")
            + "&project_id=" + projectId.ToString("D");
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Get, path, null, SetupRead, cancellationToken).ConfigureAwait(false);
        return DecodeSetup(payload);
    }

    /// <summary>
    /// Disconnects the caller's one agent connection.
    /// </summary>
    public async Task DisconnectAsync(
        Uri baseUrl,
        string accessToken,
        Guid connectionId,
        CancellationToken cancellationToken = default)
    {
        // The reply body is not decoded, because a successful send is the whole answer. Failures
        // use the Disconnect sentences, which tell the caller to refresh rather than retry.
        await SendAsync(baseUrl, accessToken, HttpMethod.Delete, "/api/v1/agent-connections/" + connectionId.ToString("D"), null, Disconnect, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads whether agent reporting is on for one project, whether turning it on is
    /// permitted, and the edition's reason when it is not.
    /// </summary>
    public async Task<AgentEnablement> GetEnablementAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Get, EnablementPath(workspaceId, projectId), null, EnablementRead, cancellationToken).ConfigureAwait(false);
        return DecodeEnablement(payload);
    }

    /// <summary>
    /// Turns agent reporting on for one project and returns the event contract version the
    /// edition reports for the change.
    /// </summary>
    public async Task<AgentEnablementResult> EnableAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // POST without a body, where the path alone names the project. A reply without a version
        // fails as incomplete even though the change may have happened.
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Post, EnablementPath(workspaceId, projectId), null, EnablementWrite, cancellationToken).ConfigureAwait(false);
        return DecodeEnablementResult(payload);
    }

    /// <summary>
    /// Reads what answering <paramref name="authorizationId"/> would authorize: the client
    /// asking, the project, the requested scopes and the connections it would reconnect.
    /// </summary>
    public async Task<AgentConsent> ReadConsentAsync(
        Uri baseUrl,
        string accessToken,
        Guid authorizationId,
        CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Get, AuthorizationPath(authorizationId), null, ConsentRead, cancellationToken).ConfigureAwait(false);
        return DecodeConsent(payload);
    }

    /// <summary>
    /// Records the caller's one answer to the access request — approving or declining it —
    /// and returns where the agent takes the caller back.
    /// </summary>
    public async Task<AgentConsentCallback> DecideConsentAsync(
        Uri baseUrl,
        string accessToken,
        Guid authorizationId,
        AgentConsentDecision decision,
        CancellationToken cancellationToken = default)
    {
        // This check runs before any request is sent. A null decision would otherwise fall through
        // DecisionBody's discard arm as ArgumentOutOfRangeException.
        ArgumentNullException.ThrowIfNull(decision);
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Post, AuthorizationPath(authorizationId) + "/decision", DecisionBody(decision), ConsentWrite, cancellationToken).ConfigureAwait(false);
        return DecodeCallback(payload);
    }

    /// <summary>
    /// Sends <paramref name="decision"/> in the body's own shape. Every shape names its
    /// answer word first and keeps exactly the fields that belong to it.
    /// </summary>
    internal static Dictionary<string, object?> DecisionBody(AgentConsentDecision decision) => decision switch
    {
        AgentConsentDecision.Approval approval => new Dictionary<string, object?>
        {
            ["decision"] = approval.Spelling,
            ["client_kind"] = KindSpelling(approval.ClientKind),
            ["scopes"] = approval.Scopes,
            ["new_agent_label"] = approval.NewAgentLabel,
        },
        AgentConsentDecision.Decline decline => new Dictionary<string, object?> { ["decision"] = decline.Spelling },
        _ => throw new ArgumentOutOfRangeException(nameof(decision)),
    };

    /// <summary>
    /// This is the inverse of ReadKind for the four defined kinds. An undefined enum value throws
    /// here, so it is never sent as a spelling.
    /// </summary>
    internal static string KindSpelling(AgentConnectionClientKind kind) => kind switch
    {
        AgentConnectionClientKind.Claude => "claude",
        AgentConnectionClientKind.ChatGpt => "chatgpt",
        AgentConnectionClientKind.Codex => "codex",
        AgentConnectionClientKind.Other => "other",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Reads a connection's kind by its spelling. Anything unfamiliar is <see cref="AgentConnectionClientKind.Other"/>.
    /// </summary>
    internal static AgentConnectionClientKind ReadKind(string? spelling) => spelling switch
    {
        "claude" => AgentConnectionClientKind.Claude,
        "chatgpt" => AgentConnectionClientKind.ChatGpt,
        "codex" => AgentConnectionClientKind.Codex,
        _ => AgentConnectionClientKind.Other,
    };

    /// <summary>
    /// A missing property, a JSON null or any non-string value reads as Other, so an odd
    /// client_kind never fails the row.
    /// </summary>
    private static AgentConnectionClientKind ReadKind(JsonElement? element)
    {
        var spelling = element is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
        return ReadKind(spelling);
    }

    /// <summary>
    /// An unrecognised status reads as Unknown instead of refusing the reply, so a status added on
    /// the server does not break the read.
    /// </summary>
    internal static AgentConsentStatus ReadConsentStatus(string? spelling) => spelling switch
    {
        "pending" => AgentConsentStatus.Pending,
        "approved" => AgentConsentStatus.Approved,
        "denied" => AgentConsentStatus.Denied,
        _ => AgentConsentStatus.Unknown,
    };

    /// <summary>
    /// This follows the same rule as ReadConsentStatus: unknown spellings become Unknown, not a
    /// refusal.
    /// </summary>
    internal static AgentConnectionStatus ReadStatus(string? spelling) => spelling switch
    {
        "connected" => AgentConnectionStatus.Connected,
        "awaiting_verification" => AgentConnectionStatus.AwaitingVerification,
        "reconnect_required" => AgentConnectionStatus.ReconnectRequired,
        "project_access_removed" => AgentConnectionStatus.ProjectAccessRemoved,
        "disconnected" => AgentConnectionStatus.Disconnected,
        _ => AgentConnectionStatus.Unknown,
    };

    /// <summary>
    /// A missing connections array fails as incomplete. An empty array gives an empty list, not a
    /// failure.
    /// </summary>
    internal static IReadOnlyList<AgentConnection> DecodeConnections(string payload)
    {
        return Decode<ConnectionsDto, IReadOnlyList<AgentConnection>>(
            payload,
            ConnectionsRead,
            dto => AllRows(dto.Connections));
    }

    /// <summary>
    /// Lifts every row or refuses the whole listing — a half list would read as some connections
    /// having quietly stopped existing, which is the one claim this list may not make.
    /// </summary>
    private static IReadOnlyList<AgentConnection>? AllRows(List<ConnectionDto>? rows)
    {
        // A missing array is treated like a bad row, and the caller gets the incomplete sentence.
        if (rows is null)
        {
            return null;
        }
        var lifted = new AgentConnection[rows.Count];
        for (var index = 0; index < rows.Count; index++)
        {
            // A JSON null entry and a row that fails its own checks are refused the same way.
            var row = rows[index]?.ToDomain();
            if (row is null)
            {
                return null;
            }
            lifted[index] = row;
        }
        // The array is wrapped read-only so callers cannot change the lifted rows through the
        // list.
        return Array.AsReadOnly(lifted);
    }

    internal static AgentConnectionSetup DecodeSetup(string payload)
        => Decode<SetupDto, AgentConnectionSetup>(payload, SetupRead, dto => dto.ToDomain());

    /// <summary>
    /// Both booleans must be present, and a missing one is not read as false.
    /// </summary>
    internal static AgentEnablement DecodeEnablement(string payload)
        => Decode<EnablementDto, AgentEnablement>(payload, EnablementRead, dto => dto is { Enabled: { } enabled, Eligible: { } eligible }
            ? Enablement(enabled, eligible, dto.Reason)
            : null);

    /// <summary>
    /// Only three shapes are accepted: on and not permitted with no reason, off and permitted with
    /// no reason, or off and not permitted. Any other shape gives null and the incomplete sentence.
    /// That covers both flags true, and a reason beside a pair where one flag is true.
    /// </summary>
    internal static AgentEnablement? Enablement(bool enabled, bool eligible, string? reason) => (enabled, eligible) switch
    {
        (true, false) when reason is null => AgentEnablement.Enabled.Instance,
        (false, true) when reason is null => AgentEnablement.Eligible.Instance,
        (false, false) => new AgentEnablement.Ineligible(reason!),
        _ => null,
    };

    /// <summary>
    /// A missing version fails as incomplete. The value is not compared with the
    /// EventContractVersion sent in the header, and 0 is accepted.
    /// </summary>
    internal static AgentEnablementResult DecodeEnablementResult(string payload)
        => Decode<EnablementResultDto, AgentEnablementResult>(payload, EnablementWrite, dto =>
            dto.EventContractVersion is { } version ? new AgentEnablementResult(version) : null);

    internal static AgentConsent DecodeConsent(string payload)
        => Decode<ConsentDto, AgentConsent>(payload, ConsentRead, dto => dto.ToDomain());

    /// <summary>
    /// Both the return address and a readable expiry are required. An expiry of
    /// DateTimeOffset.MinValue counts as unreadable.
    /// </summary>
    internal static AgentConsentCallback DecodeCallback(string payload)
        => Decode<CallbackDto, AgentConsentCallback>(payload, ConsentWrite, dto => dto is { RedirectTo: { } returnAddress, ExpiresAt: { } expires }
            && !Unreadable(expires)
                ? new AgentConsentCallback(returnAddress, expires)
                : null);

    /// <summary>
    /// Every refusal is one sentence built from the request's prefix, e.g. "Agent connections could
    /// not be fetched: the response was incomplete." Only JsonException is turned into a sentence,
    /// and other exceptions propagate unchanged.
    /// </summary>
    private static TDomain Decode<TDto, TDomain>(string payload, RequestSentences sentences, Func<TDto, TDomain?> lift) where TDto : class where TDomain : class
    {
        TDto? dto;
        try
        {
            dto = JsonSerializer.Deserialize<TDto>(payload, AuthJson.Options);
        }
        catch (JsonException error)
        {
            throw new SharedApiException(sentences.CouldNotFetchPrefix + error.Message);
        }
        // A payload of JSON null deserializes to null and is refused the same way as a lift that
        // returns null.
        return (dto is null ? null : lift(dto))
            ?? throw new SharedApiException(sentences.CouldNotFetchPrefix + "the response was incomplete.");
    }

    /// <summary>
    /// A null instant is not unreadable, since null never equals MinValue, so absent optional
    /// instants pass. Only the MinValue marker is refused.
    /// </summary>
    private static bool Unreadable(DateTimeOffset? value) => value == DateTimeOffset.MinValue;

    /// <summary>
    /// A missing list or any null element refuses the whole list. The result is a fresh array, so
    /// later changes to the DTO list do not reach the caller.
    /// </summary>
    private static IReadOnlyList<string>? NoNulls(List<string>? values)
    {
        return values is not null && values.TrueForAll(value => value is not null)
            ? Array.AsReadOnly(values.OfType<string>().ToArray())
            : null;
    }

    /// <summary>
    /// Any null value refuses the whole map. After that check the ?? string.Empty fallback is never
    /// taken.
    /// </summary>
    private static FrozenDictionary<string, string>? NoNullValues(Dictionary<string, string> map)
    {
        return map.Values.All(value => value is not null)
            ? map.ToFrozenDictionary(pair => pair.Key, pair => pair.Value ?? string.Empty)
            : null;
    }

    /// <summary>
    /// The read and the turn-on request share this path, so the GET and the POST always name the
    /// same resource.
    /// </summary>
    private static string EnablementPath(Guid workspaceId, Guid projectId) => "/api/v1/workspaces/" + workspaceId.ToString("D")
        + "/projects/" + projectId.ToString("D") + "/agent-enablement";

    /// <summary>
    /// DecideConsentAsync appends /decision to this path.
    /// </summary>
    private static string AuthorizationPath(Guid authorizationId) => "/api/v1/agent-connections/authorizations/" + authorizationId.ToString("D");

    private async Task<string> SendAsync(Uri baseUrl, string accessToken, HttpMethod method, string path, object? body, RequestSentences sentences, CancellationToken cancellationToken)
    {
        // Both checks run before any request is sent. An empty or whitespace-only token throws
        // ArgumentException.
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // Every request carries the event contract header and the MaxBodyBytes cap of 1048576
        // bytes, which is 1 MiB.
        return await CappedJsonRequest.SendAsync(_http, method, baseUrl, path, accessToken, body, MaxBodyBytes, sentences, cancellationToken, Headers).ConfigureAwait(false);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Built once and frozen. It holds one pair: EventContractHeader mapped to
    /// EventContractVersion.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Headers = new Dictionary<string, string>
    {
        { EventContractHeader, EventContractVersion },
    }.ToFrozenDictionary();

    /// <summary>
    /// The read sentences say "Try again" because repeating a read changes nothing. Each prefix
    /// ends with ": " so Decode can append the reason.
    /// </summary>
    private static readonly RequestSentences ConnectionsRead = new(
        timeout: "Agent connections timed out. Try again.",
        couldNotFetchPrefix: "Agent connections could not be fetched: ",
        subject: "agent connections",
        isMutation: false);

    private static readonly RequestSentences SetupRead = new(
        timeout: "The connection steps timed out. Try again.",
        couldNotFetchPrefix: "The connection steps could not be fetched: ",
        subject: "connection steps",
        isMutation: false);

    /// <summary>
    /// The mutation sentences never say "Try again" outright. A timeout or unreadable reply may
    /// follow a change that did happen, so the caller is told to check first.
    /// </summary>
    private static readonly RequestSentences Disconnect = new(
        timeout: "Disconnecting timed out. Refresh to check whether it went through.",
        couldNotFetchPrefix: "Disconnecting may not have gone through. Refresh to check: ",
        subject: "disconnect",
        isMutation: true);

    private static readonly RequestSentences EnablementRead = new(
        timeout: "Agent reporting status timed out. Try again.",
        couldNotFetchPrefix: "Agent reporting status could not be fetched: ",
        subject: "agent reporting",
        isMutation: false);

    private static readonly RequestSentences EnablementWrite = new(
        timeout: "Turning on agent reporting timed out. Check whether it is on before trying again.",
        couldNotFetchPrefix: "Agent reporting may already be on. Check before trying again: ",
        subject: "agent reporting",
        isMutation: true);

    private static readonly RequestSentences ConsentRead = new(
        timeout: "The connection request timed out. Try again.",
        couldNotFetchPrefix: "The connection request could not be loaded: ",
        subject: "connection request",
        isMutation: false);

    private static readonly RequestSentences ConsentWrite = new(
        timeout: "Your answer timed out. Check the request before answering again.",
        couldNotFetchPrefix: "Your answer may already have been sent. Check the request before answering again: ",
        subject: "connection answer",
        isMutation: true);
}
