using Welsabex.App.Shell;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 8, 10, 11, 12 and 13: creating a task, its detail, its text, its relationships, taking and tracking, as the inspector drives them.</summary>
public sealed class TaskTests(StandIns stand) : IClassFixture<StandIns>
{
    /// <summary>
    /// This is null whenever the editor shows no task fields, for example after the selection is
    /// cleared.
    /// </summary>
    private static TaskEditorRelationships? Relationships(ShellState state) => state.EditorView.Fields?.Relationships;

    /// <summary>Creates a task through the creator and waits for it to be selected with its detail.</summary>
    private static async Task<string> CreateAsync(Shell shell, string title)
    {
        shell.Presenter.OpenCreator(WorkLane.Backlog);
        shell.Presenter.EditCreatorText(title, string.Empty);
        await shell.Presenter.SubmitCreatorAsync();
        // The wait requires both the new title on the selected card and detail no longer awaited.
        // Until then, the relationship fields are not yet filled in.
        return (await shell.Until(state => state.SelectedCard?.Title == title && Relationships(state) is { IsAwaitingDetail: false })).SelectedCardId!;
    }

    [Fact]
    public async Task The_creator_makes_a_task_with_its_blocker_and_assumption_and_selects_it()
    {
        await using var shell = await Shell.StartAsync(stand);
        var presenter = shell.Presenter;
        presenter.OpenCreator(WorkLane.InProgress);
        presenter.EditCreatorText("Sign off pricing", "Waits on a call");
        await presenter.ChooseBlockerKindAsync(BlockerKind.Decision);
        await presenter.TypeBlockerWhatAsync("Which tier");
        presenter.AddAssumption();
        presenter.TypeAssumption(1, "Customers pay monthly");
        // The blocker choices are awaited one at a time, while the assumption edits are not. All
        // of them are handed over in the single submit.
        await presenter.SubmitCreatorAsync();

        // The wait includes the single assumption because detail can arrive before the assumption
        // shows.
        var state = await shell.Until(state => Relationships(state) is { IsAwaitingDetail: false, Assumptions.Count: 1 });
        var fields = state.EditorView.Fields!;
        // Creating returns to null once the submit succeeds, meaning the creator has closed.
        Assert.Null(state.Creating);
        Assert.Equal(("Sign off pricing", "Waits on a call", WorkLane.InProgress), (fields.Title, fields.Summary, fields.Lane));
        Assert.Equal((BlockerKind.Decision, "Which tier"), (fields.Relationships.Blocker!.Kind, fields.Relationships.Blocker.What));
        Assert.Equal("Customers pay monthly", fields.Relationships.Assumptions[0].Title);
    }

    [Fact]
    public async Task Selecting_a_task_reads_its_detail_and_it_expands()
    {
        await using var shell = await Shell.StartAsync(stand);
        var id = await CreateAsync(shell, "Draft the plan");
        shell.Presenter.SelectCard(null);
        // Clearing the selection empties the editor at once, with no wait needed.
        Assert.Null(shell.State.EditorView.Fields);

        shell.Presenter.SelectCard(id);
        var state = await shell.Until(state => state.EditorView.Fields?.ItemId == id && Relationships(state) is { IsAwaitingDetail: false });
        // Once its detail has loaded, the reselected task accepts edits and offers blocker kinds.
        Assert.True(InspectorGates.For(state).TakesEdits);
        Assert.NotEmpty(Relationships(state)!.BlockerKindOptions);
        shell.Presenter.ExpandTask();
        Assert.True(shell.State.TaskExpanded);
    }

