using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.SharedApi;

/// <summary>
/// HTTP client for the account-level Teams: the list and the team writes.
/// </summary>
/// <remarks>
/// <c>GET /api/v1/teams</c> answers an array of teams; the writes live under
/// <c>/api/v1/teams/{team}</c> and only their status is read.
/// </remarks>
public sealed class TeamsClient : ITeamsClient, ITeamWritesClient, IDisposable
{
    /// <summary>
    /// The list and every write go through SendAsync, so this one cap of 1,048,576 bytes covers all
    /// of them.
    /// </summary>
    public const long MaxBodyBytes = 1024 * 1024; // 1 MiB cap.

    /// <summary>
    /// Only ListTeamsAsync uses these; isMutation is false because listing changes nothing.
    /// </summary>
    private static readonly RequestSentences ReadSentences = new(
        timeout: "Teams timed out. They will retry next time.",
        couldNotFetchPrefix: "Teams could not be fetched: ",
        subject: "teams",
        isMutation: false);

    /// <summary>
    /// All seven writes share these. The timeout sentence asks the user to refresh because a write
    /// that timed out may still have been saved.
    /// </summary>
    private static readonly RequestSentences WriteSentences = new(
        timeout: "The team change timed out. Refresh to check whether it was saved.",
        couldNotFetchPrefix: "The team change could not be completed: ",
        subject: "team change",
        isMutation: true);

    private readonly HttpClient _http;

