using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.Auth;

namespace Welsabex.SharedApi;

public sealed partial class AgentConnectionsClient
{
    // The transport DTOs. They carry JSON shapes and owned strings and say nothing about settings.

    internal sealed record ConnectionsDto
    {
        /// <summary>
        /// A missing property leaves this null, and AllRows then refuses the whole listing.
        /// </summary>
        [JsonPropertyName("connections")]
        public List<ConnectionDto>? Connections { get; init; }
    }

    /// <summary>
    /// One row as the API sends it. Instants that fail to parse arrive as
    /// <see cref="DateTimeOffset.MinValue"/> through the account formats' own reader, so a row
    /// with an instant that cannot be read cannot be kept.
    /// </summary>
    internal sealed record ConnectionDto
    {
        [JsonPropertyName("connection_id")] public Guid? Id { get; init; }

        /// <summary>
        /// The wire spelling of the connection's client kind, kept as a raw element and read
        /// through <see cref="ReadKind(JsonElement?)"/>, so a kind this library has never heard of,
        /// or one that is not a string, still arrives as <see cref="AgentConnectionClientKind.Other"/>.
        /// </summary>
        [JsonPropertyName("client_kind")]
        public JsonElement? ClientKind { get; init; }

        [JsonPropertyName("label")] public string? Label { get; init; }
        [JsonPropertyName("agent")] public AgentDto? Agent { get; init; }
        [JsonPropertyName("workspace_id")] public Guid? WorkspaceId { get; init; }
        [JsonPropertyName("project_id")] public Guid? ProjectId { get; init; }
        [JsonPropertyName("project_name")] public string? ProjectName { get; init; }
        [JsonPropertyName("scopes")] public List<string>? Scopes { get; init; }
        [JsonPropertyName("status")] public string? Status { get; init; }
        [JsonPropertyName("created_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? CreatedAt { get; init; }
        [JsonPropertyName("verified_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? VerifiedAt { get; init; }
        [JsonPropertyName("last_used_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? LastUsedAt { get; init; }
        [JsonPropertyName("refresh_expires_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? RefreshExpiresAt { get; init; }
        [JsonPropertyName("revoked_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? RevokedAt { get; init; }
        [JsonPropertyName("revoked_reason")] public string? RevokedReason { get; init; }
        [JsonPropertyName("mcp_url")] public string? McpUrl { get; init; }

        internal AgentConnection? ToDomain()
        {
            // Required: the id, the label, both ids, the status, the creation instant and a scope
            // list without nulls. A missing scopes property reads as no scopes granted, but a null
            // entry refuses the row. Optional instants may be absent but never unreadable.
            if (Id is not { } id
                || Label is null
                || WorkspaceId is not { } workspaceId
                || ProjectId is not { } projectId
                || Status is not { } status
                || CreatedAt is not { } created
                || NoNulls(Scopes ?? []) is not { } grantedScopes
                || Unreadable(created)
                || Unreadable(VerifiedAt)
                || Unreadable(LastUsedAt)
                || Unreadable(RefreshExpiresAt)
                || Unreadable(RevokedAt))
            {
                return null;
            }

            // An absent agent is allowed. An agent object present without its id or label refuses
            // the whole row, while the provider stays optional.
            AgentConnectionAgent? agent = null;
            if (Agent is not null)
            {
                if (Agent is not { AgentId: { } agentId, Label: { } agentLabel })
                {
                    return null;
                }
                agent = new AgentConnectionAgent(agentId, agentLabel, Agent.Provider);
            }

            // Status must be present, but any spelling is kept, with an unknown one read as
            // Unknown. ProjectName and RevokedReason pass through as they arrive, null included.
            return new AgentConnection
            {
                Id = id,
                ClientKind = ReadKind(ClientKind),
                Label = Label,
                Agent = agent,
                WorkspaceId = workspaceId,
                ProjectId = projectId,
                ProjectName = ProjectName,
                Scopes = grantedScopes,
                Status = ReadStatus(status),
                CreatedAt = created,
                VerifiedAt = VerifiedAt,
                LastUsedAt = LastUsedAt,
                RefreshExpiresAt = RefreshExpiresAt,
                RevokedAt = RevokedAt,
                RevokedReason = RevokedReason,
                McpUrl = McpUrl ?? string.Empty,
            };
        }
    }

    /// <summary>
    /// When the agent object is present, only its id and label are required. Provider may be
    /// absent.
    /// </summary>
    internal sealed record AgentDto
    {
        [JsonPropertyName("agent_id")] public Guid? AgentId { get; init; }
        [JsonPropertyName("label")] public string? Label { get; init; }
        [JsonPropertyName("provider")] public string? Provider { get; init; }
    }

    /// <summary>
    /// The setup steps as the API sends them. A response with no URL, server name, project name
    /// or client list, or with a null step or a null install link, is unusable rather than a
    /// degraded account page; missing install links read as none.
    /// </summary>
    internal sealed record SetupDto
    {
        [JsonPropertyName("mcp_url")] public string? McpUrl { get; init; }
        [JsonPropertyName("server_name")] public string? ServerName { get; init; }
        [JsonPropertyName("project_name")] public string? ProjectName { get; init; }
        /// <summary>
        /// Each client name maps to its list of steps. A JSON null list or a null step refuses the
        /// whole setup.
        /// </summary>
        [JsonPropertyName("clients")] public Dictionary<string, List<string>>? Clients { get; init; }
        [JsonPropertyName("install_links")] public Dictionary<string, string>? InstallLinks { get; init; }

        internal AgentConnectionSetup? ToDomain()
        {
            // A missing install_links object reads as none. A present one with a null value
            // refuses the setup.
            if (McpUrl is not { } url
                || ServerName is not { } name
                || ProjectName is not { } project
                || Clients is not { } clients
                || NoNullValues(InstallLinks ?? new Dictionary<string, string>()) is not { } links)
            {
                return null;
            }
            // An empty clients object is accepted and yields an empty map.
            var options = new Dictionary<string, IReadOnlyList<string>>(clients.Count);
            foreach (var (setup, paths) in clients)
            {
                if (NoNulls(paths) is not { } steps)
                {
                    return null;
                }
                options[setup] = steps;
            }
            return new AgentConnectionSetup { McpUrl = url, ServerName = name, ProjectName = project, Clients = options.ToFrozenDictionary(), InstallLinks = links };
        }
    }

    internal sealed record EnablementDto
    {
        /// <summary>
        /// These flags are nullable so that a missing flag can be told apart from false.
        /// </summary>
        [JsonPropertyName("enabled")] public bool? Enabled { get; init; }

        /// <summary>
        /// Whether turning agent reporting on is permitted. A reason is accepted only beside a
        /// member that is off and not permitted.
        /// </summary>
        [JsonPropertyName("eligible")] public bool? Eligible { get; init; }
        [JsonPropertyName("reason")] public string? Reason { get; init; }
    }

    /// <summary>
    /// The version is int? so a missing value is refused rather than read as 0. A non-integer value
    /// fails deserialization with a JsonException.
    /// </summary>
    internal sealed record EnablementResultDto
    {
        /// <summary>
        /// The event contract version the edition reports for the change.
        /// </summary>
        [JsonPropertyName("event_contract_version")] public int? EventContractVersion { get; init; }
    }

    /// <summary>
    /// An agent's access request as the API sends it. A request without its id, status, a
    /// readable expiry, the client's name and redirect host, the project, the requested scopes
    /// or the inactivity days is unusable.
    /// </summary>
    internal sealed record ConsentDto
    {
        [JsonPropertyName("authorization_id")] public Guid? AuthorizationId { get; init; }
        [JsonPropertyName("status")] public string? Status { get; init; }
        [JsonPropertyName("expires_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? ExpiresAt { get; init; }
        [JsonPropertyName("client")] public ConsentClientDto? Client { get; init; }
        [JsonPropertyName("project")] public ConsentProjectDto? Project { get; init; }
        /// <summary>
        /// Unlike a connection's scopes, a missing list here refuses the request rather than
        /// reading as none.
        /// </summary>
        [JsonPropertyName("requested_scopes")] public List<string>? RequestedScopes { get; init; }
        [JsonPropertyName("persistence")] public ConsentPersistenceDto? Persistence { get; init; }

        /// <summary>
        /// The caller's connections the request would reconnect. Anything that is not an array
        /// reads as none, and an entry that cannot be read is skipped.
        /// </summary>
        [JsonPropertyName("reconnects")] public JsonElement? Reconnects { get; init; }

        internal AgentConsent? ToDomain()
        {
            // The client's kind hint is optional. It reads as Other when it is absent or not a
            // string.
            if (AuthorizationId is not { } authorizationId
                || Status is not { } status
                || ExpiresAt is not { } expires
                || Unreadable(expires)
                || Client is not { Name: { } clientName, RedirectHost: { } redirectHost }
                || Project is not { WorkspaceId: { } workspaceId, ProjectId: { } projectId, Name: { } projectName }
                || NoNulls(RequestedScopes) is not { } requestedScopes
                || Persistence is not { InactivityDays: { } inactivity })
            {
                return null;
            }
            return new AgentConsent
            {
                AuthorizationId = authorizationId,
                Status = ReadConsentStatus(status),
                ExpiresAt = expires,
                ClientName = clientName,
                ClientKindHint = ReadKind(Client.KindHint),
                RedirectHost = redirectHost,
                WorkspaceId = workspaceId,
                ProjectId = projectId,
                ProjectName = projectName,
                RequestedScopes = requestedScopes,
                InactivityDays = inactivity,
                Reconnects = ReadReconnects(Reconnects),
            };
        }

        /// <summary>
        /// This reader is lenient: a bad entry is dropped and the request still loads. Unlike
        /// ReadKind, an unknown client_kind skips the entry instead of reading as Other.
        /// </summary>
        internal static IReadOnlyList<AgentConsentReconnect> ReadReconnects(JsonElement? reconnects)
        {
            if (reconnects is not { ValueKind: JsonValueKind.Array } entries)
            {
                return Array.Empty<AgentConsentReconnect>();
            }
            var read = new List<AgentConsentReconnect>();
            foreach (var entry in entries.EnumerateArray())
            {
                // The object check comes first because TryGetProperty throws
                // InvalidOperationException on a non-object element. Both ids must be in the
                // hyphenated "D" form, and a missing or non-string id makes TryParseExact return
                // false. signs_out must be a JSON boolean, so a string "true" skips the entry.
                if (entry.ValueKind == JsonValueKind.Object
                    && StringProperty(entry, "client_kind") is { } spelling
                    && KnownKind(spelling) is { } kind
                    && Guid.TryParseExact(StringProperty(entry, "connection_id"), "D", out var connectionId)
                    && Guid.TryParseExact(StringProperty(entry, "agent_id"), "D", out var agentId)
                    && StringProperty(entry, "agent_label") is { } agentLabel
                    && entry.TryGetProperty("signs_out", out var signsOut)
                    && signsOut.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    read.Add(new AgentConsentReconnect(kind, connectionId, agentId, agentLabel, signsOut.GetBoolean()));
                }
            }
            return read;
        }

        /// <summary>
        /// This returns null for a missing property and for any non-string value, including a JSON
        /// null.
        /// </summary>
        internal static string? StringProperty(JsonElement entry, string name)
        {
            return entry.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Reads a client kind by its spelling, and only the spellings this library knows.
        /// </summary>
        internal static AgentConnectionClientKind? KnownKind(string spelling) => spelling switch
        {
            "claude" => AgentConnectionClientKind.Claude,
            "chatgpt" => AgentConnectionClientKind.ChatGpt,
            "codex" => AgentConnectionClientKind.Codex,
            "other" => AgentConnectionClientKind.Other,
            _ => null,
        };
    }

    internal sealed record ConsentClientDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        /// <summary>
        /// The hint is kept as a raw element so a non-string hint does not fail deserialization of
        /// the whole request.
        /// </summary>
        [JsonPropertyName("kind_hint")] public JsonElement? KindHint { get; init; }
        [JsonPropertyName("redirect_host")] public string? RedirectHost { get; init; }
    }

    internal sealed record ConsentProjectDto
    {
        [JsonPropertyName("workspace_id")] public Guid? WorkspaceId { get; init; }
        [JsonPropertyName("project_id")] public Guid? ProjectId { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
    }

    internal sealed record ConsentPersistenceDto
    {
        /// <summary>
        /// Any integer is accepted here, including 0. A missing value refuses the request, and a
        /// non-integer value fails deserialization.
        /// </summary>
        [JsonPropertyName("inactivity_days")] public int? InactivityDays { get; init; }
    }

    /// <summary>
    /// Where the agent takes the caller back after an answer, and until when that address holds.
    /// </summary>
    internal sealed record CallbackDto
    {
        /// <summary>
        /// DecodeCallback requires both fields. This record only carries them.
        /// </summary>
        [JsonPropertyName("redirect_to")] public string? RedirectTo { get; init; }
        [JsonPropertyName("expires_at")] [JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? ExpiresAt { get; init; }
    }
}