    [Fact]
    public async Task Title_and_summary_are_kept_by_autosave_and_an_owed_edit_is_sent_on_leaving()
    {
        await using var shell = await Shell.StartAsync(stand);
        await CreateAsync(shell, "Draft");
        shell.Presenter.EditTaskText("Draft the plan", "Outline first");
        // The edit shows at once with the "Not saved yet." note, before autosave has written
        // anything.
        Assert.Equal(("Draft the plan", "Not saved yet."), (shell.State.EditorView.Fields!.Title, shell.State.EditorView.Fields.FooterNote));
        // Autosave writes the text to the card without the editor being left.
        await shell.Until(state => state.SelectedCard is { Title: "Draft the plan", Summary: "Outline first" });

        shell.Presenter.EditTaskText("Draft the launch plan", "Outline first");
        // The second edit is not waited for. Leaving the editor must send what is still owed, and
        // the board is then read straight from the session to prove the host stored it.
        await shell.Presenter.LeaveEditorAsync();
        var host = Assert.IsType<HostCondition.Ready>(await shell.Session.ReadBoardAsync()).Board;
        Assert.Contains(host.Columns.SelectMany(column => column.ActiveItems), card => card.Title == "Draft the launch plan");
        Assert.Equal("Saved.", shell.State.EditorView.Fields!.FooterNote);
    }

    [Fact]
    public async Task Blockers_people_assumptions_and_an_unblocking_task_are_written_from_the_inspector()
    {
        await using var shell = await Shell.StartAsync(stand);
        var presenter = shell.Presenter;
        // Ada is written directly through the session before the task exists, so she is the only
        // person candidate.
        await shell.Session.DispatchAsync(WorkspaceCommand.ForUpsertPerson(WorkspaceCommand.NewCommandId(), "Ada", "Engineer"));
        var id = await CreateAsync(shell, "Sign off pricing");
        var ada = Assert.Single(Relationships(shell.State)!.PersonCandidates);

        await presenter.ChooseBlockerKindAsync(BlockerKind.Decision);
        await presenter.ChooseBlockerPersonAsync(ada);
        await presenter.TypeBlockerWhatAsync("Which tier");
        await presenter.ToggleAffectedPersonAsync(ada.Id);
        presenter.AddAssumption();
        presenter.TypeAssumption(1, "Customers pay monthly");
        presenter.ChooseAssumptionLeader(1, ada);
        // Leaving the editor sends the relationship edits that are still drafts, including the new
        // assumption and its leader.
        await presenter.LeaveEditorAsync();
        var written = Relationships(await shell.Until(state =>
            Relationships(state) is { Blocker.What: "Which tier", AffectedPeople.Count: 1, Assumptions.Count: 1 }))!;
        Assert.Equal((BlockerKind.Decision, "Ada", false), (written.Blocker!.Kind, written.Blocker.Who, written.Blocker.IsUnsaved));
        // No assumption drafts remain once the assumption is written.
        Assert.Empty(written.AssumptionDrafts);

        // A creator opened to unblock a task links the new task to it, which shows up as Unblocks
        // on the new task's detail.
        presenter.OpenCreatorToUnblock(id);
        presenter.EditCreatorText("Pick the tier", string.Empty);
        await presenter.SubmitCreatorAsync();
        var unblocking = await shell.Until(state => state.SelectedCard?.Title == "Pick the tier" && Relationships(state) is { Unblocks: not null });
        Assert.Equal(id, Relationships(unblocking)!.Unblocks!.Id);

        presenter.SelectCard(id);
        await shell.Until(state => state.EditorView.Fields?.ItemId == id && Relationships(state) is { Blocker: not null });
        // Clearing the blocker is confirmed only when detail has loaded again with no blocker.
        await presenter.ClearTaskBlockerAsync();
        await shell.Until(state => Relationships(state) is { IsAwaitingDetail: false, Blocker: null });
    }

