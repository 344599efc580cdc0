using System.Globalization;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter
{
    private int _connectionsRevision;
    private int _connectionsCopyGeneration;
    private int _consentRevision;
    private int? _reopenAfterSwitch;
    private CancellationTokenSource? _connectRun;
    private int _connectSheetRuns;

    /// <summary>What turning on agent reporting came to.</summary>
    private abstract record Enabled
    {
        private Enabled() { }

        public sealed record On : Enabled;

        public sealed record Refused(string Message, AgentReportingState? Reread) : Enabled;
    }

    /// <summary>What reading a project's connection setup came to.</summary>
    private abstract record SetupRead
    {
        private SetupRead() { }

        public sealed record Loaded(AgentConnectionSetup Setup) : SetupRead;

        public sealed record Refused(ConnectProblem Problem) : SetupRead;
    }

    /// <summary>One read of the account's connections: how it went and the rows it listed.</summary>
    private sealed record ConnectionsListRead(ConnectionsLoadState Load, IReadOnlyList<AgentConnection> Rows);

    /// <summary>The connections the pane lists: those of the open shared project.</summary>
    private static IReadOnlyList<AgentConnection> ScopedConnections(ShellState state) =>
        ConnectionsPanelPresentation.Scoped(state, CultureInfo.CurrentCulture);

    /// <summary>The selected row, as the list resolves the remembered selection.</summary>
    private static Guid? SelectedConnection(ShellState state) =>
        ConnectionsPanelPresentation.SelectionIn(state, CultureInfo.CurrentCulture);

    /// <summary>Reads the connections again, for the refresh button and the row's refresh action.</summary>
    public void RequestConnectionsRefresh() => _ = RefreshConnectionsAsync();

    /// <summary>Remembers the row the person selected.</summary>
    public void SelectConnection(Guid connectionId) =>
        Replace(State.WithConnections(pane => pane.Selection == connectionId ? pane : pane with { Selection = connectionId }));

    /// <summary>Moves the selection one row up (negative) or down (positive) the listed rows.</summary>
    public void StepConnectionSelection(int step)
    {
        var rows = ScopedConnections(State);
        if (rows.Count == 0)
        {
            return;
        }

        var at = SelectedConnection(State) is { } selected ? rows.ToList().FindIndex(row => row.Id == selected) : -1;
        var next = Math.Clamp(at < 0 ? (step < 0 ? rows.Count - 1 : 0) : at + Math.Sign(step), 0, rows.Count - 1);
        SelectConnection(rows[next].Id);
    }

    /// <summary>Reads the account's connections into the pane; null when the read did not land.</summary>
    private async Task<ConnectionsListRead?> RefreshConnectionsAsync()
    {
        if (AgentConnections is not { } client)
        {
            return null;
        }

        int revision = _connectionsRevision;
        Replace(State.WithConnections(pane => pane with { Load = ConnectionsLoadState.Loading.Instance }));
        ConnectionsListRead read;
        try
        {
            read = new(ConnectionsLoadState.Loaded.Instance, await WithConnectionsTokenAsync(
                (url, token) => client.ListConnectionsAsync(url, token, null)).ConfigureAwait(true));
        }
        catch (Exception error)
        {
            read = new(ConnectionsLoadState.After(error), State.Connections.Rows);
        }

        if (revision != _connectionsRevision)
        {
            return null;
        }

        Replace(State.WithConnections(pane => pane with { Rows = ValueList.Create([.. read.Rows]), Load = read.Load }));
        return read;
    }

    /// <summary>
    /// Reads the connection setup of one shared project; a project whose agent reporting is off is
    /// refused with the reason, so the sheet can offer what turns it on.
    /// </summary>
    private async Task<SetupRead> LoadConnectionSetupAsync(Guid workspaceId, Guid projectId)
    {
        if (AgentConnections is not { } client)
        {
            return new SetupRead.Refused(new ConnectProblem(AgentReportingCopy.SignInLine));
        }

        try
        {
            if (AgentEnablement is { } enablement
                && AgentReportingState.From(await WithConnectionsTokenAsync(
                    (url, token) => enablement.GetEnablementAsync(url, token, workspaceId, projectId)).ConfigureAwait(true))
                    is AgentReportingState.Off { Reason: var off })
            {
                return new SetupRead.Refused(new ConnectProblem(AgentReportingOffs.Message(off), off));
            }

            return new SetupRead.Loaded(await WithConnectionsTokenAsync(
                (url, token) => client.GetSetupAsync(url, token, workspaceId, projectId)).ConfigureAwait(true));
        }
        catch (Exception error)
        {
            return new SetupRead.Refused(new ConnectProblem(ConnectionsFailure.Sentence(error)));
        }
    }

    /// <summary>Waits, re-reading at <see cref="ConnectWaitInterval"/>, for a new connection of that kind on the project.</summary>
    /// A connection that appeared but is not connected yet counts as approved once the wait times out.
    private async Task<ConnectWaitOutcome> AwaitNewConnectionAsync(
        AgentConnectionClientKind kind,
        Guid projectId,
        ValueList<Guid> excluding,
        Func<bool> stillCurrent,
        CancellationToken cancellation)
    {
        HashSet<Guid> known = [.. excluding];
        DateTimeOffset until = Time.GetUtcNow() + ConnectWaitTimeout;
        AgentConnection? approved = null;
        while (stillCurrent())
        {
            ConnectionsListRead? read = await RefreshConnectionsAsync().ConfigureAwait(true);
            if (read?.Load is ConnectionsLoadState.Unavailable)
            {
                return ConnectWaitOutcome.Stopped.Instance;
            }

            if (read?.Load is ConnectionsLoadState.Loaded
                && AgentConnectionsListPresentation.NewConnection(read.Rows, kind, projectId, known) is { } made)
            {
                if (made.Status == AgentConnectionStatus.Connected)
                {
                    return new ConnectWaitOutcome.Connected(made);
                }

                approved = made;
            }

            if (Time.GetUtcNow() + ConnectWaitInterval > until)
            {
                return approved is null ? ConnectWaitOutcome.NothingYet.Instance : new ConnectWaitOutcome.ApprovedAwaitingFirstRequest(approved);
            }

            try
            {
                await Task.Delay(ConnectWaitInterval, Time, cancellation).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }

        return ConnectWaitOutcome.Stopped.Instance;
    }

    /// <summary>Runs a call with the API base URL and a valid access token of the signed-in account.</summary>
    private async Task<T> WithConnectionsTokenAsync<T>(Func<Uri, string, Task<T>> call)
    {
        IAuthSessionStore store = _auth ?? throw new AuthException(AuthError.MissingRefreshToken.Instance);
        Uri baseUrl = _appliedApiBaseUrl
            ?? throw new SharedApiException("The API endpoint is not valid.", null, null, false, null);
        AuthSession session = await store.ValidSessionAsync(Time.GetUtcNow(), null, default).ConfigureAwait(true);
        return await call(baseUrl, session.Tokens.AccessToken).ConfigureAwait(true);
    }

    /// <summary>Turns reporting on for the project; null when it is on, else the line that says why not.</summary>
    private async Task<string?> EnableReportingAsync(Guid workspaceId, Guid projectId)
    {
        if (State.Auth.CurrentSession?.User.Id is not { } account)
        {
            return "Sign in to Welsabex Buzz to manage app connections.";
        }

        return await EnableAgentAsync(account, workspaceId, projectId).ConfigureAwait(true) switch
        {
            Enabled.Refused refused => refused.Message,
            _ => null,
        };
    }

    /// <summary>
    /// Reads agent reporting for each listed project the Projects pane shows (its first project, as the
    /// pane does); the pane's Retry reads them again. An answer from an earlier read no longer lands.
    /// </summary>
    public async Task ReadAgentReportingAsync()
    {
        if (AgentEnablement is not { } client || State.Auth.CurrentSession is null)
        {
            return;
        }

        int generation = State.ProjectsPane.Reporting.Generation + 1;
        ReplaceReporting(reads => reads.Started(generation));
        Dictionary<Guid, AgentReportingState> batch = [];
        foreach (SharedWorkspaceSummary workspace in State.Workspaces.Workspaces.Where(workspace => workspace.Projects.Count > 0))
        {
            Guid projectId = workspace.Projects[0].Id;
            try
            {
                batch[projectId] = await WithConnectionsTokenAsync((baseUrl, token) =>
                    RereadAsync(client, baseUrl, token, workspace.Id, projectId)).ConfigureAwait(true);
            }
            catch (AuthException)
            {
                return;
            }
        }

        ReplaceReporting(reads => reads.Landed(generation, batch));
    }

    /// <summary>Reads the project's reporting state again after a refused turn-on.</summary>
    private static async Task<AgentReportingState> RereadAsync(
        IAgentEnablementClient client, Uri baseUrl, string token, Guid workspaceId, Guid projectId)
    {
        try
        {
            return AgentReportingState.From(
                await client.GetEnablementAsync(baseUrl, token, workspaceId, projectId).ConfigureAwait(true));
        }
        catch (Exception failure)
        {
            return AgentReportingState.AfterFailedRead((failure as SharedApiException)?.StatusCode);
        }
    }

    /// <summary>The state to settle on after a refusal: the reread, unless the refusal itself says more.</summary>
    private static AgentReportingState RereadAfterRefusal(SharedApiException? failure, AgentReportingState reread) =>
        failure?.Code switch
        {
            AgentApiCodes.OwnerRequired => new AgentReportingState.Off(AgentReportingOff.NotOwner),
            AgentApiCodes.EmptyPilotProjectRequired => new AgentReportingState.Off(AgentReportingOff.HasHistory),
            AgentApiCodes.UnboundPilotProjectRequired => new AgentReportingState.Off(AgentReportingOff.CollieBound),
            _ => reread,
        };

    /// <summary>The line a refused turn-on shows: why it stays off, else what went wrong.</summary>
    private static string TurnOnRefusalMessage(SharedApiException? failure, AgentReportingState settled) =>
        settled is AgentReportingState.Off { Reason: not (AgentReportingOff.CanTurnOn or AgentReportingOff.Unavailable) } off
            ? AgentReportingOffs.Message(off.Reason)
            : failure is null or { IsTransport: true } ? AgentReportingCopy.NetworkLine
            : failure.StatusCode == 404 ? AgentReportingCopy.ReportingUnavailableLine
            : AgentReportingCopy.NotTurnedOnLine;

    /// <summary>The Projects pane's Turn On: asks the owner to confirm turning agent reporting on for the project.</summary>
    public bool AskToTurnOnAgentReporting(Guid workspaceId, Guid projectId)
    {
        if (State.Auth.CurrentSession is null || State.ProjectsPane.Reporting.IsTurningOn(projectId))
        {
            return false;
        }

        string name = State.Workspaces.Workspaces.FirstOrDefault(workspace => workspace.Id == workspaceId)?.Name
            ?? State.BoundSharedProject(projectId)?.Name
            ?? "this project";
        return PresentOverlay(new TurnOnAgentReportingOverlay(workspaceId, projectId, name)) is not null;
    }

    /// <summary>Answers the turn-on-agent-reporting confirmation: turns reporting on for the project.</summary>
    internal async Task TurnOnAgentReportingAsync(Guid workspaceId, Guid projectId)
    {
        if (State.Auth.CurrentSession?.User.Id is not { } account || State.ProjectsPane.Reporting.IsTurningOn(projectId))
        {
            return;
        }

        int generation = _accountGeneration;
        ReplaceReporting(reads => reads.TurningOnStarted(projectId));
        Enabled enabled = await EnableAgentAsync(account, workspaceId, projectId).ConfigureAwait(true);
        if (generation == _accountGeneration)
        {
            ReplaceReporting(reads => enabled is Enabled.Refused refused
                ? reads.TurnOnRefused(projectId, refused.Message, refused.Reread)
                : reads.TurnedOn(projectId));
        }
    }

    private void ReplaceReporting(Func<AgentReportingReads, AgentReportingReads> change) =>
        Replace(State with { ProjectsPane = State.ProjectsPane with { Reporting = change(State.ProjectsPane.Reporting) } });

    // MARK: - Consent

    private void SetConsent(ConsentFlow next) => Replace(State.WithConsent(next));

    private bool IsConsentCurrent(Guid id, int revision) =>
        revision == _consentRevision && State.Consent is ConsentFlow.Deciding deciding && deciding.Id == id;

    /// <summary>Reads the consent request again, for a retry or after a send that did not land.</summary>
    private Task ReadConsentAsync(Guid id, int revision, ConsentRetry.Recheck? recheck) =>
        ReloadConsentAsync(id, revision, recheck);

    /// <summary>Opens the decided request's return link in the browser.</summary>
    private Task OpenConsentCallbackAsync() => PromptedReturnAsync();

    /// <summary>The consent sheet's end: the flow it showed is over.</summary>
    internal void ConsentSheetAnswered()
    {
        // Work still running for the flow that was shown drops its answer.
        _consentRevision++;
        SetConsent(ConsentFlow.None.Instance);
    }

    /// <summary>
    /// A consent link handed to the app: the request is shown and read; signed out, it waits for the
    /// sign-in. An invalid link shows the sheet that says so.
    /// </summary>
    public void ReceiveConsentLink(ConsentLink link)
    {
        ArgumentNullException.ThrowIfNull(link);
        _consentRevision++;
        if (link is ConsentLink.Valid { AuthorizationId: var id })
        {
            if (State.Auth.CurrentSession is null)
            {
                SetConsent(new ConsentFlow.WaitingForSignIn(id));
            }
            else
            {
                ShowConsent(id);
            }

            return;
        }

        SetConsent(ConsentFlow.InvalidLink.Instance);
        _ = PresentConsentSheetAsync(_consentRevision);
    }

    /// <summary>Shows the consent sheet loading the request, and reads it.</summary>
    private void ShowConsent(Guid id)
    {
        int revision = ++_consentRevision;
        SetConsent(new ConsentFlow.Loading(id));
        _ = PresentConsentSheetAsync(revision);
        _ = ReadConsentAsync(id, revision, null);
    }

    /// <summary>Puts the consent sheet up once no other overlay holds the slot, while its flow is current.</summary>
    private async Task PresentConsentSheetAsync(int revision)
    {
        while (!_disposed && revision == _consentRevision
            && State.Overlay?.Value is not ConsentSheetOverlay && PresentOverlay(ConsentSheetOverlay.Instance) is null)
        {
            await Task.Delay(ConsentSlotRetry, Time).ConfigureAwait(true);
        }
    }

    /// <summary>The consent sheet's app picker.</summary>
    public void ChooseConsentApp(AgentConnectionClientKind kind) => EditConsentDraft((draft, consent) => draft with
    {
        Kind = kind,
        // A name still the old app's default follows the new app.
        Label = draft.Label == ConsentReview.DefaultAgentName(draft.Kind, consent.ProjectName)
            ? ConsentReview.DefaultAgentName(kind, consent.ProjectName)
            : draft.Label,
    });

    /// <summary>The consent sheet's new agent name.</summary>
    public void EditConsentAgentName(string name) => EditConsentDraft((draft, _) => draft with { Label = name ?? string.Empty });

    /// <summary>The consent sheet's permission toggles.</summary>
    public void ToggleConsentScope(string scope, bool on) => EditConsentDraft((draft, consent) => draft.Toggling(scope, on, consent));

    private void EditConsentDraft(Func<ConsentDraft, AgentConsent, ConsentDraft> edit)
    {
        if (State.Consent is ConsentFlow.Showing showing)
        {
            SetConsent(showing with { Draft = edit(showing.Draft, showing.Consent) });
        }
    }

    /// <summary>The consent sheet's Approve or Decline: sends the decision, then returns to the requesting app.</summary>
    public Task AnswerConsentAsync(bool approve)
    {
        if (State.Consent is not ConsentFlow.Showing showing || (approve && !showing.CanApprove))
        {
            return Task.CompletedTask;
        }

        AgentConsentDecision decision = approve
            ? AgentConsentDecision.Approve(showing.Draft.Kind, showing.Draft.Scopes, showing.SentAgentName!)
            : AgentConsentDecision.Decline.Instance;
        SetConsent(new ConsentFlow.Deciding(showing.Id, showing.Consent, showing.Draft));
        return DecideConsentAsync(_consentRevision, showing.Id, decision, new TaskCompletionSource(), showing.Consent, showing.Draft);
    }

    /// <summary>The consent sheet's Try again: reads the request again, rechecking a decision that may have landed.</summary>
    public Task RetryConsentAsync()
    {
        if (State.Consent is not ConsentFlow.Failed { Retry: ConsentRetry.Reload or ConsentRetry.Recheck } failed)
        {
            return Task.CompletedTask;
        }

        int revision = ++_consentRevision;
        SetConsent(new ConsentFlow.Loading(failed.Id));
        return ReadConsentAsync(failed.Id, revision, failed.Retry as ConsentRetry.Recheck);
    }

    /// <summary>The consent sheet's Return to requesting app.</summary>
    public Task ReturnToConsentAppAsync() => OpenConsentCallbackAsync();
}
