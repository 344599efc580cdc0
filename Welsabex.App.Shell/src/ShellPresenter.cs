namespace Welsabex.App.Shell;

using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

/// <summary>
/// The platform-neutral state machine and operation runner.
/// </summary>
public sealed partial class ShellPresenter : IDisposable
{
    /// <summary>
    /// Performs the row's primary action: a refresh, opening the connect sheet for the row's
    /// project, or nothing.
    /// </summary>
    public void PerformConnectionAction(Guid connectionId)
    {
        // A signed-out state never finds a row, so no action runs.
        AgentConnection? CurrentRow(ShellState state, Guid id) =>
            state.Auth.CurrentSession is null ? null
            : ScopedConnections(state).FirstOrDefault(row => row.Id == id);

        AgentConnection? row = CurrentRow(State, connectionId);
        if (row is null)
        {
            return;
        }

        // The row's action is mapped to an effect. An effect type not listed below throws rather
        // than being ignored.
        switch (AgentConnectionsListPresentation.Effect(AgentConnectionsListPresentation.Action(row), row))
        {
            case ConnectionActionEffect.Refresh:
                RequestConnectionsRefresh();
                break;
            case ConnectionActionEffect.Connect connect:
                OpenConnectSheet(connect.Kind, connect.ProjectId);
                break;
            case ConnectionActionEffect.None:
                break;
            default:
                throw new InvalidOperationException("Not an effect this build performs.");
        }
    }

    /// <summary>
    /// Asks to remove <paramref name="connectionId"/>'s connection (the selected one when none is
    /// given), answering false when the row cannot be disconnected or the ask is not presented.
    /// </summary>
    public bool AskToDisconnectConnection(Guid? connectionId = null)
    {
        Guid? id = connectionId ?? SelectedConnection(State);
        AgentConnection? row = ScopedConnections(State).FirstOrDefault(connection => connection.Id == id);
        if (row is null
            || !AgentConnectionsListPresentation.CanDisconnect(row, State.Auth.CurrentSession is not null))
        {
            return false;
        }

        return PresentOverlay(new DisconnectConnectionOverlay(
            row.Id, AgentConnectionsListPresentation.DisconnectTitle(row))) is not null;
    }

    /// <summary>The disconnect overlay's answered path.</summary>
    internal async Task DisconnectConnectionAsync(Guid connectionId)
    {
        IAgentConnectionsClient? client = AgentConnections;
        if (client is null)
        {
            return;
        }

        // Every await below is followed by a comparison with this value.
        int revision = _connectionsRevision;

        // Read before the call: the selection after a disconnect is the one the deleted row
        // occupied, which is absent after the response.
        IReadOnlyList<AgentConnection> before = ScopedConnections(State);
        string? failed = null;
        try
        {
            await WithConnectionsTokenAsync<bool>(async (url, token) =>
            {
                await client.DisconnectAsync(url, token, connectionId).ConfigureAwait(true);
                return true;
            }).ConfigureAwait(true);
        }
        catch (Exception error)
        {
            failed = ConnectionsFailure.Described(error);
        }

        // The account changed while the call was in flight, so the result belongs to a pane that
        // no longer exists.
        if (revision != _connectionsRevision)
        {
            return;
        }

        if (failed is not null)
        {
            Replace(State.WithConnections(pane => pane with
            {
                Notice = new ConnectionNotice.Failed(connectionId, failed),
            }));
            return;
        }

        // The row's record is gone on the server; reading it back is how every surface converges.
        await RefreshConnectionsAsync().ConfigureAwait(true);

        // The refresh awaited too, so the revision is checked again before the selection is
        // written.
        if (revision != _connectionsRevision)
        {
            return;
        }

        IReadOnlyList<AgentConnection> after = ScopedConnections(State);
        Replace(State.WithConnections(pane => pane with
        {
            Selection = AgentConnectionsListPresentation.SelectionAfterDisconnecting(connectionId, before, after),
            Notice = null,
        }));
    }