    [Fact]
    public async Task An_edit_overtaken_on_the_board_is_handed_back_and_a_refused_blocker_shows_the_boards()
    {
        await using var shell = await Shell.StartAsync(stand);
        var presenter = shell.Presenter;
        var id = await CreateAsync(shell, "Ship");

        // Someone else retitles the task after the edit began from "Ship".
        presenter.EditTaskText("Mine", string.Empty);
        // This command goes straight through the session, standing for another writer who changes
        // the title after the local edit began from "Ship".
        await shell.Session.DispatchAsync(WorkspaceCommand.ForUpdateWorkItemText(WorkspaceCommand.NewCommandId(), id, "Theirs", string.Empty));
        presenter.Navigate(NavigationSection.HeadsUp);
        // The retitle's board comes without the task's detail; the read the Heads Up page asks brings it.
        await shell.Until(state => state.SelectedCard?.Title == "Theirs" && Relationships(state) is { IsAwaitingDetail: false });
        await presenter.LeaveEditorAsync();
        // The overtaken edit is not applied. It is handed back among the refused edits, marked
        // Overtaken, and the field keeps the other writer's title.
        var handedBack = Assert.Single(shell.State.RefusedEdits);
        Assert.Equal(("Mine", true), (handedBack.Text, handedBack.Overtaken));
        Assert.Equal("Theirs", shell.State.EditorView.Fields!.Title);

        // The host refuses a blocker that waits on a person it does not know.
        await presenter.ChooseBlockerKindAsync(BlockerKind.Review);
        // The Review blocker must be saved before the person is chosen, so that the refusal below
        // concerns only the unknown person.
        await shell.Until(state => Relationships(state) is { Blocker: { Kind: BlockerKind.Review, IsUnsaved: false } });
        await presenter.ChooseBlockerPersonAsync(new PersonPresentation("person-404", "Nobody"));
        Assert.IsType<WriteCondition.Refused>(shell.State.Write);
        // After the refusal, the write state shows Refused and the blocker's person stays empty
        // instead of showing the rejected one.
        Assert.Equal(string.Empty, Relationships(shell.State)!.Blocker!.Who);
    }

    [Fact]
    public async Task On_a_collective_board_a_free_task_is_taken_and_released_and_a_teammates_is_tracked()
    {
        await using var shell = await Shell.StartAsync(stand);
        var presenter = shell.Presenter;
        var me = shell.Auth.State.CurrentSession!;
        // Sharing waits until the shell's bindings are answered.
        await shell.Until(state => state.Bindings == BindingKnowledge.Answered);

        // Bo shares a collective project with this account, makes two tasks on it and holds the second.
        string token = await stand.TokenAsync($"bo-{Guid.NewGuid():N}@example.com");
        using WorkspacesClient workspaces = new();
        // Bo creates the collective workspace and invites this shell's account, which accepts with
        // its own access token.
        var created = await workspaces.CreateAsync(stand.Api, token, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        await workspaces.InviteAsync(stand.Api, token, created.Workspace.Id, me.User.Email);
        await workspaces.AcceptProjectInviteAsync(stand.Api, me.Tokens.AccessToken, Assert.Single(await workspaces.ListPendingProjectInvitesAsync(stand.Api, me.Tokens.AccessToken)).Id);
        // Bo's credential pairs Bo's token with the hyphenated ("D") user id of the new
        // workspace's first listed member.
        SyncCredential bo = new(token, created.Workspace.Members[0].UserId.ToString("D"));
        await shell.Sync.BindAsync(bo, created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");
        // Bo works through this computer's sync host, which a read of the presenter's may reconcile to this account
        // between two calls: a command is sent again (once only applied) until it is written.
        async Task<string?> AsBoAsync(WorkspaceCommand command)
        {
            // Each attempt opens "p1" again before dispatching. A result other than Written is
            // retried until attempt 5, giving at most six sends, and the last one must be Written
            // or the assertion fails.
            for (var attempt = 0; ; attempt++)
            {
                await shell.Sync.OpenAsync(bo, "p1");
                var outcome = await shell.Sync.DispatchAsync(bo, command);
                if (outcome is SharedWriteOutcome.Written || attempt == 5)
                    return Assert.IsType<SharedWriteOutcome.Written>(outcome).CreatedItemId;
            }
        }

        string free = (await AsBoAsync(WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, "Free", "", "")!))!;
        string held = (await AsBoAsync(WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, "Bo's", "", "")!))!;
        await AsBoAsync(WorkspaceCommand.ForClaimWorkItem(WorkspaceCommand.NewCommandId(), held));
        // This answers the collective capsule of the active card with the given id, or null when
        // the card is not on the board.
        CollectiveCapsulePresentation? Capsule(ShellState state, string id) =>
            BoardPresentation.For(state).Columns.SelectMany(column => column.ActiveCards).FirstOrDefault(card => card.Id == id)?.Collective;

        // The free task is taken from the inspector before it can be changed, and released from its capsule.
        await presenter.RefreshSyncAsync();
        presenter.SelectCard(free);
        var offered = await shell.Until(state => Capsule(state, free) is { MayTake: true } && Capsule(state, held) is { IsTeammateOwned: true });
        // Before the free task is taken, the inspector offers to take it and accepts no edits.
        Assert.Equal((true, false), (offered.SelectedTaskOwnerOnly?.OffersTake, InspectorGates.For(offered).TakesEdits));
        await presenter.TakeTaskAsync();
        // Once taken, the capsule reads "You" and offers release, and the inspector takes edits.
        var taken = await shell.Until(state => Capsule(state, free) is { MayRelease: true, Label: "You" });
        Assert.True(InspectorGates.For(taken).TakesEdits);
        // The capsule's own action releases the task again, after which it can be taken once more.
        await presenter.InvokeCapsuleActionAsync(free);
        await shell.Until(state => Capsule(state, free) is { MayTake: true });

        // Bo's task is context here: read only, and tracked on this project's board or not.
        presenter.SelectCard(held);
        // Bo's claimed task opens as context: read only, with no lane picker.
        Assert.True((await shell.Until(state => state.SelectedTaskIsContext)).EditorView.Fields is { OffersLanePicker: false });
        await presenter.SetContextTrackingAsync(true);
        Assert.Contains(held, shell.State.TrackedContextIds);
        await presenter.SetContextTrackingAsync(false);
        Assert.DoesNotContain(held, shell.State.TrackedContextIds);
    }

