/*
 * Runs the Projects side of the shell presenter: switching projects, the new-project sheet (local,
 * or shared with agent reporting and Sprint One), creating and binding shared projects, the
 * Projects pane's writes, and reading workspaces, teams and plan. Each step builds a new immutable
 * State and hands it to Replace; async steps read State again after each await instead of holding
 * an older copy. Reads that can outlive a sign-in change capture _accountGeneration first and drop
 * their answer if it moved, and workspace and plan reads also carry a fetch-attempt number. A
 * shared creation is guarded by _sharedCreating, and _sharedIntent is kept between tries so a
 * retry of the same request carries the same client creation id. Billing checkout is watched by a
 * polling loop that re-reads the plan until the team reads as paid or the poll limit passes.
 */
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// Projects: switching, creating, renaming, the Projects pane's writes, workspaces, teams and plan.
public sealed partial class ShellPresenter
{
    private bool _transitionInFlight;
    private int _projectsRevision;
    private int _teamsRevision;
    private bool _teamsFlagAwaitsFetch;
    private bool _projectOpened;
    private bool _seedSent;
    private bool _introductionSeedAttempted;
    private bool _introductionEntryRouted;
    private IWorkspaceWritesClient? _workspaceWrites;
    private ITeamWritesClient? _teamWrites;
    /// <summary>
    /// Compares case-insensitively, so two labels that differ only in letter case count as the same
    /// entry.
    /// </summary>
    private readonly HashSet<string> _workspaceLabelsAsked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>A shared-project creation is running; a second one is refused as busy.</summary>
    private bool _sharedCreating;

    /// <summary>The last creation that keeps its intent, so asking again sends the same creation id.</summary>
    private PendingSharedProjectCreation? _sharedIntent;

    /// <summary>The signed-in viewer of the Projects pane.</summary>
    private Guid? ProjectsViewer => State.Auth.CurrentSession?.User.Id;

    /// <summary>Opens or closes the project switcher.</summary>
    public void ShowSwitcher(bool shown) => Replace(State.SwitcherShown(shown));

    /// <summary>The switcher's retry: the catalog starts again.</summary>
    public Task RetryCatalogAsync() => _catalog.StartAsync();

    /// <summary>Renames the active project in the catalog; a refusal shows under the sidebar's name.</summary>
    public async Task RenameProjectAsync(string name)
    {
        // A null name becomes empty, so a null or all-blank name ends at the next check.
        var trimmed = WelsabexText.Trimmed(name ?? string.Empty);
        // No rename while a switch is pending, with no active project, or with an empty trimmed
        // name.
        if (State.SwitchTarget is not null || State.ActiveProjectId is not { } projectId || trimmed.Length == 0)
        {
            return;
        }

        // Clears any earlier refusal before the await, so an old refusal does not stay on screen
        // while this rename runs.
        Replace(State.WithRenameRefusal(null));
        // The project id is captured before the await, so a refusal stays tied to the project that
        // was renamed even if the active project changes meanwhile.
        var outcome = await _catalog.RenameProjectAsync(projectId, trimmed).ConfigureAwait(true);
        // Success replaces the catalog with the returned snapshot; a refusal is stored with the
        // project id and shown through FailurePresentation.
        Replace(outcome.Match(
            snapshot => State.WithCatalog(new CatalogCondition.Ready(snapshot.Catalog)),
            error => State.WithRenameRefusal(new ProjectRenameRefusal(projectId, FailurePresentation.For(error)))));
    }

    public void DismissRenameRefusal() => Replace(State.WithRenameRefusal(null));

    // MARK: - The new-project sheet

    /// <summary>Opens the new-project sheet: a shared project for a signed-in account when asked, else one on this computer.</summary>
    public void OpenNewProjectSheet(bool shared = false)
    {
        // Only one sheet at a time: opening while a sheet is already shown does nothing.
        if (State.NewProjectSheet is not null)
        {
            return;
        }

        // A shared sheet needs all three: the caller asked for it, a session exists and a
        // WorkspaceCreate client is present; if any is missing the sheet opens as a local one
        // without saying so.
        var isShared = shared && State.Auth.CurrentSession is not null && WorkspaceCreate is not null;
        // The switcher closes as the sheet opens. The demo is offered only when signed in, the
        // catalog is Ready and no project has an Introduction; an empty project list also passes
        // the All check, so the demo is offered there too.
        Replace(State.SwitcherShown(false) with
        {
            NewProjectSheet = new NewProjectSheetState
            {
                IsShared = isShared,
                OffersDemo = State.Auth.CurrentSession is not null && State.Catalog is CatalogCondition.Ready ready
                    && ready.Catalog.Projects.All(project => project.Introduction is null),
            },
        });
    }

    /// <summary>Closes the sheet, unless its create is under way.</summary>
    public void DismissNewProjectSheet()
    {
        // The sheet cannot close while a create is running, either the plain IsWorking flag or the
        // agents step being Working.
        if (State.NewProjectSheet is { IsWorking: false } sheet && sheet.Agents.Step is not NewProjectAgentsStep.Working)
        {
            // A graduation prompt shown with the sheet goes away with it.
            Replace(State with { NewProjectSheet = null, GraduationPrompt = null });
        }
    }

    /// <summary>The sheet's "Work with AI agents" toggle, offered for a shared project.</summary>
    public void SetNewProjectAgents(bool useWithAgents) => ChangeSheetAgents(agents => agents with
    {
        UseWithAgents = useWithAgents,
        Sprint = useWithAgents ? agents.Sprint : null,
        SprintNote = useWithAgents ? agents.SprintNote : null,
    });

