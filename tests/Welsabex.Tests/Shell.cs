using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.App.Shell;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>
/// A ShellPresenter joined the way the app joins it: the three sessions on the host stand-in over a
/// workspace folder of its own, the auth store signed in against the API and Clerk stand-ins, and the
/// API clients the window hands it.
/// </summary>
internal sealed class Shell : IAsyncDisposable
{
    private static readonly HostSpawnCheck Cleared = _ => Task.FromResult<SpawnClearance>(new SpawnClearance.Cleared());

    private static readonly string Host = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "Welsabex.Tests"), Path.Combine("stubs", "Welsabex.Stubs.Host")),
        "Welsabex.Stubs.Host.dll");

    private readonly List<IDisposable> _owned = [];

    private Shell(StandIns stand, WorkspaceLocation location, IExternalLinkOpener? opener)
    {
        Stand = stand;
        Location = location;
        Catalog = new CatalogSession(location, Cleared);
        Session = new WorkspaceSession(location, Cleared);
        Sync = new AccountSyncSession(location, Cleared, ApiBaseUrl.SyncOverride(stand.Api.ToString()));
        Clerk = Own(stand.NewClerk());
        Auth = new AuthSessionStore(Own(new AuthApiClient(stand.Api)), new AuthSessionStoreTests.Tokens(null), Clerk);
        Presenter = new ShellPresenter(Session, Catalog, Auth, stand.Api.ToString(), Sync, opener);
        Presenter.Clerk = Clerk;
        var connections = Own(new AgentConnectionsClient());
        var workspaces = Own(new WorkspacesClient());
        var teams = Own(new TeamsClient());
        Presenter.AgentConnections = connections;
        Presenter.AgentEnablement = connections;
        Presenter.ConsentClient = connections;
        Presenter.Brief = Own(new BriefClient());
        Presenter.BriefProposals = Own(new BriefProposalsClient());
        Presenter.Workspaces = workspaces;
        Presenter.WorkspaceCreate = workspaces;
        Presenter.WorkspaceWrites = workspaces;
        Presenter.Invitations = workspaces;
        Presenter.Teams = teams;
        Presenter.TeamWrites = teams;
        Presenter.Availability = Own(new AvailabilityClient());
        Presenter.MomentumClient = Own(new WorldModelMomentumClient());
    }

    public StandIns Stand { get; }
    public WorkspaceLocation Location { get; }
    public CatalogSession Catalog { get; }
    public WorkspaceSession Session { get; }
    public AccountSyncSession Sync { get; }
    public ClerkRestClient Clerk { get; }
    public AuthSessionStore Auth { get; }
    public ShellPresenter Presenter { get; }
    public ShellState State => Presenter.State;

    /// <summary>
    /// Starts a shell whose workspace holds one project, <paramref name="project"/>, as the app does at
    /// launch; signed in as a new account unless <paramref name="signIn"/> is false; the workspace and
    /// catalog are left for the test to start when <paramref name="launch"/> is false; links open through <paramref name="opener"/>.
    /// </summary>
    public static async Task<Shell> StartAsync(StandIns stand, bool signIn = true, string? project = "Plans", bool launch = true, IExternalLinkOpener? opener = null)
    {
        var location = new WorkspaceLocation(Directory.CreateTempSubdirectory("welsabex-shell-").FullName, Host);
        if (project is not null)
        {
            await using CatalogSession catalog = new(location, Cleared);
            await catalog.StartAsync();
            await catalog.CreateProjectAsync("p1", project, makeActive: true);
        }

        var shell = new Shell(stand, location, opener);
        if (signIn)
        {
            await shell.SignInAsync($"ann-{Guid.NewGuid():N}@example.com");
        }

        if (launch)
        {
            await ShellPresenter.StartWorkspaceAtLaunchAsync(shell.Catalog, shell.Session);
            await shell.Until(state => state.Host is HostCondition.Ready && state.Catalog is CatalogCondition.Ready);
        }

        return shell;
    }

    /// <summary>Signs the auth store in by email code through the Clerk stand-in.</summary>
    public async Task SignInAsync(string email)
    {
        await Clerk.StartEmailCodeSignInAsync(email);
        Assert.Null(await Auth.SignInAsync(await Clerk.VerifyEmailCodeAsync(await Stand.CodeAsync(email))));
    }

    /// <summary>The first state, from now on, that <paramref name="done"/> accepts.</summary>
    public async Task<ShellState> Until(Func<ShellState, bool> done, int seconds = 60)
    {
        var reached = new TaskCompletionSource<ShellState>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check(ShellState state)
        {
            if (done(state)) reached.TrySetResult(state);
        }

        Presenter.StateChanged += Check;
        try
        {
            Check(Presenter.State);
            var finished = await Task.WhenAny(reached.Task, Task.Delay(TimeSpan.FromSeconds(seconds)));
            return finished == reached.Task ? reached.Task.Result : throw new TimeoutException("The shell never reached the awaited state.");
        }
        finally
        {
            Presenter.StateChanged -= Check;
        }
    }

    /// <summary>Makes what an agent makes on the open shared project (see <see cref="StandIns.AgentAsync"/>), as the signed-in account.</summary>
    public Task<JsonObject> AgentAsync(string what, object body)
    {
        var target = BriefTarget.Of(State.ActiveSharedBinding)!;
        var json = JsonSerializer.SerializeToNode(body)!.AsObject();
        json["workspace_id"] = target.WorkspaceId;
        json["project_id"] = target.ProjectId;
        return Stand.AgentAsync(Auth.State.CurrentSession!.Tokens.AccessToken, what, json);
    }

    public async ValueTask DisposeAsync()
    {
        Presenter.Dispose();
        await Sync.DisposeAsync();
        await Session.DisposeAsync();
        await Catalog.DisposeAsync();
        _owned.ForEach(owned => owned.Dispose());
        Directory.Delete(Location.WorkspaceRootPath, recursive: true);
    }

    private T Own<T>(T owned) where T : IDisposable
    {
        _owned.Add(owned);
        return owned;
    }
}

/// <summary>Records the links the presenter opens in the browser.</summary>
internal sealed class LinkOpener : IExternalLinkOpener
{
    public List<Uri> Opened { get; } = [];

    public Task<bool> OpenAsync(Uri url)
    {
        Opened.Add(url);
        return Task.FromResult(true);
    }
}