    /// <summary>
    /// Writes the row's setup handoff to the clipboard and shows the inline confirmation for a
    /// while. Setup comes from the connection's own project.
    /// </summary>
    public async Task CopyConnectionHandoffAsync(Guid connectionId)
    {
        AgentConnection? connection = ScopedConnections(State).FirstOrDefault(row => row.Id == connectionId);
        // A copy needs a session and a shared project bound to the row's project, because the
        // setup is read from that project.
        if (connection is null || State.BoundSharedProject(connection.ProjectId) is not (var workspaceId, var projectId, _)
            || State.Auth.CurrentSession is null)
        {
            return;
        }

        int revision = _connectionsRevision;

        // A Copied or Failed line from the last action never survives the copy that replaces it.
        Replace(State.WithConnections(pane => pane with { Notice = null }));

        SetupRead read = await LoadConnectionSetupAsync(workspaceId, projectId).ConfigureAwait(true);
        if (revision != _connectionsRevision)
        {
            return;
        }

        if (read is SetupRead.Refused refused)
        {
            ConnectProblem problem = refused.Problem;
            Replace(State.WithConnections(pane => pane with
            {
                Notice = new ConnectionNotice.Failed(connectionId, problem.Message),
            }));
            return;
        }

        // Kinds that offer a setup prompt get the full prompt; every other kind gets the bare MCP
        // URL.
        string text = read is SetupRead.Loaded loaded
            ? AgentConnectionKinds.OffersSetupPrompt(connection.ClientKind)
                ? AgentConnectionSetups.SetupPrompt(loaded.Setup, connection.ClientKind)
                : loaded.Setup.McpUrl
            : throw new InvalidOperationException("Not a setup read this build knows.");

        // A write that did not land in the clipboard shows no confirmation.
        if (Clipboard?.TrySetText(text) != true)
        {
            return;
        }

        // unchecked lets the counter wrap from int.MaxValue to int.MinValue. Generations are only
        // compared for equality, so the wrap is harmless.
        int generation = unchecked(++_connectionsCopyGeneration);
        Replace(State.WithConnections(pane => pane with
        {
            Notice = new ConnectionNotice.Copied(connectionId, generation),
        }));

        // The delay runs on Time rather than the wall clock.
        await Task.Delay(AgentConnectionsListPresentation.CopiedFor, Time).ConfigureAwait(true);
        // The notice is cleared only if it is still this copy's confirmation. A later copy, a
        // failure or an account reset has its own notice, and that notice stays.
        if (revision == _connectionsRevision
            && State.Connections.Notice is ConnectionNotice.Copied current
            && current.Generation == generation)
        {
            Replace(State.WithConnections(pane => pane with { Notice = null }));
        }
    }

    /// <summary>
    /// Bumping the revision is what invalidates every connections operation already under way,
    /// because each one captures the revision before it awaits and drops its result when the number
    /// has moved. Cancelling the run stops the connect flow's waits, and the pane goes back to its
    /// initial state for the new account.
    /// </summary>
    private void ResetConnectionsForAccount()
    {
        _connectionsRevision++;
        _connectRun?.Cancel();
        _connectRun = null;
        Replace(State.WithConnections(_ => ConnectionsState.Initial));
    }

    // MARK: - Connect flow

    /// <summary>
    /// Opens the sheet and starts the flow. Answers false when signed out, when a sheet is already
    /// open, or when the sheet's overlay is not presented. The flow's project is the requested one,
    /// falling back to the open shared project.
    /// </summary>
    public bool OpenConnectSheet(
        AgentConnectionClientKind kind,
        Guid? requestedProjectId = null)
    {
        // Only one sheet at a time; a second open while one is showing is refused.
        if (State.Auth.CurrentSession is null || State.Connections.Sheet is not null)
        {
            return false;
        }

        var sheet = new ConnectSheetOverlay(kind, requestedProjectId);
        Guid? project = AgentConnectSheetPresentation.ProjectId(
            requestedProjectId,
            State.OpenSharedProject?.ProjectId);
        // State is written only after the overlay is presented, so a refused present leaves no
        // sheet behind.
        bool presented = PresentOverlay(sheet) is not null;
        if (!presented)
        {
            return false;
        }

        Replace(State.WithConnections(pane => pane with
        {
            Sheet = ConnectSheetState.Start(unchecked(++_connectSheetRuns), kind, project),
        }));
        // The run reads the sheet from State as its first step, so it must start after the sheet
        // is stored.
        StartConnectRun();
        return true;
    }