    /// <summary>The sheet's "Work in sprints" toggle: Sprint One is drafted from this device's day.</summary>
    public void SetNewProjectSprints(bool worksInSprints)
    {
        // Fresh can answer null for this device's day; the note below then tells the person why no
        // Sprint One was drafted.
        var draft = worksInSprints ? SprintOneDraft.Fresh(DeviceDay.From(Time), string.Empty, 0) : null;
        // Sprints only change while agents are on; with UseWithAgents off the toggle leaves the
        // agents state as it was.
        ChangeSheetAgents(agents => agents.UseWithAgents ? agents with
        {
            Sprint = draft,
            SprintNote = worksInSprints && draft is null
                ? "This device’s time zone isn’t one Welsabex knows, so Sprint One can’t be drafted."
                : null,
        } : agents);
    }

    /// <summary>
    /// Each sprint edit goes through ChangeSheetSprint, so it only applies to a shared, idle sheet
    /// that already has a Sprint draft; a null goal or impact is stored as empty text.
    /// </summary>
    public void ChangeNewProjectSprintGoal(string goal) => ChangeSheetSprint(draft => draft.WithGoal(goal ?? string.Empty));

    public void ChangeNewProjectSprintImpact(string impact) => ChangeSheetSprint(draft => draft.WithImpact(impact ?? string.Empty));

    public void ChangeNewProjectSprintDates(DateOnly starts, DateOnly ends) =>
        ChangeSheetSprint(draft => draft with { Starts = starts, Ends = ends });

    public void ChooseNewProjectSprintPreset(SprintPreset preset) =>
        ChangeSheetSprint(draft => draft.WithPreset(preset, DeviceDay.From(Time)));

    public void TickNewProjectUnfinishedTasks(bool carried) => ChangeSheetSprint(draft => draft with { WithUnfinishedTasks = carried });

    /// <summary>The agents confirmation was declined: the form is back.</summary>
    public void CancelNewProjectAgents()
    {
        // Only a Confirming step goes back to Editing; from any other step the cancel does
        // nothing.
        if (State.NewProjectSheet?.Agents.Step is NewProjectAgentsStep.Confirming)
        {
            ChangeSheetAgents(agents => agents.At(NewProjectAgentsStep.Editing.Instance));
        }
    }

    /// <summary>The agents confirmation was accepted: the shared project is made with reporting on.</summary>
    public Task ConfirmNewProjectAgentsAsync() =>
        State.NewProjectSheet?.Agents.Step is NewProjectAgentsStep.Confirming confirming
            ? CreateSharedFromSheetAsync(confirming.Name, withAgents: true)
            : Task.CompletedTask;

    /// <summary>Creates a project from the new-project sheet: local, or shared with its options.</summary>
    public Task CreateProjectAsync(string name)
    {
        // No sheet means nothing to create.
        if (State.NewProjectSheet is not { } sheet)
        {
            return Task.CompletedTask;
        }

        // A null name becomes empty, and the trimmed name is what the confirmation step and the
        // create both use.
        var trimmed = WelsabexText.Trimmed(name ?? string.Empty);
        var step = sheet.Agents.Step;
        // CanCreate is given the trimmed name, whether a create is already busy, and whether a
        // project was already made without reporting or without Sprint One.
        var canCreate = CreateProjectRules.CanCreate(
            trimmed,
            sheet.IsWorking || step is NewProjectAgentsStep.Working,
            step is NewProjectAgentsStep.CreatedWithoutReporting or NewProjectAgentsStep.CreatedWithoutSprint);
        // A shared sheet with agents first stops at Confirming with the name;
        // ConfirmNewProjectAgentsAsync later creates it from that stored name, so this call only
        // makes the project when no confirmation is asked.
        switch (CreateProjectRules.Request(canCreate, sheet.IsShared && sheet.Agents.UseWithAgents))
        {
            case CreateProjectRequest.Nothing:
                return Task.CompletedTask;
            case CreateProjectRequest.ConfirmAgents:
                ChangeSheetAgents(agents => agents.At(new NewProjectAgentsStep.Confirming(trimmed)));
                return Task.CompletedTask;
        }

        // A sheet that graduates an introduction leaves it through LeaveIntroductionForAsync;
        // otherwise the sheet's IsShared flag picks the shared or the local path.
        return sheet.Graduates is { } intent ? LeaveIntroductionForAsync(trimmed, intent)
            : sheet.IsShared ? CreateSharedFromSheetAsync(trimmed, withAgents: false)
            : CreateLocalProjectAsync(trimmed);
    }

    private async Task CreateLocalProjectAsync(string name)
    {
        // IsWorking stops a second create and stops the sheet from being dismissed until this one
        // settles.
        ChangeSheet(sheet => sheet with { IsWorking = true, Failure = null });
        // The id is a fresh GUID in "D" form, 36 characters with hyphens, made on this computer.
        var projectId = NewProjectId();
        // The catalog is not asked to make the project active; the switch below does that, so the
        // usual switch steps still run.
        var outcome = await _catalog.CreateProjectAsync(projectId, name, makeActive: false).ConfigureAwait(true);
        // On refusal the sheet stays open, no longer working, with the failure shown in it.
        if (outcome is CatalogOutcome.Refused refused)
        {
            ChangeSheet(sheet => sheet with { IsWorking = false, Failure = FailurePresentation.For(refused.Error) });
            return;
        }

        // Any outcome other than Refused is read as Applied here; the sheet closes before the
        // switch starts.
        Replace(State.WithCatalog(new CatalogCondition.Ready(((CatalogOutcome.Applied)outcome).Snapshot.Catalog)) with { NewProjectSheet = null });
        await SwitchToProjectAsync(projectId).ConfigureAwait(true);
    }

