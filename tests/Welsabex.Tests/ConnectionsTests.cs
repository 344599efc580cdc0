using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Welsabex.App.Shell;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 23, 24, 25 and 34: agent connections, the connect sheet, agent reporting, consent links and their overlays.</summary>
public sealed class ConnectionsTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task Listing_copying_and_disconnecting_a_connection()
    {
        // await using disposes this shell when the test ends, so each test runs on a fresh shell
        // while the StandIns fixture is shared by the whole class.
        await using var shell = await Shell.StartAsync(stand);
        // The recording clipboard must be set on the presenter before the copy, so the handoff
        // text can be read back from Copied.
        InertClipboardWriter clipboard = new();
        shell.Presenter.Clipboard = clipboard;
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);
        using (AgentConnectionsClient agents = new())
        {
            // Agent connections are enabled for the shared project through the API before any
            // connection is made for it.
            await agents.EnableAsync(stand.Api, shell.Auth.State.CurrentSession!.Tokens.AccessToken, workspace, project);
        }

        // The test route's body gives the workspace, the project, the client kind, the label and
        // the status; MakeAsync answers the new connection's id.
        Guid id = await MakeAsync(shell, "connections", new { workspace_id = workspace, project_id = project, client_kind = "codex", label = "Codex", status = "connected" });

        shell.Presenter.OpenSettings(SettingsTab.Connections);
        await shell.Until(state => AccountTests.Settings(state).Connections.Rows.Count == 1);
        shell.Presenter.SelectConnection(id);
        // The copy is not awaited here; the wait on the Copied notice below is what shows that it
        // finished.
        _ = shell.Presenter.CopyConnectionHandoffAsync(id);
        await shell.Until(state => state.Connections.Notice is ConnectionNotice.Copied);
        // The handoff text holds the project's MCP path, with the id in D format (hyphenated, no
        // braces).
        Assert.Contains($"/mcp/{project:D}", Assert.Single(clipboard.Copied));

        // Asking only raises a confirmation overlay and answers true; the disconnect happens when
        // that overlay is answered Confirmed.
        Assert.True(shell.Presenter.AskToDisconnectConnection());
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        // The row stays listed with status Disconnected instead of going away, and disconnecting
        // it is then no longer offered.
        var state = await shell.Until(state => state.Connections.Rows is [{ Status: AgentConnectionStatus.Disconnected }]);
        Assert.False(AccountTests.Settings(state).Connections.CanDisconnectSelected);
    }

    [Fact]
    public async Task The_Sprints_group_lists_the_projects_agents_on_a_first_visit_of_the_Projects_tab()
    {
        await using var shell = await Shell.StartAsync(stand);
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);
        await MakeAsync(shell, "connections", new { workspace_id = workspace, project_id = project, client_kind = "codex", label = "Codex", status = "connected" });

        shell.Presenter.OpenSettings(SettingsTab.Projects);
        // Sprints is null until it loads, hence the null-conditional; the wait ends when exactly
        // one agent is listed.
        var state = await shell.Until(state => AccountTests.Settings(state).Sprints?.Agents.Length == 1);
        Assert.Equal("Codex", AccountTests.Settings(state).Sprints.Agents[0].Label);
    }

    [Fact]
    public async Task The_connect_sheet_turns_reporting_on_and_sees_the_new_connection()
    {
        await using var shell = await Shell.StartAsync(stand);
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);
        Assert.True(shell.Presenter.OpenConnectSheet(AgentConnectionClientKind.Claude));
        // Reporting is not yet on for this project, so the flow stops at ReportingOff with
        // CanTurnOn, which is what lets the sheet ask to turn it on.
        await shell.Until(state => state.Connections.Sheet?.Flow.Phase is ConnectPhase.ReportingOff { Reason: AgentReportingOff.CanTurnOn });

        // Cancelling the ask goes back to the sheet; confirming turns reporting on and the flow starts again.
        Assert.True(shell.Presenter.AskToTurnOnReportingFromSheet());
        // Cancelled leaves the connect sheet as the overlay, so the same ask can be raised a
        // second time.
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, OverlayAnswer.Cancelled.Instance);
        Assert.IsType<ConnectSheetOverlay>(shell.State.Overlay?.Value);
        Assert.True(shell.Presenter.AskToTurnOnReportingFromSheet());
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        // Once reporting is confirmed, the flow reaches Guidance and waits for a connection to
        // appear.
        await shell.Until(state => state.Connections.Sheet?.Flow.Phase is ConnectPhase.Guidance { Wait: ConnectWait.Waiting });

        await MakeAsync(shell, "connections", new { workspace_id = workspace, project_id = project, client_kind = "claude", label = "Claude", status = "connected" });
        // A Claude connection showing up on the server moves Wait to Connected, carrying that
        // connection's label.
        await shell.Until(state => state.Connections.Sheet?.Flow.Phase is ConnectPhase.Guidance { Wait: ConnectWait.Connected { Label: "Claude" } });
    }

    [Fact]
    public async Task Turning_on_agent_reporting_for_a_shared_project()
    {
        await using var shell = await Shell.StartAsync(stand);
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);

        // The Projects pane reads each project's reporting when it opens.
        shell.Presenter.OpenSettings(SettingsTab.Projects);
        // The wait needs the pane's first read to finish; CanTurnOn is what lets this account, the
        // project's sharer, ask.
        await shell.Until(state => state.ProjectsPane.Reporting.State(project) is AgentReportingState.Off { Reason: AgentReportingOff.CanTurnOn });
        Assert.True(shell.Presenter.AskToTurnOnAgentReporting(workspace, project));
        // The prompt title names the project, here Roadmap, in curly quotes.
        Assert.Equal("Turn on agent reporting for “Roadmap”?", Assert.IsType<TurnOnAgentReportingOverlay>(shell.State.Overlay?.Value).Prompt.Title);
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        await shell.Until(state => state.ProjectsPane.Reporting.State(project) is AgentReportingState.On);
    }

    [Fact]
    public async Task A_member_who_does_not_own_the_project_is_told_why_reporting_stays_off()
    {
        await using var shell = await Shell.StartAsync(stand);
        var me = shell.Auth.State.CurrentSession!;
        // A second account creates a collective workspace and invites this one, which accepts;
        // this account is then a member of its first project, not its owner.
        string owner = await stand.TokenAsync($"ow-{Guid.NewGuid():N}@example.com");
        using WorkspacesClient client = new();
        var theirs = await client.CreateAsync(stand.Api, owner, new WorkspaceCreateRequest(Guid.NewGuid(), "Theirs", SharedBoardMode.Collective, null));
        await client.InviteAsync(stand.Api, owner, theirs.Workspace.Id, me.User.Email);
        await client.AcceptProjectInviteAsync(stand.Api, me.Tokens.AccessToken, Assert.Single(await client.ListPendingProjectInvitesAsync(stand.Api, me.Tokens.AccessToken)).Id);
        Guid project = theirs.Projects[0].Id;

        Assert.True(shell.Presenter.AskToTurnOnAgentReporting(theirs.Workspace.Id, project));
        shell.Presenter.AnswerOverlay(shell.State.Overlay!, new OverlayAnswer.Confirmed(""));
        // The wait ends once the turn-on attempt has an error, and both checks below read that
        // same snapshot.
        var reads = (await shell.Until(state => state.ProjectsPane.Reporting.TurnOnErrorFor(project) is not null)).ProjectsPane.Reporting;
        // The refused turn-on leaves the state Off with NotOwner, and its error text is the shared
        // message for that reason.
        Assert.Equal(new AgentReportingState.Off(AgentReportingOff.NotOwner), reads.State(project));
        Assert.Equal(AgentReportingOffs.Message(AgentReportingOff.NotOwner), reads.TurnOnErrorFor(project));
    }

    [Fact]
    public async Task A_consent_link_reviewed_and_allowed_returns_to_the_clients_link()
    {
        await using var shell = await Shell.StartAsync(stand);
        Opener opener = new();
        // The recording opener takes the place of the presenter's consent link opener, so the
        // returned client link is captured and not launched.
        shell.Presenter.ConsentLinkOpener = opener;
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);
        // An authorization request with two scopes to review, filed as a client would file it;
        // MakeAsync answers its authorization id.
        Guid id = await MakeAsync(shell, "authorizations", new
        {
            workspace_id = workspace, project_id = project, client_name = "Claude Code", client_kind = "claude",
            redirect_uri = "https://client.example/callback", scopes = new[] { "welsabex.read", "welsabex.report" },
        });

        // Parsing the duzzybuzz link gives the same consent link that a redirected launch would
        // hand on.
        shell.Presenter.ReceiveConsentLink(ConsentLink.Parse($"duzzybuzz://connect/{id:D}"));
        var review = ConsentSheetPresentation.For(await shell.Until(state => state.Consent is ConsentFlow.Showing && state.Overlay?.Value is ConsentSheetOverlay));
        // The review shows the client's name, the project, and an agent name formed from the
        // client and the project, and it can be approved.
        Assert.Equal(("Claude Code", "Project: Roadmap", "Claude on Roadmap", true), (review.Request!.ClientName, review.Request.Project, review.Request.AgentName, review.CanApprove));
        // Unticking welsabex.report before approving leaves welsabex.read as the only scope on the
        // connection made.
        shell.Presenter.ToggleConsentScope("welsabex.report", false);
        await shell.Presenter.AnswerConsentAsync(approve: true);

        await shell.Until(state => state.Consent is ConsentFlow.Decided { Return: ConsentReturn.Opened });
        // Approval opens the client's redirect URI exactly once, with a code query parameter.
        Assert.StartsWith("https://client.example/callback?code=", Assert.Single(opener.Opened));
        using AgentConnectionsClient connections = new();
        var made = Assert.Single(await connections.ListConnectionsAsync(stand.Api, shell.Auth.State.CurrentSession!.Tokens.AccessToken, project));
        Assert.Equal(("Claude on Roadmap", "welsabex.read"), (made.Label, Assert.Single(made.Scopes)));
    }

    [Fact]
    public async Task A_consent_link_waits_for_the_sign_in_and_an_unknown_request_offers_no_retry()
    {
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        shell.Presenter.ReceiveConsentLink(new ConsentLink.Valid(Guid.NewGuid()));
        // Without a session, the link is held as WaitingForSignIn and no overlay shows yet.
        Assert.Equal((true, null), (shell.State.Consent is ConsentFlow.WaitingForSignIn, shell.State.Overlay));

        await shell.SignInAsync($"cy-{Guid.NewGuid():N}@example.com");
        // Signing in takes up the held link; the random id matches no authorization, so the sheet
        // shows the Unavailable line without Try again.
        var sheet = ConsentSheetPresentation.For(await shell.Until(state => state.Consent is ConsentFlow.Failed && state.Overlay is not null));
        Assert.Equal((ConsentCopy.Unavailable, false), (sheet.Line, sheet.ShowsTryAgain));
    }

    [Fact]
    public async Task The_connect_sheets_Add_opens_the_Claude_connector_link()
    {
        LinkOpener opener = new();
        // This opener is passed when the shell starts, unlike the consent opener, which is set on
        // the presenter.
        await using var shell = await Shell.StartAsync(stand, opener: opener);
        (Guid workspace, Guid project) = await AccountTests.ShareP1Async(shell);
        using (AgentConnectionsClient agents = new())
        {
            await agents.EnableAsync(stand.Api, shell.Auth.State.CurrentSession!.Tokens.AccessToken, workspace, project);
        }

        Assert.True(shell.Presenter.OpenConnectSheet(AgentConnectionClientKind.Claude));
        await shell.Until(state => state.Connections.Sheet?.Flow.Phase is ConnectPhase.Guidance);
        // Add for Claude opens one link, and its host is claude.ai.
        Assert.True(await shell.Presenter.OpenConnectSheetRouteAsync());
        Assert.Equal("claude.ai", Assert.Single(opener.Opened).Host);
    }

    [Fact]
    public async Task A_consent_link_to_a_project_the_account_is_not_in_offers_no_retry()
    {
        await using var shell = await Shell.StartAsync(stand);
        string owner = await stand.TokenAsync($"ow-{Guid.NewGuid():N}@example.com");
        using WorkspacesClient client = new();
        // This account is never invited to this personal workspace, so the authorization points at
        // a project it cannot reach.
        var theirs = await client.CreateAsync(stand.Api, owner, new WorkspaceCreateRequest(Guid.NewGuid(), "Theirs", SharedBoardMode.Personal, null));
        var made = await stand.AgentAsync(owner, "authorizations", new JsonObject
        {
            ["workspace_id"] = theirs.Workspace.Id, ["project_id"] = theirs.Projects[0].Id, ["client_name"] = "Claude Code", ["client_kind"] = "claude",
            ["redirect_uri"] = "https://client.example/callback", ["scopes"] = new JsonArray("welsabex.read"),
        });

        shell.Presenter.ReceiveConsentLink(new ConsentLink.Valid((Guid)made["authorization_id"]!));
        var sheet = ConsentSheetPresentation.For(await shell.Until(state => state.Consent is ConsentFlow.Failed && state.Overlay is not null));
        // The server's error code is turned into the sheet's line through LoadProblem, and
        // retrying is not offered.
        Assert.Equal((ConsentCopy.LoadProblem("PROJECT_ACCESS_REQUIRED").Line, false), (sheet.Line, sheet.ShowsTryAgain));
    }

    /// <summary>Makes what an agent makes, through the API stand-in's test-only routes; answers its id.</summary>
    private static async Task<Guid> MakeAsync(Shell shell, string what, object body)
    {
        using HttpClient http = new();
        // The request is made as the signed-in user by sending their access token as a Bearer
        // header.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", shell.Auth.State.CurrentSession!.Tokens.AccessToken);
        var reply = await http.PostAsJsonAsync(new Uri(shell.Stand.Api, "/test/agents/" + what), body);
        // EnsureSuccessStatusCode throws on a non-success reply, so a refused request fails the
        // test here and not at the id lookup.
        var made = (await reply.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonObject>())!;
        // The reply's id field depends on what was made: connection_id for connections,
        // authorization_id for anything else.
        return (Guid)made[what == "connections" ? "connection_id" : "authorization_id"]!;
    }

    /// <summary>
    /// Records each checked return link's value and answers true, without opening anything.
    /// </summary>
    private sealed class Opener : IRawLinkOpener
    {
        public List<string> Opened { get; } = [];

        public Task<bool> OpenAsync(CheckedReturnLink link)
        {
            Opened.Add(link.Value);
            return Task.FromResult(true);
        }
    }
}
