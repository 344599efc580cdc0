using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.Auth;

namespace Welsabex.SharedApi;

/// <summary>
/// HTTP client for the shared-workspace endpoints and the invitation inbox.
/// </summary>
public sealed partial class WorkspacesClient : IWorkspacesClient, IWorkspaceWritesClient, IWorkspaceCreateClient, IInboundInvitationsClient, IDisposable
{
    // A workspace change is a bounded JSON object plus, for a create, the pulled
    // opening snapshot the server returns with it.
    public const long MaxBodyBytes = 1024 * 1024; // 1 MiB cap.

    public const int MaxNameRunes = 255;

    /// <summary>
    /// The wording stays hedged because the server has already answered by the time its body is
    /// read, so the change may have been applied even though the reply cannot be decoded.
    /// </summary>
    private const string UnreadableReply = "the server's reply could not be read, though the change may have been saved.";

    private static readonly RequestSentences Sentences = new(
        timeout: "Project members timed out. They will retry next time.",
        couldNotFetchPrefix: "Project members could not be fetched: ",
        subject: "workspaces",
        isMutation: false);

    // A workspace change carries no list on its reply (the server answers with
    // the updated workspace), so its sentences name the change rather than a
    // fetch.
    private static readonly RequestSentences WriteSentences = new(
        timeout: "The project change timed out. Refresh to check whether it was saved.",
        couldNotFetchPrefix: "The project change could not be completed: ",
        subject: "project change",
        isMutation: true);

    // `POST /api/v1/workspaces` answers with the new workspace AND its
    // projects as one unit -- the seed of the caller's first snapshot.
    private static readonly RequestSentences CreateSentences = new(
        timeout: "Creating the shared project timed out. It may have been created; try again to finish.",
        couldNotFetchPrefix: "Creating the shared project did not finish: ",
        subject: "new project",
        isMutation: true);

    // The invitation-inbox sentences. The pending list and an accept answer are
    // distinct operations on the same client, so each has its own wording -- a
    // failed fetch must not read as a failed accept.
    private static readonly RequestSentences InvitationSentences = new(
        timeout: "Invitations timed out. They will retry next time.",
        couldNotFetchPrefix: "Invitations could not be fetched: ",
        subject: "invitations",
        isMutation: false);

    /// <summary>
    /// Both accept operations use this, the project invite and the company invitation alike.
    /// </summary>
    private static readonly RequestSentences AcceptSentences = new(
        timeout: "Accepting the invitation timed out. Refresh to check whether it went through.",
        couldNotFetchPrefix: "Accepting the invitation did not finish: ",
        subject: "invitation",
        isMutation: true);