    /// <summary>
    /// Makes the sheet's shared project; with agents, turns reporting on and starts Sprint One when
    /// drafted. A project made without them stays, and the sheet says what it lacks.
    /// </summary>
    private async Task CreateSharedFromSheetAsync(string name, bool withAgents)
    {
        // With agents the step moves to Working with the name; without them only the working flag
        // and cleared failure change.
        ChangeSheet(sheet => sheet with
        {
            IsWorking = true,
            Failure = null,
            Agents = withAgents ? sheet.Agents.At(new NewProjectAgentsStep.Working(name)) : sheet.Agents,
        });
        // The sheet's shared projects are always made as personal boards.
        var created = await CreateSharedProjectAsync(name, SharedBoardMode.Personal).ConfigureAwait(true);
        if (created is SharedProjectCreationOutcome.Failed failed)
        {
            // A failed create is reported where the person is looking: the agents step turns
            // NotCreated with the message, or the plain sheet shows a create failure.
            ChangeSheet(sheet => withAgents
                ? sheet with { IsWorking = false, Agents = sheet.Agents.At(new NewProjectAgentsStep.NotCreated(name, failed.Message)) }
                : sheet with { IsWorking = false, Failure = CreateFailure(failed.Message) });
            return;
        }

        // Not Failed here means Created, which carries the workspace and server project ids used
        // below.
        var saved = (SharedProjectCreationOutcome.Created)created;
        // Stays null when everything asked for succeeded, which closes the sheet below.
        NewProjectAgentsStep? without = null;
        if (withAgents)
        {
            // A non-null line from EnableReportingAsync means reporting was not turned on; the
            // project stays, and Sprint One is not tried.
            if (await EnableReportingAsync(saved.WorkspaceId, saved.ServerProjectId).ConfigureAwait(true) is { } line)
            {
                without = new NewProjectAgentsStep.CreatedWithoutReporting(name, saved.WorkspaceId, line);
            }
            else if (State.NewProjectSheet?.Agents is { WorksInSprints: true, Sprint: { } draft }
                && await StartSprintOneAsync(saved, draft).ConfigureAwait(true) is { } problem)
            {
                // The sprint draft is read from the sheet after the awaits, so Sprint One only
                // starts if the sheet is still open with sprints on and a draft; a returned
                // problem keeps the project and records what it lacks.
                without = new NewProjectAgentsStep.CreatedWithoutSprint(name, saved.WorkspaceId, problem);
            }
        }

        // A full success closes the sheet; a partial one reopens the form with the lacking step,
        // unless the sheet was closed meanwhile, in which case it stays closed.
        Replace(without is null
            ? State with { NewProjectSheet = null }
            : State with { NewProjectSheet = State.NewProjectSheet is { } sheet ? sheet with { IsWorking = false, Agents = sheet.Agents.At(without) } : null });
    }

    /// <summary>Turns sprints on for the new project with its Sprint One; answers why it could not, or null.</summary>
    private async Task<string?> StartSprintOneAsync(SharedProjectCreationOutcome.Created project, SprintOneDraft draft)
    {
        // The draft is checked against this device's day; ToStart answers either a start or the
        // reason there is none.
        var (start, problem) = draft.ToStart(DeviceDay.From(Time));
        // A missing start, Brief client or API url all end here; the draft's own problem wins over
        // the general sentence.
        if (start is null || Brief is not { } client || _appliedApiBaseUrl is not { } url)
        {
            return problem ?? "Sprint One could not be started here.";
        }

        try
        {
            // The write turns sprints on and carries Sprint One's start in one settings call under
            // a new command id, with a token supplied by WithBriefTokenAsync.
            await WithBriefTokenAsync(token => client.WriteSettingsAsync(url, token, project.WorkspaceId, project.ServerProjectId,
                NewCommandId(), new BriefSettingsWrite { WorksInSprints = true, Start = start })).ConfigureAwait(true);
            // Resetting the brief to NotAsked makes it be read again with sprints on; the sprint
            // board is refreshed after it.
            Replace(State with { BoardBrief = BoardBriefRead.NotAsked.Instance });
            RefreshSprintBoard();
            // Null tells CreateSharedFromSheetAsync that Sprint One started.
            return null;
        }
        catch (SharedApiException error)
        {
            // API refusals become the brief's refusal sentence; auth failures below give their own
            // message, and other exceptions are not caught here.
            return BriefRefusal.From(error).Message;
        }
        catch (AuthException error)
        {
            return error.Message;
        }
    }

    /// <summary>
    /// With no sheet open, changes are dropped rather than opening one.
    /// </summary>
    private void ChangeSheet(Func<NewProjectSheetState, NewProjectSheetState> change)
    {
        if (State.NewProjectSheet is { } sheet)
        {
            Replace(State with { NewProjectSheet = change(sheet) });
        }
    }

    /// <summary>
    /// Agents settings only change on a shared sheet that is not working, so the options cannot
    /// shift under a running create.
    /// </summary>
    private void ChangeSheetAgents(Func<NewProjectAgents, NewProjectAgents> change) =>
        ChangeSheet(sheet => sheet.IsShared && !sheet.IsWorking ? sheet with { Agents = change(sheet.Agents) } : sheet);

    /// <summary>
    /// Sprint edits need an existing draft; with no draft the agents state is left as it was.
    /// </summary>
    private void ChangeSheetSprint(Func<SprintOneDraft, SprintOneDraft> change) =>
        ChangeSheetAgents(agents => agents.Sprint is { } draft ? agents with { Sprint = change(draft) } : agents);

    /// <summary>
    /// Builds the sheet's failure for a plain shared create, with the server's sentence as the body
    /// and UsesHostWording set to false.
    /// </summary>
    private static FailurePresentation CreateFailure(string message) => new()
    {
        Title = "The project was not created",
        Body = message,
        UsesHostWording = false,
    };

