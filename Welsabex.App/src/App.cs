using System.Diagnostics.CodeAnalysis;
using Welsabex.App.Shell;
using Welsabex.Auth;
using Welsabex.Boundary;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace Welsabex.App;

public partial class App : Application
{
    private WorkspaceSession? _session;
    private CatalogSession? _catalog;
    private AccountSyncSession? _sync;
    private MainWindow? _window;
    private VersionRefusalWindow? _refusal;
    private AuthApiClient? _api;
    private ClerkRestClient? _clerk;
    private AuthSessionStore? _auth;
    private AppUpdateController? _updates;
    private ConsentLink? _pendingLink;
    private DispatcherQueue? _ui;

    public App(ConsentLink? coldLink)
    {
        _pendingLink = coldLink;
        InitializeComponent();
    }

    // The version decision: we match the record's own verdict, we level its
    // threshold when we are ahead, and we stand down when it is ahead of us.
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Cached before anything can activate, so the first redirect does not
        // race the dispatcher lookup.
        _ui = DispatcherQueue.GetForCurrentThread();
        AppInstance.GetCurrent().Activated += OnRedirectedActivation;

        var mark = ReleaseMarkFile.Default();
        var ours = ReleaseVersion.Of(typeof(App).Assembly.GetName().Version);
        var spawnCheck = SpawnGates.For(Build, mark, ours);

        ReleaseMarkRule.Decide(ours, mark.Read()).Match(
            levelAndCarryOn: () => () => OpenWorkspace(spawnCheck),
            carryOn: () => () => OpenWorkspace(spawnCheck),
            refuse: refusal => () => ShowRefusal(mark, refusal, spawnCheck))();
    }

    private static BuildKind Build =>
#if CANARY
        BuildKind.Canary;
#else
        BuildKind.Release;
#endif

    // A refusal is the whole application for as long as it stands: the
    // block-level presentation, a quit affordance, and a reset affordance.
    private void ShowRefusal(ReleaseMarkFile mark, Refusal refusal, HostSpawnCheck spawnCheck)
    {
        VersionRefusalWindow window = new(VersionRefusalPresentation.For(refusal, Build));
        _refusal = window;

        window.QuitRequested += window.Close;
        window.ResetConfirmed += async () =>
        {
            (await mark.ResetAsync()).Match(
                proceed: () => () => LeaveRefusal(spawnCheck),
                refused: detail => () => window.ShowResetFailure(detail))();
        };

        window.OpenAnywayRequested += () => LeaveRefusal(spawnCheck);

        window.Activate();
    }

    private void LeaveRefusal(HostSpawnCheck spawnCheck)
    {
        VersionRefusalWindow? window = _refusal;
        _refusal = null;

        OpenWorkspace(spawnCheck);

        window?.Close();
    }

    private void OpenWorkspace(HostSpawnCheck spawnCheck)
    {
        WorkspaceLocation location = WorkspaceLocation.Default();
        _session = new WorkspaceSession(location, spawnCheck);
        _catalog = new CatalogSession(location, spawnCheck);

        string baseUrl = new AuthSettingsStore().LoadMigratedBaseUrl();
        _api = new AuthApiClient(new Uri(baseUrl));
        _clerk = new ClerkRestClient(new AuthSettingsStore().LoadMigratedClerkInstance());
        var tokenStore = new DpapiRefreshTokenStore();
        _auth = new AuthSessionStore(_api, tokenStore, _clerk);

        _sync = new AccountSyncSession(
            location, spawnCheck, ApiBaseUrl.SyncOverride(baseUrl));

        EarlySyncStart earlyStart = new(_sync.StartAsync);
        if (File.Exists(tokenStore.FilePath))
        {
            // Under the launch correlation so everything the early start does
            // is attributable to this launch.
            using (ShellPresenter.CorrelateLaunch(_session))
            {
                earlyStart.Begin();
            }
        }

        Task workspaceStart = ShellPresenter.StartWorkspaceAtLaunchAsync(_catalog, _session);

        var auth = _auth;
        Task<AuthError?> restore = Task.Run(() => auth.BootstrapAsync());

        ReleaseVersion ours = ReleaseVersion.Of(typeof(App).Assembly.GetName().Version);
        _updates = new AppUpdateController(
            VelopackAppUpdater.For(Build),
            ours,
            work => _window?.DispatcherQueue.TryEnqueue(() => work()));

        _window = new MainWindow(
            _session, _catalog, _auth, _clerk, baseUrl, _sync, earlyStart, _updates);
        _window.Closed += OnWindowClosed;

        // Opens maximised, applied before anything is shown.
        WelsabexWindows.OpenMaximised(_window);
        _window.Activate();
        _updates.StartAsync();

        // Load and catalogue are on their own strands; the window adopts both.
        _window.AdoptWorkspaceStartAsync(workspaceStart);
        _window.AdoptSessionRestoreAsync(restore);

        // A consent link the process itself was launched with.
        ConsentLink? consent = _pendingLink;
        if (consent is not null)
        {
            _pendingLink = null;
            _window.ReceiveConsentLink(consent);
        }
    }

    // A second launch is redirected here instead of opening a second process.
    private void OnRedirectedActivation(object? sender, AppActivationArguments args)
    {
        ConsentLink? link = ConsentLink.FromArguments(RedirectedArguments(args));
        _ui?.TryEnqueue(() =>
        {
            _window?.BringToFront();

            // A refusal is the whole application while it stands; a redirected
            // launch puts the operator back at it rather than behind it.
            _refusal?.BringToFront();

            if (link is null)
            {
                return;
            }

            if (_window is { } window)
            {
                window.ReceiveConsentLink(link);
            }
            else
            {
                _pendingLink ??= link;
            }
        });
    }

    private static IReadOnlyList<string> RedirectedArguments(AppActivationArguments args)
    {
        if (args.Kind is ExtendedActivationKind.Launch
            && args.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch)
        {
            return CommandLine.Split(launch.Arguments);
        }

        return [];
    }

    // Closed is raised on the window's thread. The clients are released and
    // each session is disposed in turn, best effort.
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Redundancy", "RCS1163:Unused parameter.",
        Justification = "Signature fixed by the Closed handler delegate.")]
    private async void OnWindowClosed(object sender, WindowEventArgs args)
    {
        WorkspaceSession? session = _session;
        CatalogSession? catalog = _catalog;
        AccountSyncSession? sync = _sync;
        _session = null;
        _catalog = null;
        _sync = null;
        _api?.Dispose();
        _clerk?.Dispose();
        _updates?.Dispose();
        _updates = null;
        _api = null;
        _clerk = null;
        _auth = null;

        try
        {
            if (catalog is not null)
            {
                await catalog.DisposeAsync();
            }
        }
        catch (Exception)
        {
        }

        try
        {
            if (sync is not null)
            {
                await sync.DisposeAsync();
            }
        }
        catch (Exception)
        {
        }

        if (session is null)
        {
            return;
        }

        try
        {
            await session.DisposeAsync();
        }
        catch (Exception)
        {
            // Best effort: the process is about to exit.
        }
    }
}
