/*
 * Tests the shared API clients against StubHttp, which hands out an HttpClient whose reply each
 * test fixes and records every request's method, URL, bearer token and body, so no server runs.
 * The tests cover the headers on a send and how error replies, oversized or malformed bodies and
 * cancelled sends become a SharedApiException with its message, status and transport flag. They
 * also check that list readers drop rows they can't read, and that write calls build the expected
 * routes and snake_case JSON bodies.
 */
using System.Net;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

public class SharedApiTests
{
    /// <summary>
    /// Used only to build the URLs checked below; the stub answers every request.
    /// </summary>
    private static readonly Uri Api = new("http://127.0.0.1:5080");
    /// <summary>
    /// Fixed ids reused as team, user, workspace and declaration ids in paths and reply bodies.
    /// </summary>
    private const string Team = "0f8fad5b-d9cb-469f-a165-70867728950e";
    private const string Ana = "7c9e6679-7425-40de-944b-e07fc1f90ae7";
    private const string Bo = "16fd2706-8baf-433b-82eb-8c7fada847da";

    [Fact]
    public async Task The_shared_send_carries_the_bearer_token_and_the_contract_header()
    {
        string? contract = null;
        // Joins every value of the contract header; GetValues throws when the header is missing,
        // so a send without it fails the test.
        var http = new StubHttp(request =>
        {
            contract = string.Join(",", request.Headers.GetValues("X-Welsabex-Event-Contract"));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        });
        using var client = new AgentConnectionsClient(http.Client());

        await client.DisconnectAsync(Api, "tok", Guid.Parse(Team));

        // Disconnect is expected as a DELETE to agent-connections/{team}, carrying the token as
        // the bearer.
        Assert.Equal((HttpMethod.Delete, $"http://127.0.0.1:5080/api/v1/agent-connections/{Team}", "tok"), (http.Sent[0].Method, http.Sent[0].Url, http.Sent[0].Bearer));
        Assert.Equal("5", contract);
    }

    /// <summary>
    /// Cases: a 409 whose detail envelope gives the message, code, definite-refusal flag and limit;
    /// then a 500 and a 302 with unreadable bodies, which give only the status sentence.
    /// </summary>
    [Theory]
    [InlineData(409, """{"detail":{"code":"WORKSPACE_LIMIT","message":"You have too many projects.","limit":3}}""", "Project members could not be fetched: You have too many projects.|WORKSPACE_LIMIT|True|3")]
    [InlineData(500, "oops", "Project members could not be fetched: the server answered 500.|||")]
    [InlineData(302, "", "Project members could not be fetched: the server answered 302.|||")]
    public async Task A_refusal_reads_the_error_envelope(int status, string body, string expected)
    {
        using var client = new WorkspacesClient(StubHttp.Json((HttpStatusCode)status, body).Client());

        var failure = await Assert.ThrowsAsync<SharedApiException>(() => client.ListWorkspacesAsync(Api, "tok"));

        Assert.Equal(status, failure.StatusCode);
        // The server did answer, so these failures are not transport failures.
        Assert.False(failure.IsTransport);
        // Packs four facts into one string: a false IsDefiniteRefusal prints as empty, and a null
        // Detail prints as empty through ?.
        Assert.Equal(expected, $"{failure.Message}|{failure.Code}|{(failure.IsDefiniteRefusal ? "True" : "")}|{failure.Detail?.GetProperty("limit")}");
    }