    /// <summary>
    /// The sheet's dismiss-without-answering. Ends the run, and when the sheet or one of its own
    /// asks is the current overlay, answers it Cancelled.
    /// </summary>
    public void CloseConnectSheet()
    {
        // This is cleared first so the EndConnectSheet that follows the answer cannot keep a
        // reopen alive.
        _reopenAfterSwitch = null;
        EndConnectRun();

        // Only overlays that belong to the sheet are answered. An unrelated overlay that is
        // current is left alone.
        if (State.Overlay?.Value is ConnectSheetOverlay or TurnOnReportingOverlay or CreateProjectForAgentsOverlay)
        {
            AnswerOverlay(State.Overlay, OverlayAnswer.Cancelled.Instance);
        }
    }

    /// <summary>
    /// Ends the run when the sheet's overlay ends; a pending reopen survives only when the overlay
    /// is ending for a switch.
    /// </summary>
    internal void EndConnectSheet()
    {
        // Only a switch keeps a pending reopen. Any other end of the overlay drops it.
        if (!IsEndingOverlayForSwitch)
        {
            _reopenAfterSwitch = null;
        }

        EndConnectRun();
    }

    /// <summary>
    /// Presents the sheet again after one of its asks; when it cannot be presented, the run ends.
    /// No-op once the sheet has ended.
    /// </summary>
    internal void ReturnToConnectSheet(ConnectSheetOverlay sheet)
    {
        if (State.Connections.Sheet is null)
        {
            return;
        }

        if (PresentOverlay(sheet) is not null)
        {
            return;
        }

        // A sheet whose overlay could not be shown again must not keep running.
        EndConnectRun();
    }

    /// <summary>
    /// Steps the flow with Check status and restarts the run when the step changed the flow.
    /// </summary>
    public void ConnectSheetCheckStatus()
    {
        ConnectSheetState? sheet = State.Connections.Sheet;
        if (sheet is null)
        {
            return;
        }

        // Step hands back the same instance when Check status changes nothing. Comparing
        // references catches that case, so an unchanged flow does not restart its run.
        ConnectFlow status = AgentConnectionWait.Step(sheet.Flow, ConnectEvent.CheckStatus.Instance);
        // Restarting here would cancel a wait that is still valid.
        if (ReferenceEquals(status, sheet.Flow))
        {
            return;
        }

        Replace(State.WithConnections(pane => pane with { Sheet = sheet with { Flow = status } }));
        StartConnectRun();
    }

    /// <summary>
    /// Records the new project's typed name; identical text leaves state alone.
    /// </summary>
    public void EditConnectSheetProjectName(string typed)
    {
        // A null input is treated as empty text.
        string name = typed ?? string.Empty;
        ConnectSheetState? sheet = State.Connections.Sheet;
        if (sheet is null || sheet.NewProjectName == name)
        {
            return;
        }

        Replace(State.WithConnections(pane => pane with { Sheet = sheet with { NewProjectName = name } }));
    }

    /// <summary>
    /// Copies one item of the guidance screen and marks it copied, only when the clipboard took it.
    /// </summary>
    public void CopyFromConnectSheet(ConnectSheetCopied item)
    {
        ArgumentNullException.ThrowIfNull(item);

        ConnectSheetState? sheet = State.Connections.Sheet;
        // Items can be copied only from the guidance screen, since it holds the setup.
        if (sheet?.Flow?.Phase is not ConnectPhase.Guidance { Setup: var setup })
        {
            return;
        }

        // A null text means the item has nothing to copy for this kind.
        if (ConnectSheetCopies.Text(setup, sheet.Kind, item) is not { } text
            || Clipboard?.TrySetText(text) != true)
        {
            return;
        }

        Replace(State.WithConnections(pane => pane with { Sheet = sheet with { Copied = item } }));
    }

