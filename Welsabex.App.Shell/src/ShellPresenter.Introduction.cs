using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The introduction tour: the sample project, its coach, leaving it and graduating it into a project.
public sealed partial class ShellPresenter
{
    /// <summary>The new-project sheet's sample project: the introduction is made when absent, then opened.</summary>
    public async Task StartIntroductionAsync()
    {
        if (State.Catalog is not CatalogCondition.Ready ready)
        {
            return;
        }

        var introductionId = ready.Catalog.Projects.FirstOrDefault(project => project.Introduction is not null)?.Id;
        if (introductionId is null)
        {
            // A refused create is asked for again under the same id.
            var projectId = State.IntroductionCreate?.ProjectId ?? NewProjectId();
            var outcome = await _catalog.CreateIntroductionAsync(projectId).ConfigureAwait(true);
            if (outcome is not CatalogOutcome.Applied created)
            {
                var failure = FailurePresentation.For(((CatalogOutcome.Refused)outcome).Error);
                Replace(State with
                {
                    IntroductionCreate = new PendingIntroductionCreate(projectId, failure),
                    NewProjectSheet = State.NewProjectSheet is { } sheet ? sheet with { Failure = failure } : null,
                });
                return;
            }

            Replace(State.WithCatalog(new CatalogCondition.Ready(created.Snapshot.Catalog)) with { IntroductionCreate = null });
            introductionId = created.Snapshot.Catalog.Projects.First(project => project.Introduction is not null).Id;
        }

        Replace(State with { NewProjectSheet = null });
        await SwitchToProjectAsync(introductionId).ConfigureAwait(true);
        // An introduction that was already the active project opens without a switch.
        await FollowIntroductionAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Once the introduction is open: its content is seeded for the signed-in viewer the first time,
    /// and the person is sent to the work the tour starts on.
    /// </summary>
    private async Task FollowIntroductionAsync()
    {
        if (State.ActiveIntroduction is null)
        {
            return;
        }

        if (SeedDecision() == IntroductionSeedDecision.Seed && State.Auth.CurrentSession?.User is { } viewer)
        {
            _introductionSeedAttempted = true;
            var seeded = await _session.SeedIntroductionAsync(viewer.DisplayName, viewer.Email).ConfigureAwait(true);
            _seedSent = seeded is HostCondition.Ready;
            Replace(State.WithHost(seeded));
        }

        if (!_introductionEntryRouted && IntroductionEntryRule.ShouldOpenWork(State.Introduction))
        {
            _introductionEntryRouted = true;
            Navigate(NavigationSection.Work);
        }
    }

    /// <summary>Seeding is asked once per opening, for a viewer the host can name, on a board still empty.</summary>
    private IntroductionSeedDecision SeedDecision() =>
        !_seedSent && !_introductionSeedAttempted && State.Auth.CurrentSession is not null
        && State.Host is HostCondition.Ready { Board.Columns: var columns }
        && columns.All(column => column.ActiveItems.Count + column.BlockedItems.Count == 0)
            ? IntroductionSeedDecision.Seed
            : IntroductionSeedDecision.Leave;

    /// <summary>A coach card's action: the run moves on or back, and the step's effect runs.</summary>
    public async Task InvokeCoachActionAsync(IntroductionCoachAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (State.CoachStep is not { } step)
        {
            return;
        }

        var tour = step.Run is { } run && (action.Advance ?? action.Back) is not null
            ? State.IntroductionTour.Moved(run, action.Back is not null ? -1 : 1)
            : State.IntroductionTour;
        Replace(State with { IntroductionTour = tour with { Dismissed = null } });
        switch (IntroductionTourEffects.For(step, action))
        {
            case IntroductionTourEffect.OpenHeadsUp:
                Navigate(NavigationSection.HeadsUp);
                break;
            case IntroductionTourEffect.ShowTask:
                Navigate(NavigationSection.Work);
                SelectCard((step.Target?.RequestContext ?? step.Target?.ClearBlockerControl)?.Value);
                break;
            case IntroductionTourEffect.ClearBlocker:
                await _session.DispatchAsync(WorkspaceCommand.ForClearBlocker(
                    NewCommandId().ToString("D"), action.ClearBlocker!.Value)).ConfigureAwait(true);
                Replace(State.WithHost(_session.Condition));
                RequestBoardRead();
                break;
            case IntroductionTourEffect.CreateProject:
                Replace(IntroductionExitSheet(GraduationIntent.Complete));
                break;
        }
    }

    /// <summary>The coach card was put away for this step; its restore control stays.</summary>
    public void DismissCoach(IntroductionCoachStep? step) =>
        Replace(State with { IntroductionTour = State.IntroductionTour with { Dismissed = step ?? State.CoachStep } });

    public void RestoreCoach() =>
        Replace(State with { IntroductionTour = State.IntroductionTour with { Dismissed = null } });

    /// <summary>
    /// Leaves the tour: another project opens and the introduction goes; with none to open, the
    /// sheet asks for the project the introduction is left for.
    /// </summary>
    public async Task LeaveIntroductionAsync()
    {
        var outcome = await TakeIntroductionExitAsync().ConfigureAwait(true);
        Replace(IntroductionLeaveResponse.Resolve(outcome, State.SwitchFailure?.Body).Match(
            nothing: () => State with { IntroductionLeaveFailure = null },
            askForProjectName: () => IntroductionExitSheet(GraduationIntent.Skip),
            showError: message => State with { IntroductionLeaveFailure = new IntroductionLeaveFailure(message, "The tour is still open") }));
    }

    private async Task<IntroductionLeaveOutcome> TakeIntroductionExitAsync()
    {
        if (State.ActiveIntroduction is not { } introduction || State.Catalog is not CatalogCondition.Ready ready)
        {
            return IntroductionLeaveOutcome.NotOnIntroduction.Instance;
        }

        return await IntroductionExit.For(ready.Catalog, introduction.Id, State.CanSwitchToProject).Match<Task<IntroductionLeaveOutcome>>(
            async projectId => await SwitchToProjectAsync(projectId, introduction.Id).ConfigureAwait(true)
                ? new IntroductionLeaveOutcome.Opened(projectId)
                : (IntroductionLeaveOutcome)IntroductionLeaveOutcome.Failed.Instance,
            () => Task.FromResult<IntroductionLeaveOutcome>(IntroductionLeaveOutcome.NeedsNewProject.Instance)).ConfigureAwait(true);
    }

    private ShellState IntroductionExitSheet(GraduationIntent intent) =>
        State.SwitcherShown(false) with { NewProjectSheet = new NewProjectSheetState { Graduates = intent } };

    /// <summary>
    /// The project the introduction is left for, named on the sheet: work done in the tour is kept
    /// by graduating the introduction into it; otherwise a new project replaces the introduction.
    /// </summary>
    private async Task LeaveIntroductionForAsync(string name, GraduationIntent intent)
    {
        if (State.ActiveIntroduction is not { } introduction)
        {
            Replace(State with { NewProjectSheet = null });
            return;
        }

        var stage = State.Introduction?.Stage ?? new IntroductionStage();
        var graduates = GraduationInvestment.HasMoved(intent, stage);
        var projectId = State.GraduationPrompt?.Refused is { } refused && refused.Name == name ? refused.ProjectId : NewProjectId();
        ChangeSheet(sheet => sheet with { IsWorking = true, Failure = null });
        var outcome = graduates
            ? await _catalog.GraduateIntroductionAsync(introduction.Id, projectId, name).ConfigureAwait(true)
            : await _catalog.CreateProjectAsync(projectId, name, makeActive: false).ConfigureAwait(true);
        if (outcome is not CatalogOutcome.Applied applied)
        {
            var failure = FailurePresentation.For(((CatalogOutcome.Refused)outcome).Error);
            ChangeSheet(sheet => sheet with { IsWorking = false, Failure = failure });
            Replace(State with { GraduationPrompt = new GraduationPrompt(intent, stage, new PendingGraduation(projectId, name, failure)) });
            return;
        }

        Replace(State.WithCatalog(new CatalogCondition.Ready(applied.Snapshot.Catalog)) with
        {
            NewProjectSheet = null,
            GraduationPrompt = null,
            IntroductionTour = IntroductionTourState.Start,
        });
        if (graduates)
        {
            // The graduated project keeps the introduction's board, now under its own id.
            Replace(State.WithHost(await _session.ReadBoardAsync().ConfigureAwait(true)));
            RequestBoardRead();
        }
        else
        {
            await SwitchToProjectAsync(projectId, introduction.Id).ConfigureAwait(true);
        }
    }
}

/// <summary>What a coach action does beside moving the tour, read from the action and the step's target.</summary>
public static class IntroductionTourEffects
{
    public static IntroductionTourEffect For(IntroductionCoachStep? step, IntroductionCoachAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (action.ClearBlocker is not null)
        {
            return IntroductionTourEffect.ClearBlocker;
        }

        return action.Advance is null ? IntroductionTourEffect.None : step?.Target switch
        {
            { HeadsUpNavigation: not null } => IntroductionTourEffect.OpenHeadsUp,
            { RequestContext: not null } or { ClearBlockerControl: not null } => IntroductionTourEffect.ShowTask,
            // The last step points at the projects: advancing it makes the introduction a project of one's own.
            { ProjectSwitcher: not null } => IntroductionTourEffect.CreateProject,
            _ => IntroductionTourEffect.None,
        };
    }
}