    private static string NewProjectId() => Guid.NewGuid().ToString("D");

    // MARK: - Switching

    /// <summary>Leaves the project being switched away from: its board, selection, drafts and overlay.</summary>
    private void LeaveProject()
    {
        // The overlay is ended for a project switch before the project's state is cleared below.
        EndOverlay(OverlayEnd.ProjectSwitch);
        // Everything tied to the old project goes: the shared reply, the agents, the board, the
        // selection, the creating and draft state, a rename refusal, and the introduction tour is
        // set back to its start.
        Replace(State.WithSharedReply(SharedReply.None).AgentsLeft() with
        {
            Board = null,
            SelectedCardId = null,
            Creating = null,
            Draft = null,
            DraftOwes = false,
            DraftHandsBack = false,
            RenameRefusal = null,
            IntroductionTour = IntroductionTourState.Start,
            IntroductionLeaveFailure = null,
        });
    }

    /// <summary>The catalog opened the project: the workspace host follows it and the switch lands.</summary>
    private async Task<bool> CompleteProjectSwitchAsync(CatalogSnapshot snapshot, CatalogProject opened)
    {
        // The account generation is captured before the board read, so a sign-in change during it
        // can be seen afterwards.
        var generation = _accountGeneration;
        // The catalog snapshot is applied before the read, so the active project shown matches
        // what the host is serving.
        Replace(State.WithCatalog(new CatalogCondition.Ready(snapshot.Catalog)));
        // The project host serves the catalog's active project, so this read is the opened one's board.
        var host = await _session.ReadBoardAsync().ConfigureAwait(true);
        // The host reply is applied, and the switch target is cleared only if it still names this
        // project; a newer switch started meanwhile keeps its target.
        Replace(State.WithHost(host) with { SwitchTarget = State.SwitchTarget?.ProjectId == opened.Id ? null : State.SwitchTarget });
        // If the account changed while the board was read, the switch reports false and neither
        // the introduction nor a board read follows.
        if (generation != _accountGeneration)
        {
            return false;
        }

        // The introduction is followed first, then a board read is asked, and true tells the
        // caller the switch landed.
        await FollowIntroductionAsync().ConfigureAwait(true);
        RequestBoardRead();
        return true;
    }

    /// <summary>The catalog refused the switch: the failure shows and the switch ends.</summary>
    private Task<bool> FailProjectSwitchAsync(BoundaryError error, CatalogProject opened)
    {
        // Only a refusal for the project still being switched to is shown; a refusal for an older
        // target is dropped.
        if (State.SwitchTarget?.ProjectId == opened.Id)
        {
            Replace(State with { SwitchTarget = null, SwitchFailure = FailurePresentation.For(error) });
        }

        // A refused switch always answers false.
        return Task.FromResult(false);
    }

    /// <summary>Switches away from a shared project the account no longer holds.</summary>
    private async Task LeaveReleasedProjectAsync(string projectId)
    {
        // Nothing happens if the released project is no longer the active one.
        if (State.ActiveProjectId != projectId)
        {
            return;
        }

        // The overlay is ended as a released project before moving on.
        EndOverlay(OverlayEnd.ProjectReleased);
        // The first other catalog project that CanSwitchToProject allows is opened; if none
        // qualifies, no switch is made.
        if (State.Catalog is CatalogCondition.Ready ready
            && ready.Catalog.Projects.FirstOrDefault(project => project.Id != projectId && State.CanSwitchToProject(project.Id)) is { } next)
        {
            await SwitchToProjectAsync(next.Id).ConfigureAwait(true);
        }
    }

    // MARK: - Shared projects

    /// <summary>Creates a shared project with that name and mode, binds it here and switches to it.</summary>
    private async Task<SharedProjectCreationOutcome> CreateSharedProjectAsync(string name, SharedBoardMode mode)
    {
        // An empty start is what the server makes as a personal board.
        var parsed = SharedProjectRequest.Parse(name, mode == SharedBoardMode.EmptyStart ? SharedBoardMode.Personal : mode, null);
        // An invalid name or mode is refused before any client, session or busy check, with the
        // parser's message.
        if (parsed is SharedProjectRequestParse.Rejected rejected)
        {
            return new SharedProjectCreationOutcome.Failed(SharedProjectCreationFailure.InvalidRequest, rejected.Message);
        }

        // Not Rejected means Valid, whose Request is what gets sent.
        var request = ((SharedProjectRequestParse.Valid)parsed).Request;
        // The checks run in order: a missing client, sync loop or API url answers Unavailable,
        // then no session answers SignedOut, then a running creation answers Busy.
        if (WorkspaceCreate is not { } client || _syncLoop is null || _appliedApiBaseUrl is not { } url)
        {
            return CreationFailed(SharedProjectCreationFailure.Unavailable);
        }

        if (_auth is null || State.Auth.CurrentSession is null)
        {
            return CreationFailed(SharedProjectCreationFailure.SignedOut);
        }

        if (_sharedCreating)
        {
            return CreationFailed(SharedProjectCreationFailure.Busy);
        }

        // The flag is set before the first await and lowered in the finally block, so a thrown
        // exception still frees the next creation.
        _sharedCreating = true;
        var generation = _accountGeneration;
        try
        {
            // A kept intent is reused only when its Request equals this one: a failed try for a
            // name and a retry for the same name share one creation id, while a retry under a
            // different name gets a new Guid.
            var intent = _sharedIntent is { } kept && kept.Request == request
                ? kept
                : new PendingSharedProjectCreation(request, Guid.NewGuid());
            _sharedIntent = intent;
            // Settled drops the kept intent when the creation rules say the outcome clears it, so
            // the next request starts fresh.
            return Settled(await CreateAndBindAsync(client, url, intent, generation).ConfigureAwait(true));
        }
        finally
        {
            _sharedCreating = false;
        }
    }

