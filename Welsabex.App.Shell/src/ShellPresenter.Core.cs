using System.Collections.Concurrent;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The presenter's core: what it is made with, the one state it holds, how that state is replaced
/// and announced, the overlays it presents, and navigation between sections.
/// </summary>
public sealed partial class ShellPresenter : IDisposable
{
    private readonly WorkspaceSession _session;
    private readonly ICatalogSession _catalog;
    private readonly IAuthSessionStore? _auth;
    private readonly IExternalLinkOpener? _opener;
    private readonly Uri? _appliedApiBaseUrl;
    private readonly SynchronizationContext? _context;
    private SharedBoardLoop? _syncLoop;
    private bool _disposed;

    /// <summary>
    /// Makes a presenter over the workspace, catalog and (when signing in is possible) auth store and
    /// account sync session that the app owns; the presenter disposes none of them.
    /// </summary>
    /// <param name="apiBaseUrl">The product API's base URL; an unusable one leaves every API call unsent.</param>
    public ShellPresenter(
        WorkspaceSession session,
        ICatalogSession catalog,
        IAuthSessionStore? auth,
        string? apiBaseUrl,
        AccountSyncSession? sync = null,
        IExternalLinkOpener? opener = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(catalog);
        _session = session;
        _catalog = catalog;
        _auth = auth;
        _opener = opener;
        _appliedApiBaseUrl = Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var url) ? url : null;
        _context = SynchronizationContext.Current;
        _availabilityNow = () => Time.GetUtcNow();
        _sync = sync;
        _syncLoop = sync is null ? null : new SharedBoardLoop(sync, auth);
        State = ShellState.Initial with
        {
            HasAuthStore = auth is not null,
            Auth = auth?.State ?? AuthSessionState.SignedOut.Instance,
            Catalog = catalog.Condition,
            Origin = catalog.Origin,
            Host = session.Condition,
        };
        _session.ConditionChanged += OnHostConditionChanged;
        _catalog.ConditionChanged += OnCatalogConditionChanged;
        if (auth is not null)
        {
            auth.StateChanged += OnAuthStateChanged;
        }
    }

    /// <summary>The shell's state as last replaced.</summary>
    public ShellState State { get; private set; }

    /// <summary>Raised after every replacement, with the new state, on the presenter's context.</summary>
    public event Action<ShellState>? StateChanged;

    // MARK: - Ports and clients the host composes

    public IAgentConnectionsClient? AgentConnections { get; set; }

    public IAgentEnablementClient? AgentEnablement { get; set; }

    public IAgentConsentClient? ConsentClient { get; set; }

    public IBriefClient? Brief { get; set; }

    public IBriefProposalsClient? BriefProposals { get; set; }

    public IWorkspacesClient? Workspaces { get; set; }

    public IWorkspaceCreateClient? WorkspaceCreate { get; set; }

    public IInboundInvitationsClient? Invitations { get; set; }

    public ITeamsClient? Teams { get; set; }

    public IWorldModelMomentumClient? MomentumClient { get; set; }

    /// <summary>The workspace writes of the Projects pane.</summary>
    public IWorkspaceWritesClient? WorkspaceWrites { get => _workspaceWrites; set => _workspaceWrites = value; }

    /// <summary>The team writes of the Teams pane.</summary>
    public ITeamWritesClient? TeamWrites { get => _teamWrites; set => _teamWrites = value; }

    /// <summary>Away declarations.</summary>
    public IAvailabilityClient? Availability { get => _availabilityClient; set => _availabilityClient = value; }

    public IClipboardWriter? Clipboard { get; set; }

    /// <summary>Opens a consent callback in the browser.</summary>
    public IRawLinkOpener? ConsentLinkOpener { get; set; }

    /// <summary>The device's memory of sprint picks, read when it is handed over; none keeps them for the session only.</summary>
    public SprintPickStore? SprintPickStore
    {
        get => _sprintPickStore;
        set
        {
            _sprintPickStore = value;
            if (value is not null)
            {
                Replace((State with { SprintPicks = value.Load() }).SprintsPicked());
            }
        }
    }

    /// <summary>The device's memory of sprint writes still to confirm, read when it is handed over.</summary>
    public HeldSprintWriteStore? HeldSprintWriteStore
    {
        get => _heldSprintWriteStore;
        set
        {
            _heldSprintWriteStore = value;
            if (value is not null)
            {
                Replace(State with { HeldSprintWrites = value.Load() });
            }
        }
    }

    private SprintPickStore? _sprintPickStore;
    private HeldSprintWriteStore? _heldSprintWriteStore;

    // MARK: - Launch

    /// <summary>Board-load diagnostics of everything started under it belong to this launch.</summary>
    public static IDisposable CorrelateLaunch(WorkspaceSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return BoardLoadDiagnostics.Correlate(new BoardLoadContext("launch", null, session.NoticeGeneration));
    }

    /// <summary>Starts the catalog and the workspace host side by side, as the app launches.</summary>
    public static Task StartWorkspaceAtLaunchAsync(CatalogSession catalog, WorkspaceSession session)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(session);
        using (CorrelateLaunch(session))
        using (BoardLoadDiagnostics.Measure("workspace-start"))
        {
            return Task.WhenAll(catalog.StartAsync(), session.StartAsync());
        }
    }

    // MARK: - State

    /// <summary>
    /// Makes <paramref name="next"/> the state, runs the effects the change asks for and tells the
    /// views. The same instance changes nothing.
    /// </summary>
    private void Replace(ShellState next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (ReferenceEquals(next, State) || _disposed)
        {
            return;
        }

        next = MomentumGovernedAuthority.Reconcile(State, next);
        var before = State;
        State = next;
        SprintEffects(before, next);
        HeadsUpEffects(before, next);
        MomentumEffects(before, next);
        StateChanged?.Invoke(next);
    }

    /// <summary>Runs <paramref name="work"/> later on the presenter's context (the thread pool when it has none).</summary>
    private void Post(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        if (_context is { } context)
        {
            context.Post(static action => ((Action)action!)(), work);
        }
        else
        {
            ThreadPool.QueueUserWorkItem(static action => action(), work, preferLocal: false);
        }
    }

    private void OnHostConditionChanged(object? sender, HostCondition condition) =>
        Post(() => AdoptHost());

    // Posted work may run out of order without a context, so the catalog's condition is taken as it is then.
    private void OnCatalogConditionChanged(object? sender, CatalogCondition condition) =>
        Post(() => Replace(State.WithCatalog(_catalog.Condition)));

    private void OnAuthStateChanged(object? sender, AuthSessionState auth) =>
        Post(() => AdoptAuth(auth));

    // MARK: - Overlays

    /// <summary>
    /// Shows <paramref name="overlay"/> when no other overlay is up, answering the token that proves
    /// it was shown, or null when it was not.
    /// </summary>
    public ShownOverlay? PresentOverlay(ShellOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(overlay);
        if (State.Overlay is not null || _disposed)
        {
            return null;
        }

        var shown = new ShownOverlay(overlay);
        Replace(State with { Overlay = shown });
        return shown;
    }

    /// <summary>
    /// The person's answer to the overlay that is up: it comes down, and then its own
    /// <see cref="ShellOverlay.Answered"/> runs. An answer to an overlay no longer up is dropped.
    /// </summary>
    public void AnswerOverlay(ShownOverlay shown, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(shown);
        ArgumentNullException.ThrowIfNull(answer);
        if (!ReferenceEquals(State.Overlay, shown))
        {
            return;
        }

        Replace(State with { Overlay = null });
        shown.Value.Answered(this, answer);
    }

    /// <summary>Puts <paramref name="next"/> in place of <paramref name="current"/> without answering it.</summary>
    private ShownOverlay? ReplaceOverlay(ShownOverlay current, ShellOverlay next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (!ReferenceEquals(State.Overlay, current))
        {
            return null;
        }

        var shown = new ShownOverlay(next);
        Replace(State with { Overlay = shown });
        return shown;
    }

    /// <summary>True while the overlay is being taken down because the project is switching.</summary>
    private bool IsEndingOverlayForSwitch { get; set; }

    /// <summary>Takes down the overlay that is up, answering it Cancelled, for the reason given.</summary>
    private void EndOverlay(OverlayEnd reason)
    {
        if (State.Overlay is not { } shown)
        {
            return;
        }

        IsEndingOverlayForSwitch = reason == OverlayEnd.ProjectSwitch;
        try
        {
            AnswerOverlay(shown, OverlayAnswer.Cancelled.Instance);
        }
        finally
        {
            IsEndingOverlayForSwitch = false;
        }
    }

    // MARK: - Navigation

    /// <summary>Shows <paramref name="section"/>; reads what the section needs that is not already read.</summary>
    public void Navigate(NavigationSection section)
    {
        if (State.Section == section && State.ShowsBrief is false)
        {
            return;
        }

        Replace(State.Navigated(section));
        switch (section)
        {
            case NavigationSection.HeadsUp:
                RequestBoardRead();
                break;
            case NavigationSection.Momentum:
                RequestMomentumAsync();
                RequestPressureAsync();
                RequestPressureFetchAsync();
                break;
            case NavigationSection.Settings:
                OpenSettings(State.SettingsTab);
                break;
        }
    }

    /// <summary>Opens the Brief page of the active shared project.</summary>
    public void OpenBriefPage()
    {
        if (BriefTarget.Of(State.ActiveSharedBinding) is not { } target)
        {
            return;
        }

        Replace(State.BriefShown(target));
        _ = RefreshBriefAsync();
    }

    // MARK: - Disposal

    /// <summary>Stops every timer, run and subscription; the sessions are the app's to dispose.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _boardDisposed = true;
        _availabilityDisposed = true;
        _session.ConditionChanged -= OnHostConditionChanged;
        _catalog.ConditionChanged -= OnCatalogConditionChanged;
        if (_auth is not null)
        {
            _auth.StateChanged -= OnAuthStateChanged;
        }

        _connectRun?.Cancel();
        _connectRun = null;
        _heldSprintWake?.Dispose();
        _heldSprintWake = null;
        _syncTick?.Dispose();
        _autosave?.Dispose();
        _autosave = null;
        _disposed = true;
    }
}