    /// <summary>
    /// This client owns the HttpClient, and Dispose disposes it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>
    /// Builds a client over a non-redirecting handler: a redirect would re-send
    /// the bearer token to wherever it pointed.
    /// </summary>
    public WorkspacesClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler())) { }

    /// <summary>
    /// Only the public constructor sets up the non-redirecting handler. A client passed in here
    /// keeps whatever redirect behaviour it has, and this instance takes ownership of it.
    /// </summary>
    internal WorkspacesClient(HttpClient http) => _http = http;

    /// <summary>
    /// Returns every workspace the token's owner belongs to, in the server's
    /// order. Unexpected statuses and transport failures throw
    /// <see cref="SharedApiException"/> rather than returning an empty list, so
    /// a caller never deletes local copies because the answer was wrong.
    /// </summary>
    public async Task<IReadOnlyList<SharedWorkspaceSummary>> ListWorkspacesAsync(
        Uri baseUrl,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // The arguments are checked before anything is sent, so a missing URL or a blank token
        // never reaches the network.
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Get,
            baseUrl,
            "/api/v1/workspaces",
            accessToken,
            body: null,
            MaxBodyBytes,
            Sentences,
            cancellationToken).ConfigureAwait(false);

        return Decode(payload);
    }

    // -- workspace actions ----------------------------------------------------
    //
    // Only the status of these replies is checked here.

    /// <summary>
    /// Deletes a workspace.
    /// </summary>
    public Task DeleteAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
        => WriteAsync(baseUrl, accessToken, HttpMethod.Delete, Path(workspaceId), body: null, cancellationToken);

    /// <summary>
    /// Restores an archived workspace.
    /// </summary>
    public Task RestoreAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
        => WriteAsync(baseUrl, accessToken, HttpMethod.Post, Path(workspaceId, "/restore"), body: null, cancellationToken);

    /// <summary>
    /// The caller leaves a workspace.
    /// </summary>
    public Task LeaveAsync(Uri baseUrl, string accessToken, Guid workspaceId, CancellationToken cancellationToken = default)
        => WriteAsync(baseUrl, accessToken, HttpMethod.Delete, Path(workspaceId, "/members/me"), body: null, cancellationToken);

    /// <summary>
    /// Moves ownership to another member; <paramref name="leave"/> additionally
    /// makes the caller leave in the same breath.
    /// </summary>
    public Task TransferOwnershipAsync(Uri baseUrl, string accessToken, Guid workspaceId, Guid newOwnerUserId, bool leave, CancellationToken cancellationToken = default)
        => WriteAsync(
            baseUrl, accessToken, HttpMethod.Post, Path(workspaceId, "/transfer-ownership"),
            new Dictionary<string, object> { ["new_owner_user_id"] = newOwnerUserId.ToString("D"), ["leave"] = leave },
            cancellationToken);

    /// <summary>
    /// Invites an email address to join the workspace.
    /// </summary>
    public Task InviteAsync(Uri baseUrl, string accessToken, Guid workspaceId, string email, CancellationToken cancellationToken = default)
        => WriteAsync(
            baseUrl, accessToken, HttpMethod.Post, Path(workspaceId, "/invites"),
            new Dictionary<string, object> { ["email"] = email },
            cancellationToken);

    // -- creation and invitations ---------------------------------------------

    /// <summary>
    /// Creates a shared project and returns it WITH its projects as one
    /// unit -- the server's create reply is exactly that pair, and the caller's
    /// first snapshot is seeded from it.
    /// </summary>
    /// <remarks>
    /// The request is stamped with the caller's client creation id, so a reply
    /// that never arrived becomes a retry the server can recognise as the same
    /// create.
    /// </remarks>
    /// <exception cref="ArgumentException">The request carries no client creation
    /// id, no name, a name longer than <see cref="MaxNameRunes"/> or an empty owner
    /// team id.</exception>
    public async Task<SharedWorkspaceWithProjects> CreateAsync(
        Uri baseUrl,
        string accessToken,
        WorkspaceCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        ArgumentNullException.ThrowIfNull(request);

        // The creation id is checked first because it is what makes a retried create recognisable.
        // An empty one would make every retry look like a new create.
        if (request.ClientCreationId == Guid.Empty)
        {
            throw new ArgumentException("A create needs its client creation id.", nameof(request));
        }

        ArgumentException.ThrowIfNullOrWhiteSpace(request.Name, nameof(request));

        // The limit counts runes after trimming. An emoji counts as one even though it takes two
        // UTF-16 chars. A 255-rune name with leading spaces passes, because only the trimmed
        // length is limited.
        if (request.Name.Trim().EnumerateRunes().Count() > MaxNameRunes)
        {
            throw new ArgumentException($"A project name is at most {MaxNameRunes} characters.", nameof(request));
        }

        // A null owner team means no team. Only a team id that is present but empty is rejected.
        if (request.OwnerTeamId is { } ownerTeamId)
        {
            RequireId(ownerTeamId, nameof(request));
        }

        var body = new Dictionary<string, object>
        {
            ["name"] = request.Name,
            ["board_mode"] = BoardModeLiteral(request.BoardMode),
            ["client_creation_id"] = request.ClientCreationId.ToString("D"),
        };

        // With no team, owner_team_id is left out of the body altogether rather than sent as null.
        if (request.OwnerTeamId is { } teamId)
        {
            body["owner_team_id"] = teamId.ToString("D");
        }

        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Post,
            baseUrl,
            "/api/v1/workspaces",
            accessToken,
            body,
            MaxBodyBytes,
            CreateSentences,
            cancellationToken).ConfigureAwait(false);

        // This throws SharedApiException with the create wording if either the workspace or its
        // projects list cannot be read.
        return DecodeWorkspace(payload, CreateSentences);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PendingProjectInvite>> ListPendingProjectInvitesAsync(
        Uri baseUrl,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Get,
            baseUrl,
            "/api/v1/workspaces/invites/pending",
            accessToken,
            body: null,
            MaxBodyBytes,
            InvitationSentences,
            cancellationToken).ConfigureAwait(false);

        // The rows are decoded directly from the payload. No "invitations" wrapper is unwrapped
        // here, unlike the company list.
        return DecodePendingProjectInvites(payload);
    }

    /// <summary>
    /// Accepts a pending project invitation and returns the joined workspace with
    /// its projects as one unit.
    /// </summary>
    /// <remarks>
    /// Naming the invite is the whole reason for this operation: accepting by the
    /// joined workspace alone would pick whichever invitation the server found
    /// first.
    /// </remarks>
    public async Task<SharedWorkspaceWithProjects> AcceptProjectInviteAsync(
        Uri baseUrl,
        string accessToken,
        Guid inviteId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // The empty id is rejected before the id is put into the request path.
        RequireId(inviteId, nameof(inviteId));

        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Post,
            baseUrl,
            "/api/v1/workspaces/invites/" + inviteId.ToString("D") + "/accept",
            accessToken,
            body: null,
            MaxBodyBytes,
            AcceptSentences,
            cancellationToken).ConfigureAwait(false);

        // The reply must carry both the workspace and a projects array, or this throws.
        return DecodeWorkspace(payload, AcceptSentences);
    }

    /// <summary>
    /// Lists the company invitations the token's account can see. Empty means none
    /// are pending.
    /// </summary>
    public async Task<IReadOnlyList<PendingCompanyInvitation>> ListPendingCompanyInvitationsAsync(
        Uri baseUrl,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        // This shares the invitation wording with the project-invite list, so either failure reads
        // the same.
        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Get,
            baseUrl,
            "/api/v1/collie/invitations/pending",
            accessToken,
            body: null,
            MaxBodyBytes,
            InvitationSentences,
            cancellationToken).ConfigureAwait(false);

        return DecodePendingCompanyInvitations(payload);
    }

    /// <summary>
    /// Accepts a pending company invitation. Only the status of the reply is
    /// checked; the workspace the caller joins is pulled separately.
    /// </summary>
    public async Task AcceptCompanyInvitationAsync(
        Uri baseUrl,
        string accessToken,
        Guid companyId,
        Guid invitationId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        RequireId(companyId, nameof(companyId));
        RequireId(invitationId, nameof(invitationId));

        // The invitation id is sent twice: in the path and as request_id in the body.
        var body = new Dictionary<string, object> { ["request_id"] = invitationId.ToString("D") };

        // The reply body is discarded; only the status handling inside SendAsync applies.
        await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Post,
            baseUrl,
            "/api/v1/collie/invitations/" + companyId.ToString("D") + "/" + invitationId.ToString("D") + "/accept",
            accessToken,
            body,
            MaxBodyBytes,
            AcceptSentences,
            cancellationToken).ConfigureAwait(false);
    }

    private static void RequireId(Guid id, string name)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("An empty id names nothing on the server.", name);
        }
    }

    /// <summary>
    /// An undefined enum value, such as a cast integer, throws here instead of being sent.
    /// </summary>
    internal static string BoardModeLiteral(SharedBoardMode mode) => mode switch
    {
        SharedBoardMode.Personal => "personal",
        SharedBoardMode.Collective => "collective",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Not a board mode the server knows."),
    };

    /// <summary>
    /// The match is exact and case-sensitive, so "Personal" yields null. An unrecognised mode reads
    /// as unknown instead of failing the whole reply.
    /// </summary>
    internal static SharedBoardMode? ParseBoardMode(string? literal) => literal switch
    {
        "personal" => SharedBoardMode.Personal,
        "collective" => SharedBoardMode.Collective,
        _ => null,
    };

    // The create and accept replies are a full workspace envelope that ALSO
    // carries its `projects` list. `projects` must be present and an array.
    internal static SharedWorkspaceWithProjects DecodeWorkspace(string payload, RequestSentences sentences)
    {
        // Only JsonException is converted here. A SharedApiException thrown inside passes through
        // unchanged.
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // A root that is not an object yields no workspace, and that ends in the same
            // unreadable-reply error.
            var workspace = root.ValueKind is JsonValueKind.Object
                ? root.Deserialize<WorkspaceDto>(Auth.AuthJson.Options)?.ToDomain()
                : null;

            // Projects are read only once the workspace parsed. A missing or non-array projects
            // value is an error here, whereas a listed workspace treats it as empty.
            var projects = workspace is not null
                && root.TryGetProperty("projects", out var list)
                && list.ValueKind is JsonValueKind.Array
                ? ReadProjectsInPlace(list)
                : null;

            if (workspace is null || projects is null)
            {
                throw new SharedApiException(sentences.CouldNotFetchPrefix + UnreadableReply);
            }

            return new SharedWorkspaceWithProjects(workspace, projects);
        }
        catch (JsonException ex)
        {
            throw new SharedApiException(
                sentences.CouldNotFetchPrefix + "the server's reply could not be read, though the change may have been saved. " + ex.Message);
        }
    }

    // Reads entries up to the first one that cannot be read; a non-empty list
    // none of whose entries can be read is no list at all.
    private static IReadOnlyList<SharedWorkspaceProjectSummary>? ReadProjectsInPlace(JsonElement list)
    {
        // Reading stops at the first entry that cannot be read. For [good, bad, good], only the
        // first entry is kept.
        var entries = list.EnumerateArray()
            .Select(ReadProject)
            .TakeWhile(project => project is not null)
            .OfType<SharedWorkspaceProjectSummary>()
            .ToArray();

        // An empty array gives an empty list. [good, bad] gives one entry. [bad, good] gives null,
        // which the caller turns into an error.
        return entries.Length > 0 || list.GetArrayLength() <= 0 ? entries : null;
    }

    // A project entry with no usable id or binding key could not be bound to
    // anything local, so it reads as absent.
    private static SharedWorkspaceProjectSummary? ReadProject(JsonElement element)
    {
        if (element.ValueKind is not JsonValueKind.Object)
        {
            return null;
        }

        // The id must be a JSON string holding a GUID that is not Guid.Empty.
        if (!element.TryGetProperty("id", out var idValue)
            || idValue.ValueKind is not JsonValueKind.String
            || !Guid.TryParse(idValue.GetString(), out var projectId)
            || projectId == Guid.Empty)
        {
            return null;
        }

        // The binding key must be a non-blank string. It is returned as sent, untrimmed.
        if (!element.TryGetProperty("client_project_id", out var bindingValue)
            || bindingValue.ValueKind is not JsonValueKind.String
            || string.IsNullOrWhiteSpace(bindingValue.GetString()))
        {
            return null;
        }

        // A missing or unknown board mode is left null, and the entry is still kept.
        var boardMode = element.TryGetProperty("board_mode", out var boardValue) && boardValue.ValueKind is JsonValueKind.String
            ? ParseBoardMode(boardValue.GetString())
            : null;

        // The value must be a JSON number that fits in an int. 1.5 or 3000000000 read as null.
        int? contractVersion = element.TryGetProperty("event_contract_version", out var versionValue)
            && versionValue.ValueKind is JsonValueKind.Number
            && versionValue.TryGetInt32(out var version)
            ? version
            : null;

        // GetString cannot return null here because the kind was checked to be String above.
        return new SharedWorkspaceProjectSummary(projectId, bindingValue.GetString()!, boardMode, contractVersion);
    }

    // -- invitations ----------------------------------------------------------

    // A pending project invite, as GET /api/v1/workspaces/invites/pending lists
    // it. A row missing a usable id, workspace id, an email, or an expiry is
    // dropped rather than guessed at.
    internal sealed record PendingInviteDto
    {
        /// <summary>
        /// The ids are kept as strings so that a malformed value drops only this row through
        /// UsableId instead of failing deserialization of the whole list.
        /// </summary>
        [JsonPropertyName("id")] public string? Id { get; init; }
        [JsonPropertyName("workspace_id")] public string? WorkspaceId { get; init; }
        [JsonPropertyName("invited_email")] public string? InvitedEmail { get; init; }
        [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? ExpiresAt { get; init; }

        internal PendingProjectInvite? ToDomain()
        {
            // Every field is required. Any one missing or unusable makes the row null.
            if (UsableId(Id) is not { } id || UsableId(WorkspaceId) is not { } workspaceId
                || string.IsNullOrWhiteSpace(InvitedEmail)
                || Usable(ExpiresAt) is not { } expiresAt)
            {
                return null;
            }

            return new PendingProjectInvite(id, workspaceId, InvitedEmail, expiresAt);
        }
    }

    internal sealed record CompanyInvitationDto
    {
        [JsonPropertyName("id")] public string? Id { get; init; }
        [JsonPropertyName("company_id")] public string? CompanyId { get; init; }
        [JsonPropertyName("company_name")] public string? CompanyName { get; init; }
        [JsonPropertyName("invited_email")] public string? InvitedEmail { get; init; }
        [JsonPropertyName("expires_at"), JsonConverter(typeof(FlexibleInstantConverter))] public DateTimeOffset? ExpiresAt { get; init; }

        internal PendingCompanyInvitation? ToDomain()
        {
            // A company invitation also needs a non-blank company name.
            if (UsableId(Id) is not { } id || UsableId(CompanyId) is not { } companyId
                || string.IsNullOrWhiteSpace(CompanyName)
                || string.IsNullOrWhiteSpace(InvitedEmail)
                || Usable(ExpiresAt) is not { } expiresAt)
            {
                return null;
            }

            return new PendingCompanyInvitation(id, companyId, CompanyName, InvitedEmail, expiresAt);
        }
    }

    internal static IReadOnlyList<PendingProjectInvite> DecodePendingProjectInvites(string payload)
    {
        return CappedJsonRequest.DecodeRows<PendingInviteDto, PendingProjectInvite>(
            payload,
            InvitationSentences,
            row => row.ToDomain());
    }

    internal static IReadOnlyList<PendingCompanyInvitation> DecodePendingCompanyInvitations(string payload)
    {
        try
        {
            // The company list arrives wrapped in an object under "invitations". Any other shape
            // is an error, never an empty list.
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement is not { ValueKind: JsonValueKind.Object } root
                || !root.TryGetProperty("invitations", out var invitations)
                || invitations.ValueKind is not JsonValueKind.Array)
            {
                throw new SharedApiException(InvitationSentences.CouldNotFetchPrefix + "the response had no invitations list.");
            }

            // The array is turned back into raw text because DecodeRows parses a payload string of
            // its own.
            return CappedJsonRequest.DecodeRows<CompanyInvitationDto, PendingCompanyInvitation>(
                invitations.GetRawText(),
                InvitationSentences,
                row => row.ToDomain());
        }
        catch (JsonException ex)
        {
            // Malformed JSON becomes a SharedApiException carrying the fetch wording.
            throw new SharedApiException(InvitationSentences.CouldNotFetchPrefix + ex.Message);
        }
    }

    /// <summary>
    /// DateTimeOffset.MinValue counts as absent, the same as null.
    /// </summary>
    private static DateTimeOffset? Usable(DateTimeOffset? instant) =>
        instant is { } value && value != DateTimeOffset.MinValue ? value : null;

    /// <summary>
    /// A null, unparseable or Guid.Empty value all give null.
    /// </summary>
    private static Guid? UsableId(string? raw) =>
        Guid.TryParse(raw, out var parsed) && parsed != Guid.Empty ? parsed : null;

    // -- attachment loss ------------------------------------------------------
    //
    // The wire key of a move that would delete attachments.
    public const string DowngradeDeletesAttachmentsCode = "DOWNGRADE_DELETES_ATTACHMENTS";

    /// <summary>
    /// Moves the workspace to another owner team, or to none, optionally
    /// confirming that the move deletes attachments. Returns how many
    /// attachments the server reports deleted, zero when it reports none.
    /// </summary>
    public async Task<int> MoveOwnerAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid? ownerTeamId,
        bool confirmAttachmentDeletion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // A null ownerTeamId is sent as an explicit null owner_team_id, which moves the workspace
        // to no team. A create omits the key instead.
        var payload = await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Post,
            baseUrl,
            Path(workspaceId, "/owner"),
            accessToken,
            new Dictionary<string, object>
            {
                ["owner_team_id"] = ownerTeamId?.ToString("D"),
                ["confirm_attachment_deletion"] = confirmAttachmentDeletion,
            },
            MaxBodyBytes,
            WriteSentences,
            cancellationToken).ConfigureAwait(false);
        // The reply is read leniently: an unreadable count gives 0 rather than an exception, since
        // the move has already gone through.
        return ReadAttachmentsDeleted(payload);
    }

    // The move reply's count of deleted attachments -- zero when it is absent,
    // unreadable or not positive.
    internal static int ReadAttachmentsDeleted(string reply)
    {
        try
        {
            using var document = JsonDocument.Parse(reply);
            // {"attachments_deleted": 3} gives 3. -2, "3" or 2.5 all give 0.
            return document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("attachments_deleted", out var value)
                && value.ValueKind is JsonValueKind.Number
                && value.TryGetInt32(out var count)
                && count > 0
                ? count
                : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// The reply body is discarded; only the status handling inside SendAsync applies.
    /// </summary>
    private async Task WriteAsync(
        Uri baseUrl,
        string accessToken,
        HttpMethod method,
        string path,
        Dictionary<string, object>? body,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);

        await CappedJsonRequest.SendAsync(
            _http,
            method,
            baseUrl,
            path,
            accessToken,
            body,
            MaxBodyBytes,
            WriteSentences,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The suffix must begin with "/", or be empty to name the workspace itself. Path(id,
    /// "/restore") gives "/api/v1/workspaces/{id}/restore".
    /// </summary>
    private static string Path(Guid workspaceId, string suffix = "") =>
        "/api/v1/workspaces/" + workspaceId.ToString("D") + suffix;

    internal static IReadOnlyList<SharedWorkspaceSummary> Decode(string payload)
    {
        return CappedJsonRequest.DecodeRows<WorkspaceDto, SharedWorkspaceSummary>(
            payload,
            Sentences,
            dto => dto.ToDomain());
    }

    /// <summary>
    /// The comparison ignores case, so "OWNER" counts. A null role never does.
    /// </summary>
    private static bool IsOwnerWord(string? role) =>
        string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase);

    // Reads the optional `team` object; without a usable one, the mapping falls
    // back to the raw `owner_team_id`.
    private static WorkspaceOwnerTeam? ReadOwnerTeam(JsonElement? element)
    {
        // A team counts only with a string id parsing to a GUID that is not Guid.Empty. Anything
        // else falls back to owner_team_id.
        if (element is not { ValueKind: JsonValueKind.Object } value
            || !value.TryGetProperty("id", out var idElement)
            || idElement.ValueKind is not JsonValueKind.String
            || !Guid.TryParse(idElement.GetString(), out var id)
            || id == Guid.Empty)
        {
            return null;
        }

        // A missing or non-string name becomes an empty string, and the team is still kept.
        var name = value.TryGetProperty("name", out var nameElement) && nameElement.ValueKind is JsonValueKind.String
            ? nameElement.GetString() ?? string.Empty
            : string.Empty;

        var role = value.TryGetProperty("role", out var roleElement) && roleElement.ValueKind is JsonValueKind.String
            ? roleElement.GetString()
            : null;

        // Any role other than the owner word, including a missing one, reads as not owner.
        return new WorkspaceOwnerTeam(id, name, IsOwnerWord(role));
    }

    // `status` on a workspace's nested invites carries the PENDING word.
    internal const string PendingStatus = "pending";

    public void Dispose() => _http.Dispose();

}