    /// <summary>
    /// Opens the connector route of the guidance screen's setup; false when there is none or no
    /// opener.
    /// </summary>
    public Task<bool> OpenConnectSheetRouteAsync()
    {
        if (State.Connections.Sheet is not { Flow.Phase: ConnectPhase.Guidance { Setup: var setup } } sheet
            || AgentConnectionSetups.ConnectorRoute(setup, sheet.Kind) is not { } route
            || _opener is not { } opener)
        {
            return Task.FromResult(false);
        }

        return opener.OpenAsync(new Uri(route));
    }

    /// <summary>
    /// Replaces the sheet with the turn-on-reporting ask, naming the flow's bound project, or
    /// "this project" when there is none.
    /// </summary>
    public bool AskToTurnOnReportingFromSheet()
    {
        // This is offered only when reporting is off and can be turned on, the sheet is idle, and the sheet is
        // the current overlay.
        if (State.Connections.Sheet is not { Flow.Phase: ConnectPhase.ReportingOff { Reason: AgentReportingOff.CanTurnOn }, IsWorking: false } sheet
            || State.Overlay is not { Value: ConnectSheetOverlay sheetOverlay } overlay)
        {
            return false;
        }

        string story = sheet.Flow.ProjectId is { } projectId
            && State.BoundSharedProject(projectId) is (_, _, var name)
                ? name
                : "this project";
        // The ask holds the sheet's overlay so that answering it can bring the sheet back.
        return ReplaceOverlay(overlay, new TurnOnReportingOverlay(sheetOverlay, story)) is not null;
    }

    /// <summary>
    /// Replaces the sheet with the create-project ask, when the reporting-off reason offers a new
    /// project and the typed name allows creating one.
    /// </summary>
    public bool AskToCreateProjectFromSheet()
    {
        if (State.Connections.Sheet is not { Flow.Phase: ConnectPhase.ReportingOff { Reason: var reason } } sheet
            || !AgentReportingOffs.OffersNewProject(reason)
            || !AgentConnectSheetPresentation.CanCreateProject(sheet.NewProjectName, sheet.IsWorking)
            || State.Overlay is not { Value: ConnectSheetOverlay sheetOverlay } overlay)
        {
            return false;
        }

        string name = AgentConnectSheetPresentation.NewProjectName(sheet.NewProjectName);
        return ReplaceOverlay(overlay, new CreateProjectForAgentsOverlay(sheetOverlay, name))
            is not null;
    }

    /// <summary>
    /// The turn-on ask's answer: brings the sheet back, turns reporting on for the flow's bound
    /// project and restarts the flow with the outcome, as long as the same run and ticket still own
    /// the sheet.
    /// </summary>
    internal async Task TurnOnFromConnectSheetAsync(ConnectSheetOverlay overlay)
    {
        // With no bound project, the ask has nothing to act on, and the sheet simply returns.
        if (State.Connections.Sheet is not { Flow.ProjectId: { } ticketed } priorSheet
            || State.BoundSharedProject(ticketed) is not ({ } workspaceId, { } serverProjectId, _))
        {
            ReturnToConnectSheet(overlay);
            return;
        }

        int revision = _connectionsRevision;
        int run = priorSheet.Run;
        ConnectTicket ticket = priorSheet.Flow.Ticket;
        // IsWorking is set before the sheet comes back, so it reappears busy, and with no stale
        // error.
        Replace(State.WithConnections(pane => pane with
        {
            Sheet = priorSheet with { IsWorking = true, ActionError = null },
        }));
        ReturnToConnectSheet(overlay);

        string? message = await EnableReportingAsync(workspaceId, serverProjectId).ConfigureAwait(true);
        // Any of these means another run, ticket or account now owns the sheet, and the outcome is
        // dropped.
        if (revision != _connectionsRevision
            || State.Connections.Sheet is not { } still
            || still.Run != run
            || still.Flow.Ticket != ticket)
        {
            return;
        }

        // No project was made here, so the flow restarts on its existing project.
        RestartAfter(AgentSheetOutcome.TurnOn(message), null);
    }

