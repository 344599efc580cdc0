/*
 * Checks the Momentum view and the time-away form through the shell. Momentum loads for a range
 * once it is shown and follows changes of range, tab and board, so the tests wait on the governed
 * and pressure state. Team pressure needs a shared project, so one test has another account share
 * one and files blocked tasks through the shell's sync session. The away tests change the
 * availability draft, save it, and check the stored periods and the errors for periods that ended
 * or overlap.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 31 and 32: momentum over both ranges, and declaring time away.</summary>
public sealed class MomentumTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task Momentum_loads_for_both_ranges_and_follows_the_board()
    {
        await using var shell = await Shell.StartAsync(stand);
        await shell.Session.DispatchAsync(WorkspaceCommand.ForLoadSampleWorkspace("sample"));

        shell.Presenter.Navigate(NavigationSection.Momentum);
        // The first load is the OneMonth range, and the wait needs both the governed data and the
        // pressure data.
        var month = await shell.Until(state => state.MomentumGoverned?.Range == MomentumTimeRange.OneMonth && state.MomentumPressure is not null);
        Assert.Equal("Sign off the pricing", Assert.Single(MomentumGovernedPresentation.From(month)!.Section.List.Rows).Title);
        // Choosing ThisWeek shows up as the SevenDays range of the governed data.
        shell.Presenter.ChooseMomentumRange(MomentumTimeRange.ThisWeek);
        await shell.Until(state => state.MomentumGoverned?.Range == MomentumTimeRange.SevenDays);

        // A task blocked on the viewer, written while Momentum shows, comes into "Tasks you're blocking".
        shell.Presenter.ChooseMomentumTab(MomentumTab.TasksYoureBlocking);
        var board = Assert.IsType<HostCondition.Ready>(shell.State.Host).Board;
        var sketch = board.Columns.SelectMany(column => column.ActiveItems).Single(card => card.Title == "Sketch the onboarding").Id;
        await shell.Session.DispatchAsync(WorkspaceCommand.ForUpdateBlockerFields(
            "block", sketch, BlockerKind.Review, new BlockerWho { Person = board.Viewer!.Person }, "Look it over"));
        // Blocking the sketch on the viewer's own person while Momentum shows brings it in as the
        // list's only row.
        await shell.Until(state => MomentumGovernedPresentation.From(state)?.Section.List.Rows.SingleOrDefault()?.Id == sketch);
    }

    [Fact]
    public async Task Team_pressure_shows_the_members_holding_stalled_tasks_on_a_shared_project_only()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.Navigate(NavigationSection.Momentum);
        shell.Presenter.ChooseMomentumTab(MomentumTab.TeamPressure);
        // Before any project is shared, the tab shows only this banner.
        await shell.Until(state => MomentumGovernedPresentation.ForTeamPressure(state).Banner.Text == "Team pressure shows on shared projects.");

        // Bo shares his project with this account; each holds up a task of the other's on it.
        var me = shell.Auth.State.CurrentSession!;
        string boEmail = $"bo-{Guid.NewGuid():N}@example.com", token = await stand.TokenAsync(boEmail);
        using WorkspacesClient workspaces = new();
        var created = await workspaces.CreateAsync(stand.Api, token, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        await workspaces.InviteAsync(stand.Api, token, created.Workspace.Id, me.User.Email);
        await workspaces.AcceptProjectInviteAsync(stand.Api, me.Tokens.AccessToken, Assert.Single(await workspaces.ListPendingProjectInvitesAsync(stand.Api, me.Tokens.AccessToken)).Id);
        // As the creator, Bo is the workspace's first member; both credentials use D-format user
        // ids.
        SyncCredential bo = new(token, created.Workspace.Members[0].UserId.ToString("D")), ann = new(me.Tokens.AccessToken, me.User.Id.ToString("D"));
        foreach (var member in new[] { bo, ann })
            await shell.Sync.BindAsync(member, created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");
        await shell.Sync.OpenAsync(ann, "p1");
        // Price waits on Bo's review and Copy waits on this account's, so each member holds one
        // stalled task.
        foreach (var (title, on) in new[] { ("Price", bo), ("Copy", ann) })
            await shell.Sync.DispatchAsync(ann, WorkLaneCommands.CreateWithBlocker(WorkspaceCommand.NewCommandId(), WorkLane.InProgress, title, "", "",
                BlockerKind.Review, new BlockerWho { Person = new PersonReference { Id = on.AuthUserId } }, "Look it over")!);

        // After a sync refresh, leaving Momentum and coming back shows it afresh with the shared
        // project.
        await shell.Presenter.RefreshSyncAsync();
        shell.Presenter.Navigate(NavigationSection.Work);
        shell.Presenter.Navigate(NavigationSection.Momentum);
        // The names are ordered before comparing, so the rows' own order does not matter.
        await shell.Until(state => MomentumGovernedPresentation.ForTeamPressure(state).TeamPressure!.Rows.Select(row => row.Name).Order().SequenceEqual([me.User.Email, boEmail]));
    }

    [Fact]
    public async Task Time_away_is_declared_edited_and_removed()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.ChooseMomentumTab(MomentumTab.Away);
        // The draft is read only after availability has loaded and is not refreshing.
        var draft = (await shell.Until(state => state.Availability is { HasLoaded: true, IsRefreshing: false })).Availability.Draft!;

        shell.Presenter.ChangeAvailabilityDraft(draft with { Kind = AvailabilityKind.Conference, From = draft.From.AddDays(7), FirstFullDayBack = draft.From.AddDays(9) });
        await shell.Presenter.SaveAvailabilityAsync();
        var saved = Assert.Single(shell.State.Availability.Mine);
        // EndsOn is the day before the first full day back: back on From+9 gives an end on From+8.
        Assert.Equal((AvailabilityKind.Conference, draft.From.AddDays(8)), (saved.Kind, saved.EndsOn));

        shell.Presenter.EditAvailability(saved.Id);
        shell.Presenter.ChangeAvailabilityDraft(shell.State.Availability.Draft! with { FirstFullDayBack = draft.From.AddDays(12) });
        await shell.Presenter.SaveAvailabilityAsync();
        // Editing keeps the same id, and moving the day back to From+12 makes it end on From+11.
        Assert.Equal((saved.Id, draft.From.AddDays(11)), (Assert.Single(shell.State.Availability.Mine).Id, shell.State.Availability.Mine[0].EndsOn));

        // Removing it leaves no declared time away.
        await shell.Presenter.RemoveAvailabilityAsync(saved.Id);
        Assert.Empty(shell.State.Availability.Mine);
    }

    [Fact]
    public async Task A_declaration_that_ended_or_overlaps_another_is_not_sent()
    {
        await using var shell = await Shell.StartAsync(stand);
        shell.Presenter.ChooseMomentumTab(MomentumTab.Away);
        var draft = (await shell.Until(state => state.Availability is { HasLoaded: true, IsRefreshing: false })).Availability.Draft!;
        shell.Presenter.ChangeAvailabilityDraft(draft with { FirstFullDayBack = draft.From.AddDays(3) });
        // The first declaration is stored: it runs from From through From+2.
        await shell.Presenter.SaveAvailabilityAsync();

        shell.Presenter.ChangeAvailabilityDraft(draft with { From = draft.From.AddDays(-3), FirstFullDayBack = draft.From });
        await shell.Presenter.SaveAvailabilityAsync();
        // Three days before From, back on From: the form refuses it as already ended.
        Assert.Equal("This time away has already ended.", shell.State.Availability.Error);
        shell.Presenter.ChangeAvailabilityDraft(draft with { From = draft.From.AddDays(2), FirstFullDayBack = draft.From.AddDays(5) });
        await shell.Presenter.SaveAvailabilityAsync();
        // From+2 to back on From+5 overlaps the stored one, which runs through From+2.
        Assert.Equal("This overlaps time away you have already declared.", shell.State.Availability.Error);
        // A fresh read still shows one declaration, so neither refused draft was stored.
        await shell.Presenter.RefreshAvailabilityAsync();
        Assert.Single(shell.State.Availability.Mine);
    }
}
