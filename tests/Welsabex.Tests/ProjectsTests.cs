using Welsabex.App.Shell;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 21 (projects), 22 (teams), 27 (plan and billing) and 33 (the introduction tour).</summary>
public sealed class ProjectsTests(StandIns stand) : IClassFixture<StandIns>
{
    /// <summary>
    /// Adds active and blocked items over every column of a ready host's board, so columns holding
    /// 3+1 and 2+0 items give 6; -1 marks a host that isn't ready, so a check against 0 or a seeded
    /// count can't pass on an empty state.
    /// </summary>
    private static int Tasks(ShellState state) =>
        state.Host is HostCondition.Ready ready ? ready.Board.Columns.Sum(column => column.ActiveItems.Count + column.BlockedItems.Count) : -1;

    /// <summary>
    /// Finds the project whose id equals the catalog's ActiveProjectID; null when the catalog isn't
    /// ready or no project has that id.
    /// </summary>
    private static string? ActiveName(ShellState state) =>
        state.Catalog is CatalogCondition.Ready ready ? ready.Catalog.Projects.FirstOrDefault(project => project.Id == ready.Catalog.ActiveProjectID)?.Name : null;

    /// <summary>
    /// Requires both a matching name and no pending SwitchTarget, so a name that matches while a
    /// switch is still in flight doesn't count as landed.
    /// </summary>
    private static bool Landed(ShellState state, string name) => state.SwitchTarget is null && ActiveName(state) == name;

    /// <summary>
    /// The null-forgiving read assumes the shell is signed in; the workspace is Personal with a
    /// fresh client-made id, and the token comes back so the test can keep calling the API as the
    /// same account.
    /// </summary>
    private async Task<(Guid Workspace, string Token)> WorkspaceAsync(Shell shell, string name)
    {
        var token = (await shell.Auth.ValidSessionAsync(DateTimeOffset.UtcNow))!.Tokens.AccessToken;
        using var client = new WorkspacesClient();
        var created = await client.CreateAsync(stand.Api, token, new WorkspaceCreateRequest(Guid.NewGuid(), name, SharedBoardMode.Personal, null));
        return (created.Workspace.Id, token);
    }

    [Fact]
    public async Task Switching_projects_brings_the_chosen_projects_board()
    {
        await using var shell = await Shell.StartAsync(stand);
        // Loads the sample into the open project so p1's board has items, which the later Tasks >
        // 0 check depends on.
        await shell.Session.DispatchAsync(WorkspaceCommand.ForLoadSampleWorkspace("sample"));
        // makeActive false keeps p1 open; the Until below waits for p2 to become switchable before
        // the switch is tried.
        await shell.Catalog.CreateProjectAsync("p2", "Roadmap", makeActive: false);
        await shell.Until(state => state.CanSwitchToProject("p2"));

        Assert.True(await shell.Presenter.SwitchToProjectAsync("p2"));
        Assert.True(Landed(shell.State, "Roadmap"));
        // A fresh project's board is empty: 0 rather than -1 also proves the host is ready after
        // the switch.
        Assert.Equal(0, Tasks(shell.State));
        Assert.True(await shell.Presenter.SwitchToProjectAsync("p1"));
        Assert.True(Landed(shell.State, "Plans"));
        Assert.True(Tasks(shell.State) > 0);

        // A switch the catalog refuses ends, and says why.
        await shell.Catalog.DisposeAsync();
        // With the catalog session disposed, the switch returns false, leaves no pending target
        // and records a failure to show.
        Assert.False(await shell.Presenter.SwitchToProjectAsync("p2"));
        Assert.Null(shell.State.SwitchTarget);
        Assert.NotNull(shell.State.SwitchFailure);
    }

    [Fact]
    public async Task A_project_made_on_the_sheet_opens()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.OpenNewProjectSheet();
        // Opening the sheet without the shared flag starts it as a local project.
        Assert.False(shell.State.NewProjectSheet!.IsShared);