    /// <summary>
    /// <paramref name="owner"/> shares its "p1" as a collective project and invites the account of <paramref name="shell"/>;
    /// answers what writes on it as the owner, through the owner's own sync host.
    /// </summary>
    internal static async Task<Func<WorkspaceCommand, Task<string?>>> ShareAsync(Shell owner, Shell shell)
    {
        // This shares the owner's "p1" and answers the workspace id used for the invitation.
        var (workspace, _) = await AccountTests.ShareP1Async(owner);
        var session = owner.Auth.State.CurrentSession!;
        SyncCredential bo = new(session.Tokens.AccessToken, session.User.Id.ToString("D"));
        using (WorkspacesClient workspaces = new())
            await workspaces.InviteAsync(owner.Stand.Api, bo.AccessToken, workspace, shell.State.Auth.CurrentSession!.User.Email);
        // The project is opened once, and the returned function dispatches without retrying. Each
        // command must come back Written the first time.
        await owner.Sync.OpenAsync(bo, "p1");
        return async command => Assert.IsType<SharedWriteOutcome.Written>(await owner.Sync.DispatchAsync(bo, command)).CreatedItemId;
    }

    /// <summary>The invited account accepts in Settings → Projects and opens the project.</summary>
    internal static async Task JoinAsync(Shell shell)
    {
        await shell.Until(state => state.Bindings == BindingKnowledge.Answered);
        shell.Presenter.OpenSettings(SettingsTab.Projects);
        // Exactly one invitation must reach Settings → Projects before it is accepted.
        var invitation = Assert.Single((await shell.Until(state => state.Workspaces.Invitations.Count > 0)).Workspaces.Invitations);
        await shell.Presenter.AcceptProjectInvitationAsync(invitation.Id);
        // After accepting, the account must hold a single shared project, and switching to it must
        // succeed.
        Assert.True(await shell.Presenter.SwitchToProjectAsync(Assert.Single(shell.State.SharedProjects).Id));
    }

