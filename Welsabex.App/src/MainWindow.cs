using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Welsabex.App.Agents;
using Welsabex.App.Board;
using Welsabex.App.Brief;
using Welsabex.App.Header;
using Welsabex.App.HeadsUp;
using Welsabex.App.Inspector;
using Welsabex.App.Introduction;
using Welsabex.App.Momentum;
using Welsabex.App.Overlay;
using Welsabex.App.Projects;
using Welsabex.App.Settings;
using Welsabex.App.Shell;
using Welsabex.App.Sidebar;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App;

/// <summary>
/// The app's one window. It makes the <see cref="ShellPresenter"/> over the sessions App owns (and the API
/// clients nothing else owns), makes every view, joins each view event to its presenter call, and on every
/// <see cref="ShellPresenter.StateChanged"/> draws the views from the state through the presentations'
/// <c>For</c>/<c>From</c> projections, on the window's dispatcher queue.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private readonly ShellPresenter _presenter;
    private readonly EarlySyncStart _earlySync;
    private readonly AppUpdateController _updates;
    private readonly List<IDisposable> _clients = [];
    private readonly Grid _root;
    private readonly AgentNoticeAnnouncer _announcer;
    private bool _closed;

    private readonly SidebarView _sidebar = new();
    private readonly WorkspaceHeaderView _header = new();
    private readonly ProjectSwitcherView _switcher = new();
    private readonly NewProjectSheetView _newProject = new();
    private readonly OverlayLayer _overlay;
    private readonly ConnectSheetView _connectSheet = new();
    private readonly ConsentSheetView _consentSheet = new();
    private readonly AgentTaskSheetView _agentSheet;
    private readonly IntroductionSpotlightOverlay _spotlight = new();

    // The Work section: the task surface row, the sprint strip, the board (or its loading frame) with the
    // inspector, or the Agents board; the tech-debt drawer over them; the expanded task editor instead.
    private readonly Grid _work;
    private readonly Grid _stage;
    private readonly Grid _boardStage;
    private readonly Grid _expandedStage;
    private readonly TaskSurfaceControls _surface;
    private readonly BoardSprintStripView _strip = new();
    private readonly BoardView _board = new();
    private readonly BoardLoadingView _loading = new();
    private readonly InspectorView _inspector = new(InspectorSurface.Pane);
    private readonly InspectorView _expanded = new(InspectorSurface.Expanded);
    private readonly AgentsBoardView _agents;
    private readonly TechDebtDrawerView _drawer = new();

    private readonly HeadsUpView _headsUp = new();
    private readonly AwayView _away = new();
    private readonly MomentumView _momentum;
    private readonly SettingsView _settings;
    private readonly BriefView _brief;

    internal MainWindow(
        WorkspaceSession session,
        CatalogSession catalog,
        AuthSessionStore auth,
        ClerkRestClient clerk,
        string baseUrl,
        AccountSyncSession sync,
        EarlySyncStart earlySync,
        AppUpdateController updates)
    {
        ArgumentNullException.ThrowIfNull(earlySync);
        ArgumentNullException.ThrowIfNull(updates);
        WelsabexWindows.Dress(this);
        _earlySync = earlySync;
        _updates = updates;

        _presenter = new ShellPresenter(session, catalog, auth, baseUrl, sync, new LauncherExternalLinkOpener())
        {
            Clerk = clerk,
            Clipboard = new ClipboardTextWriter(),
            ConsentLinkOpener = new LauncherRawLinkOpener(),
            SprintPickStore = new SprintPickStore(),
            HeldSprintWriteStore = new HeldSprintWriteStore(),
        };
        var connections = Own(new AgentConnectionsClient());
        var workspaces = Own(new WorkspacesClient());
        var teams = Own(new TeamsClient());
        _presenter.AgentConnections = connections;
        _presenter.AgentEnablement = connections;
        _presenter.ConsentClient = connections;
        _presenter.Brief = Own(new BriefClient());
        _presenter.BriefProposals = Own(new BriefProposalsClient());
        _presenter.Workspaces = workspaces;
        _presenter.WorkspaceCreate = workspaces;
        _presenter.WorkspaceWrites = workspaces;
        _presenter.Invitations = workspaces;
        _presenter.Teams = teams;
        _presenter.TeamWrites = teams;
        _presenter.Availability = Own(new AvailabilityClient());
        _presenter.MomentumClient = Own(new WorldModelMomentumClient());

        AgentBoardInk ink = new();
        _surface = new TaskSurfaceControls(ink);
        _agents = new AgentsBoardView(ink);
        _agentSheet = new AgentTaskSheetView(ink);
        _momentum = new MomentumView(_away);
        _settings = new SettingsView(_presenter);
        _brief = new BriefView(_presenter);
        _overlay = new OverlayLayer(_presenter.AnswerOverlay);

        (_work, _stage, _boardStage, _expandedStage) = LayOutWork();
        _root = LayOut();
        _announcer = new AgentNoticeAnnouncer(_root);
        Content = _root;

        JoinChrome();
        JoinWork();
        JoinSections();
        JoinIntroduction();

        _presenter.StateChanged += OnStateChanged;
        _updates.StateChanged += OnUpdatesChanged;
        Closed += OnClosed;
        Render(_presenter.State);
    }

    /// <summary>The launch's start of the workspace host and the catalog; the presenter follows both
    /// through their conditions, and the window draws what the start left.</summary>
    internal async Task AdoptWorkspaceStartAsync(Task workspaceStart)
    {
        ArgumentNullException.ThrowIfNull(workspaceStart);
        await workspaceStart;
        Render(_presenter.State);
    }

    /// <summary>
    /// The launch's session restore. The sync host's first start (begun at launch, or now) is adopted
    /// first, so the presenter's reconcile of the restored account finds it started.
    /// </summary>
    internal async Task AdoptSessionRestoreAsync(Task<AuthError?> restore)
    {
        ArgumentNullException.ThrowIfNull(restore);
        await _earlySync.AdoptAsync();
        await _presenter.AdoptSessionRestoreAsync(restore);
    }

    internal void ReceiveConsentLink(ConsentLink link) => _presenter.ReceiveConsentLink(link);

    internal void BringToFront()
    {
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    private T Own<T>(T client) where T : IDisposable
    {
        _clients.Add(client);
        return client;
    }

    /// <summary>The sidebar beside the header over the section's body; the switcher, the new-project sheet,
    /// the overlay layer and the introduction spotlight over everything.</summary>
    private Grid LayOut()
    {
        var body = new Grid();
        body.Children.Add(_work);
        body.Children.Add(_headsUp.Root);
        body.Children.Add(_momentum.Root);
        body.Children.Add(_settings.Root);
        body.Children.Add(_brief.Root);

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(body, 1);
        content.Children.Add(_header.Root);
        content.Children.Add(body);

        var root = new Grid { Background = Palette.Brush("WelsabexCanvas") };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SidebarView.Width) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(content, 1);
        root.Children.Add(_sidebar.Root);
        root.Children.Add(content);
        foreach (var top in new FrameworkElement[] { _switcher.Root, _newProject.Root, _overlay.Root, _spotlight.Root })
        {
            Grid.SetColumnSpan(top, 2);
            root.Children.Add(top);
        }

        return root;
    }

    private void OnStateChanged(ShellState state) => DispatcherQueue.TryEnqueue(() => Render(state));

    /// <summary>The update controller's state: the General pane shows it; an apply closes the app, since
    /// the update is applied after the process exits.</summary>
    private void OnUpdatesChanged(object? sender, AppUpdateState state) => DispatcherQueue.TryEnqueue(() =>
    {
        if (state.Stage == AppUpdateStage.Apply)
        {
            Close();
            return;
        }

        Render(_presenter.State);
    });

    /// <summary>Draws every view from <paramref name="state"/>.</summary>
    private void Render(ShellState state)
    {
        if (_closed)
        {
            return;
        }

        var now = _presenter.Time.GetUtcNow();
        RenderChrome(state, now);
        RenderWork(state, now);
        RenderSections(state, now);
        RenderIntroduction(state);
        if (AgentNoticePresentation.For(state) is { } notice)
        {
            _announcer.Observe(notice);
        }
    }

    private static void Show(UIElement element, bool shown) =>
        element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The presenter stops and the clients it used are released; App disposes the sessions.</summary>
    private void OnClosed(object sender, WindowEventArgs args)
    {
        _closed = true;
        _presenter.StateChanged -= OnStateChanged;
        _updates.StateChanged -= OnUpdatesChanged;
        _presenter.Dispose();
        _loading.Dispose();
        _clients.ForEach(client => client.Dispose());
    }
}