    /// <summary>
    /// The create ask's answer: creates an empty project with the given name, waits for any switch
    /// to land, turns reporting on for the new project and restarts the flow on it. When the run no
    /// longer owns the sheet, the sheet is reopened on the new project if it is the open one.
    /// </summary>
    internal async Task CreateProjectFromConnectSheetAsync(ConnectSheetOverlay overlay, string name)
    {
        ConnectSheetState? priorSheet = State.Connections.Sheet;
        if (priorSheet is null)
        {
            return;
        }

        int revision = _connectionsRevision;
        AgentConnectionClientKind kind = priorSheet.Kind;
        int run = priorSheet.Run;
        Replace(State.WithConnections(pane => pane with
        {
            Sheet = priorSheet with { IsWorking = true, ActionError = null },
        }));
        ReturnToConnectSheet(overlay);

        // This marks that this run asked for the create. If creating switches projects and the
        // sheet ends for that switch, EndConnectSheet keeps the mark. Any other close clears it,
        // so the sheet is never reopened after the user dismissed it.
        _reopenAfterSwitch = run;

        SharedProjectCreationOutcome created = await CreateSharedProjectAsync(
            name, SharedBoardMode.EmptyStart).ConfigureAwait(true);
        if (revision != _connectionsRevision)
        {
            return;
        }

        // The create may have started a switch. Reporting waits until it lands, and false means
        // the account changed meanwhile.
        if (!await SwitchLandedAsync(revision).ConfigureAwait(true))
        {
            return;
        }

        if (created is SharedProjectCreationOutcome.Failed saveFailed)
        {
            SettleSheetAfterFailedCreate(run, kind, priorSheet.Flow.ProjectId, name, saveFailed);
            return;
        }

        if (created is not SharedProjectCreationOutcome.Created saved)
        {
            throw new InvalidOperationException($"Not a create outcome this build knows: {created}.");
        }

        string? line = await EnableReportingAsync(
            saved.WorkspaceId, saved.ServerProjectId).ConfigureAwait(true);
        if (revision != _connectionsRevision)
        {
            return;
        }

        // A null line means reporting was turned on. Otherwise the line becomes a message saying
        // the project exists without reporting.
        string? outcome = line is null
            ? null
            : AgentConnectionsCopy.CreatedHereWithoutReporting(name, line);

        // The same run still owns the sheet, so the flow restarts on the new project and the typed
        // name is cleared.
        if (State.Connections.Sheet is { } old && old.Run == run)
        {
            _reopenAfterSwitch = null;
            RestartAfter(new AgentSheetOutcome(outcome, Reload: true), saved.ServerProjectId);
            return;
        }

        // The mark is still this run's only when the sheet ended for a switch and no other run or
        // close has replaced or cleared it.
        bool askedHere = _reopenAfterSwitch == run;
        _reopenAfterSwitch = null;

        // The sheet is reopened only if the user had not closed it, no other sheet is open, the
        // host is ready, and the new project is the open one.
        if (askedHere
            && State.Connections.Sheet is null
            && State.Host is HostCondition.Ready
            && State.OpenSharedProject?.ProjectId == saved.ServerProjectId
            && OpenConnectSheet(kind, saved.ServerProjectId))
        {
            ShowSheetLine(outcome);
        }
    }

    /// <summary>
    /// Shows a failed create on the run's sheet. When the sheet closed for a switch and the project
    /// was not recorded, the sheet is reopened on its former project with the failure and the typed
    /// name.
    /// </summary>
    private void SettleSheetAfterFailedCreate(
        int run,
        AgentConnectionClientKind kind,
        Guid? sheetProject,
        string name,
        SharedProjectCreationOutcome.Failed failed)
    {
        bool askedHere = _reopenAfterSwitch == run;
        _reopenAfterSwitch = null;

        if (State.Connections.Sheet is { } still && still.Run == run)
        {
            Replace(State.WithConnections(pane => pane with
            {
                Sheet = still with { IsWorking = false, ActionError = failed.Message },
            }));
            return;
        }

        // Only a NotRecorded failure reopens the sheet, on the project it showed before, with the
        // error and the typed name restored.
        if (askedHere
            && failed.Case == SharedProjectCreationFailure.NotRecorded
            && State.Connections.Sheet is null
            && State.Host is HostCondition.Ready
            && sheetProject is { } project
            && OpenConnectSheet(kind, project)
            && State.Connections.Sheet is { } reopened)
        {
            // OpenConnectSheet has already started a new run, and this only adds the error line
            // and the typed name.
            Replace(State.WithConnections(pane => pane with
            {
                Sheet = reopened with { ActionError = failed.Message, NewProjectName = name },
            }));
        }
    }