    private async Task<SharedProjectCreationOutcome> CreateAndBindAsync(
        IWorkspaceCreateClient client, Uri url, PendingSharedProjectCreation intent, int generation)
    {
        AuthSession session;
        SharedWorkspaceWithProjects created;
        try
        {
            // The session and the create share one try block, so an auth failure in either one
            // maps through CaseForSession.
            session = (await _auth!.ValidSessionAsync(Time.GetUtcNow()).ConfigureAwait(true))!;
            var request = intent.Request;
            // The request carries the kept client creation id, the normalized name, the board mode
            // and any owner team.
            created = await client.CreateAsync(url, session.Tokens.AccessToken, new WorkspaceCreateRequest(
                intent.ClientCreationId, request.NormalizedName, request.BoardMode, request.OwnerTeamId)).ConfigureAwait(true);
        }
        catch (AuthException error)
        {
            return CreationFailed(SharedProjectCreationRules.CaseForSession(error.Error));
        }
        catch (SharedApiException error)
        {
            // API failures keep the server's own sentence for the message.
            return CreationFailed(SharedProjectCreationRules.CaseFor(error), error.Message);
        }

        // If the account changed during the create, nothing is bound here and the outcome is
        // Superseded.
        if (generation != _accountGeneration)
        {
            return CreationFailed(SharedProjectCreationFailure.Superseded);
        }

        // Only the first project in the reply is used; a reply with none is InvalidReply.
        if (created.Projects.FirstOrDefault() is not { } project)
        {
            return CreationFailed(SharedProjectCreationFailure.InvalidReply);
        }

        // The workspace list is re-read in the background before binding, since a new workspace
        // now exists.
        RequestWorkspacesFetch();
        // A project that cannot be bound on this computer fails as NotBound.
        if (await BindHereAsync(created.Workspace, project, session).ConfigureAwait(true) is not { } projectId)
        {
            return CreationFailed(SharedProjectCreationFailure.NotBound);
        }

        // Created carries the local project id, the workspace id and the server's project id; a
        // refused switch gives OpenRefused.
        return await SwitchToProjectAsync(projectId).ConfigureAwait(true)
            ? new SharedProjectCreationOutcome.Created(projectId, created.Workspace.Id, project.Id)
            : CreationFailed(SharedProjectCreationFailure.OpenRefused);
    }

    /// <summary>
    /// Records a server project on this computer: bound by the sync host, then a catalog project under
    /// the id the server keeps for it. Answers the local id, or null when it could not be bound.
    /// </summary>
    private async Task<string?> BindHereAsync(SharedWorkspaceSummary workspace, SharedWorkspaceProjectSummary project, AuthSession session)
    {
        // The local id is the server's stored ClientProjectId when it is non-empty, else the
        // server project id in "D" form.
        var projectId = project.ClientProjectId is { Length: > 0 } local ? local : project.Id.ToString("D");
        // The sync host binds with the access token and the user id as text, under the workspace
        // id, server project id and local id.
        var bound = await _syncLoop!.Session.BindAsync(
            new SyncCredential(session.Tokens.AccessToken, session.User.Id.ToString()),
            workspace.Id.ToString("D"), project.Id.ToString("D"), projectId).ConfigureAwait(true);
        // The bind counts only when it was applied and the returned projection lists the local id.
        if (bound is not SyncOutcome.Applied applied || applied.Projection.Projects.All(binding => binding.Id != projectId))
        {
            return null;
        }

        // The shared bindings in State are replaced with the projection before the catalog is
        // looked at.
        Replace(State.WithSharedProjects(applied.Projection.Projects));
        // A project already in the catalog under this id is not made again.
        if (State.Catalog is CatalogCondition.Ready ready && ready.Catalog.Projects.Any(each => each.Id == projectId))
        {
            return projectId;
        }

        // The catalog project takes the workspace's name and is not made active; the caller
        // switches to it.
        var made = await _catalog.CreateProjectAsync(projectId, workspace.Name, makeActive: false).ConfigureAwait(true);
        if (made is not CatalogOutcome.Applied recorded)
        {
            return null;
        }

        // The catalog snapshot from the create is applied before the id is returned.
        Replace(State.WithCatalog(new CatalogCondition.Ready(recorded.Snapshot.Catalog)));
        return projectId;
    }

    private SharedProjectCreationOutcome Settled(SharedProjectCreationOutcome outcome)
    {
        if (SharedProjectCreationRules.ClearsIntent(outcome))
        {
            _sharedIntent = null;
        }

        return outcome;
    }

    /// <summary>
    /// The message comes from the creation rules for the failure and any server sentence, which
    /// defaults to empty.
    /// </summary>
    private static SharedProjectCreationOutcome.Failed CreationFailed(SharedProjectCreationFailure failure, string serverSentence = "") =>
        new(failure, SharedProjectCreationRules.MessageFor(failure, serverSentence));

    /// <summary>The sync host reads the account's projects again after a write changed them.</summary>
    private Task RereadSyncAfterWriteAsync()
    {
        // With no sync loop nothing is re-read; the refresh itself runs on the sync loop's side.
        _syncLoop?.RequestProjectRefresh();
        // Only a shared board can have changed with the account's projects; a local one is not read again.
        if (State.ShowsSharedReads)
        {
            RequestBoardRead();
        }

        // Nothing is awaited here, so the task is already complete.
        return Task.CompletedTask;
    }