    /// <summary>
    /// The instance then owns this HttpClient, and Dispose releases it together with its handler.
    /// </summary>
    public TeamsClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler())) { }

    /// <summary>This client takes ownership of <paramref name="http"/>.</summary>
    internal TeamsClient(HttpClient http) => _http = http;

    public async Task<IReadOnlyList<BillingTeam>> ListTeamsAsync(Uri baseUrl, string accessToken, CancellationToken cancellationToken = default)
    {
        var payload = await SendAsync(baseUrl, accessToken, HttpMethod.Get, "/api/v1/teams", null, ReadSentences, cancellationToken).ConfigureAwait(false);
        return CappedJsonRequest.DecodeRows<TeamDto, BillingTeam>(payload, ReadSentences, dto => dto.ToDomain());
    }

    /// <summary>
    /// Whitespace is trimmed before sending, so "  Ops " goes out as "Ops". A blank name throws
    /// before any request is made.
    /// </summary>
    public Task CreateTeamAsync(Uri baseUrl, string accessToken, string name, Guid clientCreationId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // The creation id goes out in "D" form (hyphenated, no braces), and an empty Guid is
        // refused here.
        if (clientCreationId == Guid.Empty)
            throw new ArgumentException("A create needs its client creation id.", nameof(clientCreationId));
        return SendAsync(baseUrl, accessToken, HttpMethod.Post, "/api/v1/teams",
            new Dictionary<string, object?> { ["name"] = name.Trim(), ["client_creation_id"] = clientCreationId.ToString("D") },
            WriteSentences, cancellationToken);
    }

    /// <summary>
    /// Only a null or blank email is refused. The trimmed text is sent without further checks.
    /// </summary>
    public Task InviteAsync(Uri baseUrl, string accessToken, Guid teamId, string email, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(email);
        return SendAsync(baseUrl, accessToken, HttpMethod.Post, Path(teamId, "/invites"),
            new Dictionary<string, object?> { ["email"] = email.Trim() }, WriteSentences, cancellationToken);
    }

    /// <summary>
    /// Arguments are evaluated before SendAsync runs. An empty teamId (via Path) or an undefined
    /// role (via RoleWord) therefore throws before the baseUrl and token checks.
    /// </summary>
    public Task SetMemberRoleAsync(Uri baseUrl, string accessToken, Guid teamId, Guid memberUserId, TeamRole role, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, HttpMethod.Post, Path(teamId, "/members/" + memberUserId.ToString("D") + "/role"),
            new Dictionary<string, object?> { ["role"] = RoleWord(role) }, WriteSentences, cancellationToken);

    /// <summary>
    /// This follows the same order as SetMemberRoleAsync: Path, then PolicyWord, then the checks
    /// inside SendAsync.
    /// </summary>
    public Task SetCreationPolicyAsync(Uri baseUrl, string accessToken, Guid teamId, TeamCreationPolicy policy, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, HttpMethod.Post, Path(teamId, "/creation-policy"),
            new Dictionary<string, object?> { ["creation_policy"] = PolicyWord(policy) }, WriteSentences, cancellationToken);

    /// <summary>
    /// The literal "me" segment names the caller, so no user id is passed. It is a DELETE with no
    /// body.
    /// </summary>
    public Task LeaveAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, HttpMethod.Delete, Path(teamId, "/members/me"), null, WriteSentences, cancellationToken);

    /// <summary>
    /// A POST with no body. UnlinkCompanyAsync uses the same path with DELETE.
    /// </summary>
    public Task LinkCompanyAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, HttpMethod.Post, Path(teamId, "/company-link"), null, WriteSentences, cancellationToken);

    public Task UnlinkCompanyAsync(Uri baseUrl, string accessToken, Guid teamId, CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, HttpMethod.Delete, Path(teamId, "/company-link"), null, WriteSentences, cancellationToken);

    /// <summary>
    /// This also disposes an HttpClient handed to the internal constructor, because the instance
    /// took ownership of it.
    /// </summary>
    public void Dispose() => _http.Dispose();

    /// <summary>An undefined role throws here instead of being sent.</summary>
    internal static string RoleWord(TeamRole role) => role switch
    {
        TeamRole.Owner => "owner",
        TeamRole.Member => "member",
        _ => throw new ArgumentOutOfRangeException(nameof(role), role, "Not a team role the server knows."),
    };

    /// <summary>
    /// This mirrors RoleWord. An undefined enum value, such as a cast integer, throws instead of
    /// reaching the server.
    /// </summary>
    internal static string PolicyWord(TeamCreationPolicy policy) => policy switch
    {
        TeamCreationPolicy.Owners => "owners",
        TeamCreationPolicy.Everyone => "everyone",
        _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "Not a creation policy the server knows."),
    };

    /// <summary>
    /// For example, "/invites" becomes "/api/v1/teams/{id in D form}/invites".
    /// </summary>
    private static string Path(Guid teamId, string suffix)
    {
        if (teamId == Guid.Empty) throw new ArgumentException("An empty id names nothing on the server.", nameof(teamId));
        return "/api/v1/teams/" + teamId.ToString("D") + suffix;
    }

    /// <summary>
    /// The body is null for the list, leave and company-link calls. Otherwise it is a small
    /// dictionary that CappedJsonRequest sends.
    /// </summary>
    private Task<string> SendAsync(Uri baseUrl, string accessToken, HttpMethod method, string path, object? body, RequestSentences sentences, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        return CappedJsonRequest.SendAsync(_http, method, baseUrl, path, accessToken, body, MaxBodyBytes, sentences, cancellationToken);
    }

    /// <summary>
    /// One team. A team without a usable id is dropped; a member needs a usable user id and an
    /// email. The viewer's and the members' <c>role</c> is <c>owner</c> or anything else (member).
    /// </summary>
    internal sealed record TeamDto
    {
        [JsonPropertyName("id")] public string? Id { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("role")] public string? Role { get; init; }
        /// <summary>
        /// A plain bool, so a missing "paid" reads as false.
        /// </summary>
        [JsonPropertyName("paid")] public bool Paid { get; init; }
        [JsonPropertyName("creation_policy")] public string? CreationPolicy { get; init; }
        [JsonPropertyName("company_link")] public JsonElement? CompanyLink { get; init; }
        [JsonPropertyName("members")] public List<TeamMemberDto?>? Members { get; init; }
        [JsonPropertyName("invites")] public List<TeamInviteDto?>? Invites { get; init; }

        /// <summary>
        /// The name falls back to empty. The creation policy is Everyone only for the exact,
        /// case-sensitive word "everyone"; anything else, including null, gives Owners. The company
        /// link is null when absent or JSON null, Linked when it is an object (with company_name
        /// only if that is a string), and Unreadable for any other kind, such as a string or array.
        /// A member needs a non-empty parseable user id and a non-blank email, and Guid.Parse in
        /// Select cannot fail because Where already checked TryParse. Only invites with status
        /// exactly "pending" and a non-blank email are kept.
        /// </summary>
        internal BillingTeam? ToDomain()
        {
            // Guid.TryParse accepts several textual forms; the all-zero Guid is rejected as well.
            if (!Guid.TryParse(Id, out var id) || id == Guid.Empty) return null;
            return new BillingTeam
            {
                Id = id,
                Name = Name ?? string.Empty,
                ViewerIsOwner = IsOwner(Role),
                IsPaid = Paid,
                CreationPolicy = CreationPolicy == "everyone" ? TeamCreationPolicy.Everyone : TeamCreationPolicy.Owners,
                CompanyLink = CompanyLink switch
                {
                    null or { ValueKind: JsonValueKind.Null } => null,
                    { ValueKind: JsonValueKind.Object } link => new TeamCompanyLink.Linked(
                        link.TryGetProperty("company_name", out var name) && name.ValueKind is JsonValueKind.String ? name.GetString() : null),
                    _ => TeamCompanyLink.Unreadable.Instance,
                },
                Members = (Members ?? [])
                    .Where(member => member is not null && Guid.TryParse(member.UserId, out var user) && user != Guid.Empty
                        && !string.IsNullOrWhiteSpace(member.Email))
                    .Select(member => new BillingTeamMember(Guid.Parse(member!.UserId!), member.Email!, member.DisplayName,
                        IsOwner(member.Role) ? TeamRole.Owner : TeamRole.Member))
                    .ToList(),
                PendingInviteEmails = (Invites ?? [])
                    .Where(invite => invite?.Status == "pending" && !string.IsNullOrWhiteSpace(invite.InvitedEmail))
                    .Select(invite => invite!.InvitedEmail!)
                    .ToList(),
            };
        }

        /// <summary>
        /// The comparison ignores case, so "OWNER" counts. A null or unknown role is false, which
        /// makes the person a member.
        /// </summary>
        private static bool IsOwner(string? role) => string.Equals(role, "owner", StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record TeamMemberDto
    {
        [JsonPropertyName("user_id")] public string? UserId { get; init; }
        [JsonPropertyName("email")] public string? Email { get; init; }
        [JsonPropertyName("display_name")] public string? DisplayName { get; init; }
        [JsonPropertyName("role")] public string? Role { get; init; }
    }

    /// <summary>
    /// Only InvitedEmail and Status are read, to build the pending list.
    /// </summary>
    internal sealed record TeamInviteDto
    {
        [JsonPropertyName("invited_email")] public string? InvitedEmail { get; init; }
        [JsonPropertyName("status")] public string? Status { get; init; }
    }
}