    /// <summary>
    /// Waits until no switch target is pending, answering whether the revision is still the given
    /// one.
    /// </summary>
    private async Task<bool> SwitchLandedAsync(int revision)
    {
        // With no switch pending, the only question is whether the account is still the same.
        if (State.SwitchTarget is null)
        {
            return revision == _connectionsRevision;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // StateChanged handler that Replace raises.
        var landed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Subscription(ShellState _)
        {
            if (revision != _connectionsRevision || State.SwitchTarget is null)
            {
                // TrySetResult is used because later state changes can fire the handler again
                // after the result is already set. A revision change also ends the wait, and it
                // answers false.
                landed.TrySetResult(revision == _connectionsRevision);
            }
        }

        StateChanged += Subscription;
        try
        {
            return await landed.Task.ConfigureAwait(true);
        }
        finally
        {
            // The handler is removed however the wait ends.
            StateChanged -= Subscription;
        }
    }

    /// <summary>
    /// Settles the sheet after a verb with <paramref name="outcome"/>'s line, and restarts the flow
    /// when the waiting machine asks for it. A sheet that ended meanwhile stays ended.
    /// </summary>
    private void RestartAfter(AgentSheetOutcome outcome, Guid? madeProjectId = null)
    {
        if (State.Connections.Sheet is not { } sheet)
        {
            return;
        }

        // A null update means the outcome needs no restart, and the flow keeps its current step.
        ConnectEvent.Restart? update = AgentConnectionWait.Restart(
            outcome, madeProjectId.HasValue, madeProjectId, sheet.Flow);

        ConnectSheetState next = sheet with
        {
            IsWorking = false,
            ActionError = outcome.Message,

            // A reload wipes what the user typed.
            NewProjectName = outcome.Reload ? string.Empty : sheet.NewProjectName,

            // A restarted screen shows no copied confirmation over new content.
            Copied = update is null ? sheet.Copied : null,

            Flow = update is null ? sheet.Flow : AgentConnectionWait.Step(sheet.Flow, update),
        };
        Replace(State.WithConnections(pane => pane with { Sheet = next }));
        // A new run starts only when the flow was stepped.
        if (update is not null)
        {
            StartConnectRun();
        }
    }

    /// <summary>
    /// Writes <paramref name="line"/> onto the sheet's error line when there is a line and a sheet.
    /// </summary>
    private void ShowSheetLine(string? line)
    {
        if (line is not null && State.Connections.Sheet is { } sheet)
        {
            Replace(State.WithConnections(pane => pane with
            {
                Sheet = sheet with { ActionError = line },
            }));
        }
    }

    private void EndConnectRun()
    {
        _connectRun?.Cancel();
        _connectRun = null;
        Replace(State.WithConnections(pane => pane.Sheet is not null
            ? pane with { Sheet = null }
            : pane));
    }

    private void StartConnectRun()
    {
        // A new run invalidates the old one.
        _connectRun?.Cancel();
        CancellationTokenSource run = new();
        _connectRun = run;
        // The returned task is not awaited. The run is stopped through its token and through the
        // StillCurrent checks.
        RunConnectFlowAsync(run.Token);
    }

    private async Task RunConnectFlowAsync(CancellationToken cancellation)
    {
        ConnectSheetState? pane = State.Connections.Sheet;
        if (pane is null)
        {
            return;
        }

        // The run belongs to this ticket. A restarted flow gets a new ticket, and a new run is
        // started for it.
        ConnectTicket ticket = pane.Flow.Ticket;
        AgentConnectionClientKind kind = pane.Kind;
        int revision = _connectionsRevision;

        // The run stays current only while its token is live, the account has not changed, and the
        // sheet still carries the ticket the run started with.
        bool StillCurrent() =>
            !cancellation.IsCancellationRequested
            && revision == _connectionsRevision
            && State.Connections.Sheet?.Flow.Ticket == ticket;

        // A missing sheet makes this a no-op.
        void Settle(ConnectEvent settlement)
        {
            if (State.Connections.Sheet is not { } current)
            {
                return;
            }

            Replace(State.WithConnections(pane => pane with
            {
                Sheet = current with { Flow = AgentConnectionWait.Step(current.Flow, settlement) },
            }));
        }

        try
        {
            // Each pass serves one need, steps the flow with the result, and then asks the flow
            // for its next need.
            while (StillCurrent())
            {
                ConnectSheetState? current = State.Connections.Sheet;
                if (current is null)
                {
                    break;
                }
                ConnectNeed need = AgentConnectionWait.Need(current.Flow);
                // Nothing means the flow has settled and the run is done.
                if (need is ConnectNeed.Nothing)
                {
                    return;
                }

                // The ticket's project must be bound; a binding made in the same turn is given
                // one yield to land.
                if (ticket.ProjectId is not { } projectId
                    || await BindingSoonAsync(projectId).ConfigureAwait(true) is not (var workspaceId, var boundProjectId, _))
                {
                    // A run that is no longer current must not write its verdict onto a newer
                    // sheet.
                    if (StillCurrent())
                    {
                        Settle(new ConnectEvent.ProjectUnavailable(ticket));
                    }
                    return;
                }

                if (!StillCurrent())
                {
                    return;
                }

                switch (need)
                {
                    case ConnectNeed.Setup:
                        SetupRead read = await LoadConnectionSetupAsync(workspaceId, boundProjectId).ConfigureAwait(true);
                        if (!StillCurrent())
                        {
                            return;
                        }
                        Settle(read switch
                        {
                            SetupRead.Loaded loaded => new ConnectEvent.SetupLoaded(loaded.Setup, ticket),
                            SetupRead.Refused refused => new ConnectEvent.SetupFailed(refused.Problem, ticket),
                            _ => throw new InvalidOperationException("Not a setup read this build knows."),
                        });
                        break;
                    case ConnectNeed.KnownConnections:
                        ConnectionsListRead? list = await RefreshConnectionsAsync().ConfigureAwait(true);
                        if (!StillCurrent())
                        {
                            return;
                        }
                        // A null read leaves the flow as it was, and the loop asks again while the
                        // run is still current.
                        if (list is null)
                        {
                            continue;
                        }
                        Settle(new ConnectEvent.ConnectionsRead(
                            list.Load,
                            ValueList.Create<Guid>(list.Rows.Select(row => row.Id).ToArray()),
                            ticket));
                        break;
                    // A wait always ends this run. The event carries the cancellation state and
                    // the ticket, so the flow can tell a cancelled wait from a finished one.
                    case ConnectNeed.Wait wait:
                        ConnectWaitOutcome outcome = await AwaitNewConnectionAsync(
                            kind, projectId, wait.Excluding, StillCurrent, cancellation).ConfigureAwait(true);
                        // Only the account is checked here, not StillCurrent, so a wait ended by
                        // cancellation is still reported to the flow.
                        if (revision != _connectionsRevision)
                        {
                            return;
                        }
                        Settle(new ConnectEvent.WaitEnded(outcome, cancellation.IsCancellationRequested, ticket));
                        return;
                    default:
                        return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The run ended under an await; the sheet that asked for it has ended too.
        }
    }

    private async Task<(Guid, Guid, string)?> BindingSoonAsync(Guid projectId)
    {
        if (State.BoundSharedProject(projectId) is { } bound)
        {
            return bound;
        }

        // The yield lets a binding queued in the same turn land before the lookup is repeated.
        await Task.Yield();
        return State.BoundSharedProject(projectId);
    }
}