    [Fact]
    public async Task On_a_joined_collective_project_a_task_taken_shows_on_the_teammates_board_and_one_is_tracked()
    {
        await using var bo = await Shell.StartAsync(stand);
        await using var shell = await Shell.StartAsync(stand);
        var asBo = await ShareAsync(bo, shell);
        // Bo writes both tasks and the claim before the other account has even accepted.
        string free = (await asBo(WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, "Free", "", "")!))!;
        string held = (await asBo(WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), WorkLane.Backlog, "Bo's", "", "")!))!;
        await asBo(WorkspaceCommand.ForClaimWorkItem(WorkspaceCommand.NewCommandId(), held));
        CollectiveCapsulePresentation? Capsule(ShellState state, string id) =>
            BoardPresentation.For(state).Columns.SelectMany(column => column.ActiveCards).FirstOrDefault(card => card.Id == id)?.Collective;

        // The tasks Bo wrote before the invitation was accepted show with their capsules.
        await JoinAsync(shell);
        shell.Presenter.SelectCard(free);
        await shell.Until(state => Capsule(state, free) is { MayTake: true } && Capsule(state, held) is { IsTeammateOwned: true }, 90);
        await shell.Presenter.TakeTaskAsync();
        string me = shell.State.Auth.CurrentSession!.User.Email;
        // The take must reach Bo's own board, where the task shows as owned by a teammate labelled
        // with this account's email.
        await bo.Until(state => Capsule(state, free) is { IsTeammateOwned: true, Label: var who } && who == me, 90);

        shell.Presenter.SelectCard(held);
        await shell.Until(state => state.SelectedTaskIsContext, 90);
        await shell.Presenter.SetContextTrackingAsync(true);
        Assert.Contains(held, shell.State.TrackedContextIds);
    }

    [Fact]
    public async Task A_task_made_before_the_shared_board_arrives_waits_for_it()
    {
        await using var shell = await Shell.StartAsync(stand);
        await AccountTests.ShareP1Async(shell);
        // Right after sharing, no shared board has arrived yet.
        Assert.Null(shell.State.SharedBoard);
        shell.Presenter.OpenCreator(WorkLane.Backlog);
        shell.Presenter.EditCreatorText("Ship", string.Empty);
        await shell.Presenter.SubmitCreatorAsync();
        // The submit made before the shared board arrives writes nothing to the host's board.
        Assert.Empty(Assert.IsType<HostCondition.Ready>(await shell.Session.ReadBoardAsync()).Board.Columns.SelectMany(column => column.ActiveItems));

        await shell.Until(state => state.EditsGoToSharedBoard, 90);
        // Submitting again once edits go to the shared board writes the task that was waiting in
        // the creator.
        await shell.Presenter.SubmitCreatorAsync();
        await shell.Until(state => state.SharedBoard!.Any(column => column.ActiveItems.Any(card => card.Title == "Ship")), 90);
    }

    [Fact]
    public void An_owed_draft_commits_by_its_timing_and_is_held_when_its_board_goes()
    {
        var draft = new TaskEditDraft("item-1", new TextRun(new TaskEditorText("Old", ""), "New", null, [], []), DateTimeOffset.UnixEpoch);
        var owing = ShellState.Initial with { Draft = draft, DraftOwes = true, SelectedCardId = "item-1" };
        // An owed draft for the selected item commits after the given delay.
        Assert.Equal(new CommitTiming.After("item-1", TimeSpan.FromSeconds(1)), CommitTiming.For(owing, TimeSpan.FromSeconds(1)));
        // A selection that moved to another item makes the commit due now. A draft that owes
        // nothing has nothing to commit.
        Assert.Same(CommitTiming.Now.Instance, CommitTiming.For(owing with { SelectedCardId = "item-2" }, TimeSpan.FromSeconds(1)));
        Assert.Same(CommitTiming.Nothing.Instance, CommitTiming.For(owing with { DraftOwes = false }, TimeSpan.FromSeconds(1)));

        // Holding clears the draft and its owed flag, and keeps the new text as a held edit keyed
        // by two empty strings and the item id.
        var held = owing.HoldingDraft(DateTimeOffset.UnixEpoch);
        Assert.Equal((null, false), (held.Draft, held.DraftOwes));
        Assert.Equal((new HeldEditKey("", "", "item-1"), new TaskEditorText("New", "")), (Assert.Single(held.HeldEdits).Key, held.HeldEdits[0].Text));
        // A draft that owes nothing leaves no held edit.
        Assert.Empty((owing with { DraftOwes = false }).HoldingDraft(DateTimeOffset.UnixEpoch).HeldEdits);
    }
}