    /// <summary>Reads the account's shared workspaces and the project invitations addressed to it.</summary>
    private async Task RefreshWorkspacesAsync()
    {
        // Needs a workspaces client, auth, an applied API url and a session; without any of them
        // nothing is read and the state is left as it was.
        if (Workspaces is not { } client || _auth is null || _appliedApiBaseUrl is not { } url || State.Auth.CurrentSession is null)
        {
            return;
        }

        // The attempt number is the stored one plus one, stored at once with IsRefreshing so a
        // later fetch can be told from this one.
        var generation = _accountGeneration;
        var attempt = State.Workspaces.FetchAttempt + 1;
        Replace(State with { Workspaces = State.Workspaces with { IsRefreshing = true, FetchAttempt = attempt } });
        WorkspacesState next;
        try
        {
            // One access token serves both the workspace list and the invitation list.
            var token = (await _auth.ValidSessionAsync(Time.GetUtcNow()).ConfigureAwait(true))!.Tokens.AccessToken;
            var listed = await client.ListWorkspacesAsync(url, token).ConfigureAwait(true);
            // Without an invitations client the invitation list is empty.
            IReadOnlyList<PendingProjectInvite> invitations = Invitations is { } inbox
                ? await inbox.ListPendingProjectInvitesAsync(url, token).ConfigureAwait(true)
                : [];
            next = State.Workspaces with { Workspaces = listed, Invitations = invitations, IsRefreshing = false, Error = null };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // API errors show their own message; any other failure, an auth failure among them,
            // shows the session-required line.
            next = State.Workspaces with { IsRefreshing = false, Error = error is SharedApiException ? error.Message : TeamsCopy.SessionRequired };
        }

        // An answer for another account is dropped; a current one still passes through
        // IfWorkspacesFetchCurrent with this attempt number.
        if (generation == _accountGeneration)
        {
            Replace(IfWorkspacesFetchCurrent(State with { Workspaces = next }, attempt));
        }
    }

    /// <summary>
    /// Starts the read without waiting for it.
    /// </summary>
    private void RequestWorkspacesFetch() => _ = RefreshWorkspacesAsync();

    /// <summary>What a Settings tab shows of the account: its workspaces, then its teams and plan.</summary>
    private async Task ReadAccountTabAsync(SettingsTab tab)
    {
        // Workspaces are read before the plan because the plan rows count projects from
        // State.Workspaces at the moment the plan is built.
        if (tab is SettingsTab.Projects or SettingsTab.Teams or SettingsTab.Plan)
        {
            await RefreshWorkspacesAsync().ConfigureAwait(true);
            await RefreshPlanAsync().ConfigureAwait(true);
        }

        // Only the Projects tab also reads agent reporting.
        if (tab is SettingsTab.Projects)
        {
            await ReadAgentReportingAsync().ConfigureAwait(true);
        }
    }

    // MARK: - The Projects pane

    /// <summary>The Projects pane's row selection; an open action panel closes.</summary>
    public void SelectProjectsRow(ProjectsPaneSelection selection) =>
        Replace(State with { ProjectsPane = State.ProjectsPane with { Selection = selection, Pending = null } });