        // The padded name is expected back trimmed, since Landed compares against "Roadmap".
        await shell.Presenter.CreateProjectAsync("  Roadmap ");
        Assert.True(Landed(shell.State, "Roadmap"));
        Assert.Null(shell.State.NewProjectSheet);
        Assert.False(shell.State.IsActiveProjectShared);
    }

    [Fact]
    public async Task A_shared_project_is_made_on_the_server_bound_here_and_opened()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.OpenNewProjectSheet(shared: true);

        // Signing in started the sync host, so once it has answered, the project made on the server is bound at once.
        await shell.Until(state => state.Bindings == BindingKnowledge.Answered);
        // Creation runs only after the bindings have answered, so the new server workspace can be
        // bound straight away.
        await shell.Presenter.CreateProjectAsync("Launch");

        Assert.True(Landed(shell.State, "Launch"));
        Assert.Null(shell.State.NewProjectSheet);
        // The active shared binding carries the server workspace's name, which matches the
        // project's name.
        Assert.Equal("Launch", shell.State.ActiveSharedBinding!.WorkspaceName);
        // A second workspace made as the same account supplies a token for listing; Assert.Single
        // with a predicate needs exactly one workspace named Launch, so creating it left no
        // duplicate.
        var (_, token) = await WorkspaceAsync(shell, "Other");
        using var client = new WorkspacesClient();
        Assert.Single(await client.ListWorkspacesAsync(stand.Api, token), workspace => workspace.Name == "Launch");
    }

    [Fact]
    public async Task A_shared_project_made_with_agents_works_in_sprints_with_Sprint_One()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.OpenNewProjectSheet(shared: true);
        await shell.Until(state => state.Bindings == BindingKnowledge.Answered);
        // Agents and sprints are switched on and a sprint goal is set on the sheet before the
        // project is created.
        shell.Presenter.SetNewProjectAgents(true);
        shell.Presenter.SetNewProjectSprints(true);
        shell.Presenter.ChangeNewProjectSprintGoal("Ship the beta");
        await shell.Presenter.CreateProjectAsync("Beta");
        // The sheet is checked closed only after the agents confirmation that follows creation.
        await shell.Presenter.ConfirmNewProjectAgentsAsync();
        Assert.Null(shell.State.NewProjectSheet);

        shell.Presenter.OpenBriefPage();
        // The Brief read may not be there right after the page opens, so this waits until it is
        // not null.
        var read = (await shell.Until(state => state.Brief.Read is not null)).Brief.Read!;
        // Compares both facts at once: the project works in sprints, and exactly one open sprint
        // carries the goal typed on the sheet.
        Assert.Equal((true, "Ship the beta"), (read.WorksInSprints, Assert.Single(read.SprintsOpen).Goal));
    }

    [Fact]
    public async Task Renaming_changes_the_catalog_and_a_refusal_shows_until_dismissed()
    {
        await using var shell = await Shell.StartAsync(stand);
        // The surrounding spaces are expected to be trimmed from the stored name.
        await shell.Presenter.RenameProjectAsync(" Plans v2 ");
        Assert.Equal("Plans v2", ActiveName(shell.State));

        // Disposing the catalog session makes the next rename fail, so the refusal path can be
        // checked.
        await shell.Catalog.DisposeAsync();
        await shell.Presenter.RenameProjectAsync("Plans v3");
        // The refusal names p1, the project being renamed, and the catalog keeps the last accepted
        // name.
        Assert.Equal("p1", shell.State.RenameRefusal!.ProjectId);
        Assert.Equal("Plans v2", ActiveName(shell.State));
        // The refusal stays in state until it is dismissed; dismissing clears it.
        shell.Presenter.DismissRenameRefusal();
        Assert.Null(shell.State.RenameRefusal);
    }

    [Fact]
    public async Task The_projects_pane_deletes_restores_and_invites_and_the_invited_account_accepts()
    {
        // Two shells, each signed in as its own new account: one owns the workspace and the other
        // is invited.
        await using var owner = await Shell.StartAsync(stand);
        await using var invited = await Shell.StartAsync(stand);
        var (workspace, _) = await WorkspaceAsync(owner, "Atlas");
        // Single throws when Atlas is missing from the given state, so each call also asserts that
        // it is listed.
        SharedWorkspaceSummary Atlas(ShellState state) => state.Workspaces.Workspaces.Single(each => each.Id == workspace);

        owner.Presenter.OpenSettings(SettingsTab.Projects);
        // Waits until the pane lists Atlas and the plan has finished refreshing before acting on
        // it.
        await owner.Until(state => state.Workspaces.Workspaces.Any(each => each.Id == workspace) && !state.Plan.IsRefreshing);
        // Invites the other shell's signed-in email; the pane then shows the sent message for that
        // workspace.
        await owner.Presenter.InviteToProjectAsync(workspace, invited.State.Auth.CurrentSession!.User.Email);
        Assert.Equal(TeamsCopy.InviteSent, owner.State.ProjectsPane.Message(workspace)!.Text);

        // Delete goes through a confirmation: choosing it leaves a pending action, and only the
        // confirm marks the workspace deleted and clears the pending action. Restore takes effect
        // on choice alone.
        await owner.Presenter.ChooseProjectActionAsync(workspace, ProjectMenuActionKind.Delete);
        Assert.NotNull(owner.State.ProjectsPane.Pending);
        await owner.Presenter.ConfirmProjectActionAsync();
        Assert.NotNull(Atlas(owner.State).DeletedAt);
        Assert.Null(owner.State.ProjectsPane.Pending);
        await owner.Presenter.ChooseProjectActionAsync(workspace, ProjectMenuActionKind.Restore);
        Assert.Null(Atlas(owner.State).DeletedAt);

        invited.Presenter.OpenSettings(SettingsTab.Projects);
        // Waits for the invitation to reach the invited shell, then requires exactly one.
        var invitation = Assert.Single((await invited.Until(state => state.Workspaces.Invitations.Count > 0)).Workspaces.Invitations);
        await invited.Presenter.AcceptProjectInvitationAsync(invitation.Id);
        Assert.Empty(invited.State.Workspaces.Invitations);
        // Accepting removes the invitation, selects the project in the pane and shows two members:
        // the owner and the invited account.
        Assert.Equal(new ProjectsPaneSelection.Project(workspace), invited.State.ProjectsPane.Selection);
        Assert.Equal(2, Atlas(invited.State).Members.Count);

        // Another account signed in here finds none of the invited account's pane.
        await invited.Presenter.SignOutAsync();
        // A fresh address makes the second sign-in a different account.
        var other = $"cy-{Guid.NewGuid():N}@example.com";
        await invited.SignInAsync(other);
        // Passes once the new account is signed in and the pane holds no message for Atlas, the
        // workspace the invited account was acting on.
        await invited.Until(state => state.Auth.CurrentSession?.User.Email == other && state.ProjectsPane.Message(workspace) is null);
    }

    [Fact]
    public async Task A_team_is_created_and_invites_from_the_teams_pane()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.OpenSettings(SettingsTab.Teams);
        // Waits for the plan to load before reading the panel line shown to an account with no
        // team.
        Assert.Equal("You are not on a team yet.", TeamsPanelPresentation.For(await shell.Until(state => state.Plan.HasLoaded)).BodyLine);

        shell.Presenter.OpenTeamCreate();
        // The padded name is expected to be stored trimmed as "Design".
        shell.Presenter.EditTeamCreateName(" Design ");
        await shell.Presenter.CreateTeamAsync();
        var team = Assert.Single(shell.State.Plan.Teams);
        Assert.Equal("Design", team.Name);
        // The mixed-case email is expected to be stored in lower case as the team's only pending
        // invite.
        shell.Presenter.EditTeamInvite(team.Id, "Bo@Example.com");
        await shell.Presenter.InviteToTeamAsync(team.Id);

        var card = Assert.Single(TeamsPanelPresentation.For(shell.State).Cards);
        Assert.Equal(["bo@example.com"], shell.State.Plan.Teams[0].PendingInviteEmails);
        Assert.Single(card.PendingInvites);
        // Once the invite has finished, the pane is no longer marked as working.
        Assert.False(shell.State.TeamsPane.IsWorking);
    }

    /// <summary>
    /// Records each link and reports success instead of opening a browser, so the test can compare
    /// the exact URL that was opened.
    /// </summary>
    private sealed class Opener : IExternalLinkOpener
    {
        public List<Uri> Opened { get; } = [];

        public Task<bool> OpenAsync(Uri url)
        {
            Opened.Add(url);
            return Task.FromResult(true);
        }
    }

    [Fact]
    public async Task The_plan_reads_free_and_billing_opens_the_teams_page_and_watches()
    {
        var opener = new Opener();
        await using var shell = await Shell.StartAsync(stand, opener: opener);
        // Creates a team on the server directly, so the plan pane shows one team row beside the
        // account's own row.
        var (_, token) = await WorkspaceAsync(shell, "Mine");
        using (var teams = new TeamsClient())
            await teams.CreateTeamAsync(stand.Api, token, "Design", Guid.NewGuid());

        shell.Presenter.OpenSettings(SettingsTab.Plan);
        // Waits until the one team has loaded, then builds the panel for the current instant in
        // UTC.
        var plan = PlanPanelPresentation.For(await shell.Until(state => state.Plan.Teams.Count == 1), DateTimeOffset.UtcNow, TimeZoneInfo.Utc);
        // Rows with a TeamId are team rows; the single row without one is the account's own plan.
        var row = plan.Rows.Single(each => each.TeamId is not null);
        Assert.Equal((WelsabexPlan.Free, BillingPlanState.TeamFree), (row.Plan, row.State));
        Assert.Equal(WelsabexPlan.Free, plan.Rows.Single(each => each.TeamId is null).Plan);
        // With an unpaid free team and the current poll state, the card's primary control is
        // expected to be Buy.
        var buy = Assert.IsType<PlanCardControl.Buy>(row.CardPrimaryControl(plan.PollState));

        // Opening billing opens exactly the row's billing URL once and starts polling that team;
        // the team stays unpaid because nothing was bought.
        await shell.Presenter.OpenBillingAsync(buy.TeamId);
        Assert.Equal(row.BillingUrl, Assert.Single(opener.Opened));
        Assert.Equal(buy.TeamId, Assert.IsType<BillingPollState.Polling>(shell.State.Plan.Poll).TeamId);
        Assert.False(shell.State.Plan.Team(buy.TeamId)!.IsPaid);
    }

    [Fact]
    public async Task Signed_out_the_new_project_sheet_offers_no_sample_it_could_not_seed()
    {
        // No sign-in, so the sheet must not offer a sample it could not seed.
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        shell.Presenter.OpenNewProjectSheet();
        Assert.False(shell.State.NewProjectSheet!.OffersDemo);
    }

    [Fact]
    public async Task The_tour_starts_on_a_seeded_sample_and_leaving_opens_the_other_project()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.OpenSettings(SettingsTab.Projects);
        shell.Presenter.OpenNewProjectSheet(shared: true);
        // Signed in, with the projects pane open, the shared sheet does offer the demo.
        Assert.True(shell.State.NewProjectSheet!.OffersDemo);

        // Starting the tour moves to Work with the coach shown, on a stage that has an unblocking
        // task to work on.
        await shell.Presenter.StartIntroductionAsync();
        var touring = shell.State;
        Assert.Equal((NavigationSection.Work, IntroductionCoachVisibility.Coach), (touring.Section, touring.CoachVisibility));
        Assert.NotNull(touring.Introduction!.Stage.WorkingOnUnblockingTask);
        // Running the first step's primary action moves the coach to ordinal 1.
        await shell.Presenter.InvokeCoachActionAsync(touring.CoachStep!.PrimaryAction);
        Assert.Equal(1, shell.State.CoachStep!.Ordinal);
        // Dismissing a step leaves a control to bring the coach back, rather than ending the tour.
        shell.Presenter.DismissCoach(shell.State.CoachStep);
        Assert.Equal(IntroductionCoachVisibility.RestoreControl, shell.State.CoachVisibility);
        shell.Presenter.RestoreCoach();

        // With Plans still present, leaving the tour opens it, and the catalog keeps no project
        // marked with an introduction.
        await shell.Presenter.LeaveIntroductionAsync();
        Assert.True(Landed(shell.State, "Plans"));
        Assert.DoesNotContain(((CatalogCondition.Ready)shell.State.Catalog).Catalog.Projects, project => project.Introduction is not null);
    }

    [Fact]
    public async Task With_no_other_project_leaving_the_tour_graduates_it_into_the_named_project()
    {
        // project null starts the workspace with no project, so the tour's project is the only
        // one.
        await using var shell = await Shell.StartAsync(stand, project: null);
        await shell.Presenter.StartIntroductionAsync();
        Assert.NotNull(shell.State.CoachStep);
        // The seeded task count, kept to check that graduating keeps the tour's board.
        var seeded = Tasks(shell.State);

        await shell.Presenter.LeaveIntroductionAsync();
        // With nowhere else to go, leaving opens the new-project sheet, carrying the tour's
        // graduation intent, instead of switching.
        Assert.Equal(GraduationIntent.Skip, shell.State.NewProjectSheet!.Graduates);
        await shell.Presenter.CreateProjectAsync("Mine");

        Assert.Equal("Mine", ActiveName(shell.State));
        Assert.Null(shell.State.NewProjectSheet);
        Assert.Null(shell.State.ActiveIntroduction);
        // The named project holds the same number of tasks the tour seeded.
        Assert.Equal(seeded, Tasks(shell.State));
    }

    [Fact]
    public void Shared_project_requests_take_the_servers_boards_and_refuse_what_it_would()
    {
        // A padded name with a known mode and no owner parses as valid; a blank name, an Unknown
        // mode and an all-zero owner id are each refused with their own message.
        Assert.IsType<SharedProjectRequestParse.Valid>(SharedProjectRequest.Parse(" Atlas ", SharedBoardMode.Collective, null));
        Assert.Equal(SharedProjectCreationCopy.NameRequired, Rejected(SharedProjectRequest.Parse("  ", SharedBoardMode.Personal, null)));
        Assert.Equal(SharedProjectCreationCopy.UnknownBoard, Rejected(SharedProjectRequest.Parse("Atlas", SharedBoardMode.Unknown, null)));
        Assert.Equal(SharedProjectCreationCopy.UnknownOwner, Rejected(SharedProjectRequest.Parse("Atlas", SharedBoardMode.Personal, Guid.Empty)));

        // A queued creation the store saved reads back as the same intent.
        var path = Path.Combine(Path.GetTempPath(), $"welsabex-pending-{Guid.NewGuid():N}.json");
        // A store at a unique temp path, so parallel runs don't share a file.
        var store = new PendingSharedProjectStore(path);
        var account = Guid.NewGuid();
        var intent = new PendingSharedProjectCreation(((SharedProjectRequestParse.Valid)SharedProjectRequest.Parse("Atlas", SharedBoardMode.Personal, null)).Request, Guid.NewGuid());
        // Save reports success, and Read for the same account returns Pending with the same
        // ClientCreationId.
        Assert.True(store.Save(account, intent));
        Assert.Equal(intent.ClientCreationId, Assert.IsType<PendingRead.Pending>(store.Read(account)).Intent.ClientCreationId);
        File.Delete(path);

        // Asserts the parse was refused and returns its message for comparison.
        static string Rejected(SharedProjectRequestParse parse) => Assert.IsType<SharedProjectRequestParse.Rejected>(parse).Message;
    }

    [Fact]
    public void A_coach_action_has_the_effect_its_step_points_at()
    {
        // Builds an action with only the chosen arm set: Advance when advance is true,
        // ClearBlocker when an item is named, and every other arm null.
        IntroductionCoachAction Action(bool advance = false, string? clear = null) => new()
        {
            Advance = advance ? new IntroductionArm() : null,
            Back = null,
            ClearBlocker = clear is null ? null : new IntroductionItemArm { Value = clear },
            Journey = null,
        };
        // Builds a step aimed at the given target whose primary action advances; the other members
        // are filled with nulls and defaults.
        IntroductionCoachStep Pointing(IntroductionCoachTarget target) => new()
        {
            BackAction = null, Card = null!, Detail = null, Heading = null, Ordinal = 0, PrimaryAction = Action(advance: true),
            PrimaryTitle = null, Requires = null, Run = IntroductionCoachRun.Opening, Target = target,
        };

        // A ClearBlocker arm yields ClearBlocker even with no step.
        Assert.Equal(IntroductionTourEffect.ClearBlocker, IntroductionTourEffects.For(null, Action(clear: "t1")));
        // An advancing action maps by the step's target: heads-up navigation to OpenHeadsUp, a
        // request context to ShowTask, the project switcher to CreateProject.
        Assert.Equal(IntroductionTourEffect.OpenHeadsUp, IntroductionTourEffects.For(Pointing(new() { HeadsUpNavigation = new() }), Action(advance: true)));
        Assert.Equal(IntroductionTourEffect.ShowTask, IntroductionTourEffects.For(Pointing(new() { RequestContext = new() { Value = "t1" } }), Action(advance: true)));
        Assert.Equal(IntroductionTourEffect.CreateProject, IntroductionTourEffects.For(Pointing(new() { ProjectSwitcher = new() }), Action(advance: true)));
        // The same switcher target with an action that doesn't advance has no effect.
        Assert.Equal(IntroductionTourEffect.None, IntroductionTourEffects.For(Pointing(new() { ProjectSwitcher = new() }), Action()));
    }
}