    [Fact]
    public async Task Oversized_malformed_and_unsent_replies_fail_with_the_request_sentences()
    {
        // The spaces alone fill MaxBodyBytes, and the two brackets take the body two bytes past
        // the cap.
        var big = "[" + new string(' ', (int)WorkspacesClient.MaxBodyBytes) + "]";
        using var tooBig = new WorkspacesClient(StubHttp.Json(HttpStatusCode.OK, big).Client());
        using var malformed = new WorkspacesClient(StubHttp.Json(HttpStatusCode.OK, """{"id":1}""").Client());
        // A handler throwing TaskCanceledException stands for a timed-out send.
        using var timedOut = new WorkspacesClient(new StubHttp(_ => throw new TaskCanceledException()).Client());

        // A body over the cap counts as a transport failure.
        Assert.True((await Assert.ThrowsAsync<SharedApiException>(() => tooBig.ListWorkspacesAsync(Api, "tok"))).IsTransport);
        // An object where a list is expected is unreadable: the message keeps the request prefix
        // and no status code is given.
        var unreadable = await Assert.ThrowsAsync<SharedApiException>(() => malformed.ListWorkspacesAsync(Api, "tok"));
        Assert.StartsWith("Project members could not be fetched: ", unreadable.Message);
        Assert.Null(unreadable.StatusCode);
        var timeout = await Assert.ThrowsAsync<SharedApiException>(() => timedOut.ListWorkspacesAsync(Api, "tok"));
        // A timeout has its own sentence and counts as a transport failure.
        Assert.Equal(("Project members timed out. They will retry next time.", true), (timeout.Message, timeout.IsTransport));
    }

    [Fact]
    public async Task Pending_invites_drop_rows_whose_instant_cannot_be_read()
    {
        // Three rows: one readable, one whose expires_at is not an instant, and a null; only the
        // first should survive.
        var http = StubHttp.Json(HttpStatusCode.OK,
            $$"""[{"id":"{{Team}}","workspace_id":"{{Ana}}","invited_email":"ana@example.com","expires_at":"2025-07-01T00:00:00Z"},{"id":"{{Bo}}","workspace_id":"{{Ana}}","invited_email":"bo@example.com","expires_at":"soon"},null]""");
        using var client = new WorkspacesClient(http.Client());

        var invites = await client.ListPendingProjectInvitesAsync(Api, "tok");

        Assert.Equal(new PendingProjectInvite(Guid.Parse(Team), Guid.Parse(Ana), "ana@example.com", new DateTimeOffset(2025, 7, 1, 0, 0, 0, TimeSpan.Zero)), Assert.Single(invites));
    }

    [Fact]
    public async Task Teams_list_reads_roles_company_links_and_who_may_leave()
    {
        // The first team is owned, paid and open to everyone, with three members (one with a
        // non-GUID id and no role) and one pending plus one accepted invite; the second has a
        // string company_link; the third has a non-GUID id.
        var body = $$"""
            [{"id":"{{Team}}","name":"Design","role":"owner","paid":true,"creation_policy":"everyone","company_link":{"company_name":"Acme"},
              "members":[{"user_id":"{{Ana}}","email":"ana@example.com","role":"owner"},{"user_id":"{{Bo}}","email":"bo@example.com","role":"member"},{"user_id":"x","email":"z@example.com"}],
              "invites":[{"invited_email":"cy@example.com","status":"pending"},{"invited_email":"di@example.com","status":"accepted"}]},
             {"id":"{{Bo}}","name":"Ops","company_link":"?"},
             {"id":"not-a-guid","name":"Dropped"}]
            """;
        using var client = new TeamsClient(StubHttp.Json(HttpStatusCode.OK, body).Client());

        var teams = await client.ListTeamsAsync(Api, "tok");

        // The team whose id isn't a GUID is dropped.
        Assert.Equal(2, teams.Count);
        var design = teams[0];
        // The member whose id isn't a GUID is dropped, leaving two.
        Assert.Equal((true, true, TeamCreationPolicy.Everyone, 2), (design.ViewerIsOwner, design.IsPaid, design.CreationPolicy, design.Members.Count));
        Assert.Equal(new TeamCompanyLink.Linked("Acme"), design.CompanyLink);
        // Only invites whose status is pending are listed.
        Assert.Equal(["cy@example.com"], design.PendingInviteEmails);
        // The owner Ana may not leave; the member Bo may.
        Assert.False(design.ViewerMayLeave(Guid.Parse(Ana)));
        Assert.True(design.ViewerMayLeave(Guid.Parse(Bo)));
        // A team with no role and no policy reads as not owned, with the OwnerOnly policy.
        Assert.Equal((false, TeamCreationPolicy.OwnerOnly), (teams[1].ViewerIsOwner, teams[1].CreationPolicy));
        // A company_link that isn't an object reads as the shared Unreadable instance.
        Assert.Same(TeamCompanyLink.Unreadable.Instance, teams[1].CompanyLink);
    }