    /// <summary>A project's menu action: Switch and Restore act at once; the others open their panel.</summary>
    public Task ChooseProjectActionAsync(Guid workspaceId, ProjectMenuActionKind kind)
    {
        switch (kind)
        {
            case ProjectMenuActionKind.Switch:
                // The binding is found by parsing its WorkspaceId as a Guid; a value that does not
                // parse or a workspace not bound here does nothing.
                return State.SharedProjects.FirstOrDefault(binding => Guid.TryParse(binding.WorkspaceId, out var id) && id == workspaceId) is { } bound
                    ? SwitchToProjectAsync(bound.Id)
                    : Task.CompletedTask;
            case ProjectMenuActionKind.Restore:
                return RestoreProjectAsync(workspaceId);
            // These four open a confirmation panel; while the pane is working the choice is
            // ignored.
            case ProjectMenuActionKind.Delete or ProjectMenuActionKind.Leave or ProjectMenuActionKind.Transfer or ProjectMenuActionKind.Move:
                if (!State.ProjectsPane.IsWorking)
                {
                    Replace(State with { ProjectsPane = State.ProjectsPane with { Pending = new ProjectPendingAction(workspaceId, kind) } });
                }

                break;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// With nothing pending, the state is handed back unchanged.
    /// </summary>
    public void CancelProjectAction() =>
        Replace(State.ProjectsPane.Pending is null ? State : State with { ProjectsPane = State.ProjectsPane with { Pending = null } });

    /// <summary>Confirms the open panel's action; Transfer names the new owner and Move the team.</summary>
    public Task ConfirmProjectActionAsync(Guid? choice = null)
    {
        // Confirm with no open panel does nothing.
        if (State.ProjectsPane.Pending is not { } pending)
        {
            return Task.CompletedTask;
        }

        var workspace = pending.WorkspaceId;
        // Transfer needs the new owner and Move needs the team in choice; with choice null either
        // falls to the last arm and nothing is written. Delete and Leave release the project, and
        // Move re-reads teams.
        return (pending.Kind, choice) switch
        {
            (ProjectMenuActionKind.Delete, _) => WriteProjectAsync(workspace,
                (client, url, token) => client.DeleteAsync(url, token, workspace),
                $"Deleted. You can restore it within {WorkspaceActionRules.RetentionPhrase}.", releasesProject: true),
            (ProjectMenuActionKind.Leave, _) => WriteProjectAsync(workspace,
                (client, url, token) => client.LeaveAsync(url, token, workspace), "You left the project.", releasesProject: true),
            (ProjectMenuActionKind.Transfer, { } owner) => WriteProjectAsync(workspace,
                (client, url, token) => client.TransferOwnershipAsync(url, token, workspace, owner, leave: false), "Ownership transferred."),
            (ProjectMenuActionKind.Move, { } team) => WriteProjectAsync(workspace,
                (client, url, token) => client.MoveOwnerAsync(url, token, workspace, team, confirmAttachmentDeletion: true),
                "Moved to the team.", rereadsTeams: true),
            _ => Task.CompletedTask,
        };
    }

    /// <summary>
    /// Restore goes straight to the write with no panel, and does not release the project.
    /// </summary>
    public Task RestoreProjectAsync(Guid workspaceId) =>
        WriteProjectAsync(workspaceId, (client, url, token) => client.RestoreAsync(url, token, workspaceId), "Restored.");

    /// <summary>The invite field of a project's card; an address needs an @ sign.</summary>
    public Task InviteToProjectAsync(Guid workspaceId, string email)
    {
        // A null address becomes empty; CanSendInvite also refuses while the pane is working.
        var address = WelsabexText.Trimmed(email ?? string.Empty);
        return ProjectDetailRules.CanSendInvite(address, State.ProjectsPane.IsWorking)
            ? WriteProjectAsync(workspaceId, (client, url, token) => client.InviteAsync(url, token, workspaceId, address), TeamsCopy.InviteSent)
            : Task.CompletedTask;
    }

    /// <summary>Accepts a project invitation; the project is then bound here and selected in the pane.</summary>
    public Task AcceptProjectInvitationAsync(Guid inviteId)
    {
        // Needs an invitations client and an invitation with this id in the current list;
        // otherwise nothing happens.
        if (Invitations is not { } inbox || State.Workspaces.Invitations.FirstOrDefault(invite => invite.Id == inviteId) is not { } invitation)
        {
            return Task.CompletedTask;
        }

        return WriteProjectsAsync(
            invitation.WorkspaceId,
            async (_, url, token) =>
            {
                // After accepting, the first project in the reply is bound here when the sync
                // loop, auth and a session are all there; the bind result is not checked, so the
                // join still reports success if binding fails.
                var accepted = await inbox.AcceptProjectInviteAsync(url, token, inviteId).ConfigureAwait(true);
                if (_syncLoop is not null && _auth is not null && accepted.Projects.FirstOrDefault() is { } project
                    && await _auth.ValidSessionAsync(Time.GetUtcNow()).ConfigureAwait(true) is { } session)
                {
                    await BindHereAsync(accepted.Workspace, project, session).ConfigureAwait(true);
                }

                // The accepted reply feeds the success update, which shows the join line and
                // selects the project in the pane.
                return accepted;
            },
            (pane, accepted) => pane.WithMessage(accepted.Workspace.Id, new ProjectCardMessage("You joined the project.", false)) with
            {
                Selection = new ProjectsPaneSelection.Project(accepted.Workspace.Id),
            },
            (pane, error) => pane.WithMessage(invitation.WorkspaceId, new ProjectCardMessage(error.Message, true)),
            releasesProject: false,
            rereadsTeams: false);
    }

    /// <summary>One write of a project's card: its line says what happened, and the panel closes.</summary>
    private Task WriteProjectAsync(
        Guid workspaceId,
        Func<IWorkspaceWritesClient, Uri, string, Task> write,
        string done,
        bool releasesProject = false,
        bool rereadsTeams = false) =>
        WriteProjectsAsync(
            workspaceId,
            async (client, url, token) =>
            {
                // The write has no result of its own, so true stands in as the success value for
                // WriteProjectsAsync.
                await write(client, url, token).ConfigureAwait(true);
                return true;
            },
            (pane, _) => pane.WithMessage(workspaceId, new ProjectCardMessage(done, false)) with { Pending = null },
            (pane, error) => pane.WithMessage(workspaceId, new ProjectCardMessage(error.Message, true)) with { Pending = null },
            releasesProject,
            rereadsTeams);

    /// <summary>Lowers the Projects pane's working flag.</summary>
    private void LowerProjectsFlag()
    {
        // State is only replaced when the flag is actually set.
        if (State.ProjectsPane.IsWorking)
        {
            Replace(State with { ProjectsPane = State.ProjectsPane with { IsWorking = false } });
        }
    }

    // MARK: - Teams and plan

    /// <summary>Runs one team write (<see cref="WriteTeamsAsync"/>), clearing what <paramref name="before"/> clears first.</summary>
    private Task RunTeamWriteAsync(
        Func<ITeamWritesClient, Uri, string, Task> write,
        Func<TeamsPaneState, TeamsPaneState> succeeded,
        Func<TeamsPaneState, string, TeamsPaneState> failed,
        Func<TeamsPaneState, TeamsPaneState> before) =>
        WriteTeamsAsync(before, write, succeeded, failed);

    /// <summary>Reads the viewer's teams and each project's plan.</summary>
    public async Task RefreshPlanAsync()
    {
        // Same preconditions as the workspace read, with the Teams client in place of the
        // workspaces one.
        if (Teams is not { } client || _auth is null || _appliedApiBaseUrl is not { } url || State.Auth.CurrentSession is null)
        {
            return;
        }

        // Generation and attempt are captured before the await; the attempt is stored together
        // with IsRefreshing.
        var generation = _accountGeneration;
        var attempt = State.Plan.FetchAttempt + 1;
        Replace(State with { Plan = State.Plan with { IsRefreshing = true, FetchAttempt = attempt } });
        PlanState plan;
        try
        {
            var token = (await _auth.ValidSessionAsync(Time.GetUtcNow()).ConfigureAwait(true))!.Tokens.AccessToken;
            var teams = await client.ListTeamsAsync(url, token).ConfigureAwait(true);
            // Rows are built from the workspaces in State now, and the billing poll is updated
            // from the new team list.
            plan = State.Plan with
            {
                Teams = teams,
                Rows = PlanRows(teams, State.Workspaces.Workspaces, url),
                HasLoaded = true,
                Error = null,
                Poll = PollAfter(State.Plan.Poll, teams),
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Auth failures show the session-required line; any other failure shows the
            // unavailable line, and earlier teams and rows stay.
            plan = State.Plan with { Error = error is AuthException ? TeamsCopy.SessionRequired : TeamsCopy.UnavailableLine };
        }

        // An answer for another account is dropped; the fetch still ends.
        plan = generation == _accountGeneration ? plan : State.Plan;
        // IsRefreshing is lowered in every case, even when the answer belonged to another account
        // and the old plan was kept.
        Replace(IfPlanFetchCurrent(State with { Plan = plan with { IsRefreshing = false } }, attempt));
        SettleTeamsFlagAfterPlanFetch();
    }

    /// <summary>The plan rows: the viewer's own projects, then one per team, each as billing answers it.</summary>
    private static IReadOnlyList<BillingOwnerPlanRow> PlanRows(
        IReadOnlyList<BillingTeam> teams, IReadOnlyList<SharedWorkspaceSummary> workspaces, Uri api) =>
    [
        new BillingOwnerPlanRow
        {
            // The personal row counts workspaces with no owner team that the viewer owns and that
            // are not deleted: of one owned, one not owned and one deleted personal workspace, it
            // counts 1. A team row counts every non-deleted workspace the team owns, whoever owns
            // it. BillingUrl is resolved against the API base, so a base path that ends in a slash
            // keeps its last segment and one without a slash has it replaced.
            Id = "personal",
            Title = WorkspaceBillingOwner.Personal.Instance.Title,
            Plan = WelsabexPlan.Free,
            ProjectCount = workspaces.Count(workspace => workspace.OwnerTeamId is null && workspace.ViewerIsOwner && workspace.DeletedAt is null),
            ViewerIsOwner = true,
            Detail = "Projects you own yourself are on Free.",
            State = BillingPlanState.PersonalFree,
            BuyYearLabel = string.Empty,
        },
        .. teams.Select(team => new BillingOwnerPlanRow
        {
            Id = team.Id.ToString("D"),
            TeamId = team.Id,
            Title = team.Name,
            Plan = team.IsPaid ? WelsabexPlan.Team : WelsabexPlan.Free,
            ProjectCount = workspaces.Count(workspace => workspace.OwnerTeamId == team.Id && workspace.DeletedAt is null),
            ViewerIsOwner = team.ViewerIsOwner,
            Detail = team.IsPaid ? "On the Team plan." : "On Free. The Team plan adds Momentum for every project the team owns.",
            State = team.IsPaid ? BillingPlanState.TeamPaid : BillingPlanState.TeamFree,
            BillingUrl = new Uri(api, $"billing/teams/{team.Id:D}"),
            CanManageBilling = team.ViewerIsOwner,
            BuyYearLabel = "Buy 12 more months",
        }),
    ];

    /// <summary>A watched checkout ends once its team reads as paid.</summary>
    private static BillingPollState PollAfter(BillingPollState poll, IReadOnlyList<BillingTeam> teams)
    {
        // True only when the new team list holds this team marked paid.
        bool Paid(Guid teamId) => teams.Any(team => team.Id == teamId && team.IsPaid);
        // An idle poll stays idle; a polling or timed-out poll becomes Idle once its team reads as
        // paid, so a timed-out watch can still clear on a later plan read.
        return poll.Match<BillingPollState>(
            idle => idle,
            polling => Paid(polling.TeamId) ? BillingPollState.Idle.Instance : polling,
            timedOut => Paid(timedOut.TeamId) ? BillingPollState.Idle.Instance : timedOut);
    }

    /// <summary>Opens the team's billing page in the browser and watches for the payment.</summary>
    public async Task OpenBillingAsync(Guid teamId)
    {
        // Needs an opener, a plan row for the team that offers billing controls and has a billing
        // url, and a browser open that succeeded.
        if (_opener is null
            || State.Plan.Rows.FirstOrDefault(row => row.TeamId == teamId) is not { OffersBillingControls: true, BillingUrl: { } url }
            || !await _opener.OpenAsync(url).ConfigureAwait(true))
        {
            return;
        }

        // The start time is stored in the Polling state and passed to the watcher, which uses it
        // both for the limit and to know the poll is still its own.
        var since = Time.GetUtcNow();
        Replace(State with { Plan = State.Plan with { Poll = new BillingPollState.Polling(teamId, since) } });
        _ = WatchForPaymentAsync(teamId, since);
    }

    /// <summary>Reads the plan at the poll's cadence until the payment shows or the poll's limit passes.</summary>
    private async Task WatchForPaymentAsync(Guid teamId, DateTimeOffset since)
    {
        // The loop stops once the presenter is disposed or the poll no longer matches this team
        // and start time, for example when PollAfter has set it to Idle or a newer checkout has
        // begun.
        while (!_disposed && State.Plan.Poll == new BillingPollState.Polling(teamId, since))
        {
            // The limit is checked before each wait, so a poll past PollLimit turns TimedOut
            // instead of reading again.
            if (Time.GetUtcNow() - since >= PlanState.PollLimit)
            {
                Replace(State with { Plan = State.Plan with { Poll = new BillingPollState.TimedOut(teamId) } });
                return;
            }

            // The wait runs on the presenter's Time provider, then a full plan read follows; that
            // read runs PollAfter, which can end the loop.
            await Task.Delay(PlanState.PollCadence, Time).ConfigureAwait(true);
            await RefreshPlanAsync().ConfigureAwait(true);
        }
    }
}