    [Fact]
    public async Task Team_writes_send_their_routes_and_snake_case_bodies()
    {
        // Writes accept an empty reply body.
        var http = StubHttp.Json(HttpStatusCode.OK, "");
        using var client = new TeamsClient(http.Client());
        var team = Guid.Parse(Team);

        await client.SetMemberRoleAsync(Api, "tok", team, Guid.Parse(Bo), TeamRole.Admin);
        await client.SetCreationPolicyAsync(Api, "tok", team, TeamCreationPolicy.OwnerOnly);
        await client.LeaveAsync(Api, "tok", team);

        // Admin is expected to go out as "owner" and OwnerOnly as "owners"; leaving is a DELETE to
        // members/me with an empty body.
        Assert.Equal(
            [$"POST /api/v1/teams/{Team}/members/{Bo}/role {{\"role\":\"owner\"}}",
             $"POST /api/v1/teams/{Team}/creation-policy {{\"creation_policy\":\"owners\"}}",
             $"DELETE /api/v1/teams/{Team}/members/me "],
            http.Sent.Select(sent => $"{sent.Method} {new Uri(sent.Url).AbsolutePath} {sent.Body}"));
    }

    [Fact]
    public async Task Availability_saves_by_id_and_reads_back_the_declaration()
    {
        var id = Guid.Parse(Team);
        var http = StubHttp.Json(HttpStatusCode.OK,
            $$"""{"id":"{{Team}}","kind":"parental","availability":"unavailable","starts_on":"2025-07-01","ends_on":"2025-09-30"}""");
        using var client = new AvailabilityClient(http.Client());

        var saved = await client.SaveAsync(Api, "tok", id,
            new AvailabilityRequest(AvailabilityKind.Parental, AvailabilityMode.Unavailable, new DateOnly(2025, 7, 1), new DateOnly(2025, 9, 30)));

        // The save goes to availability/{id} with a snake_case body whose dates are in
        // year-month-day form, and the reply is read back into the declaration.
        Assert.Equal($"http://127.0.0.1:5080/api/v1/availability/{Team}", http.Sent[0].Url);
        Assert.Equal("""{"kind":"parental","availability":"unavailable","starts_on":"2025-07-01","ends_on":"2025-09-30"}""", http.Sent[0].Body);
        Assert.Equal(new AvailabilityDeclaration(id, AvailabilityKind.Parental, AvailabilityMode.Unavailable, new DateOnly(2025, 7, 1), new DateOnly(2025, 9, 30)), saved);
    }

    [Fact]
    public async Task Availability_lists_drop_rows_without_their_fields()
    {
        // The second row lacks display_name, availability and its dates, so only the first row is
        // kept.
        var http = StubHttp.Json(HttpStatusCode.OK,
            $$"""[{"user_id":"{{Ana}}","display_name":"Ana","kind":"holiday","availability":"limited","starts_on":"2025-07-01","ends_on":"2025-07-04"},{"user_id":"{{Bo}}","kind":"holiday"}]""");
        using var client = new AvailabilityClient(http.Client());

        var entries = await client.ListWorkspaceAsync(Api, "tok", Guid.Parse(Team));

        // The workspace list is read from availability/workspaces/{id}.
        Assert.Equal($"http://127.0.0.1:5080/api/v1/availability/workspaces/{Team}", http.Sent[0].Url);
        Assert.Equal(new AvailabilityEntry(Guid.Parse(Ana), "Ana", AvailabilityKind.Holiday, AvailabilityMode.Limited, new DateOnly(2025, 7, 1), new DateOnly(2025, 7, 4)), Assert.Single(entries));
    }
}
