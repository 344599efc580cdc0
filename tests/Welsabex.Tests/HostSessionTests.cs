using Welsabex.App.Shell;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>The sessions, each starting the host stand-in (stubs/Welsabex.Stubs.Host) on a workspace of its own.</summary>
public sealed class HostSessionTests(StandIns stand) : IClassFixture<StandIns>, IDisposable
{
    /// <summary>
    /// Answers Cleared for every spawn, so no session waits on a clearance decision.
    /// </summary>
    private static readonly HostSpawnCheck Cleared = _ => Task.FromResult<SpawnClearance>(new SpawnClearance.Cleared());

    /// <summary>The stand-in's build output: the stubs folder's twin of this test assembly's folder.</summary>
    private static readonly string Host = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "Welsabex.Tests"), Path.Combine("stubs", "Welsabex.Stubs.Host")),
        "Welsabex.Stubs.Host.dll");

    private readonly WorkspaceLocation _location = new(Directory.CreateTempSubdirectory("welsabex-").FullName, Host);

    /// <summary>
    /// The recursive delete removes everything the host wrote under the workspace root.
    /// </summary>
    public void Dispose() => Directory.Delete(_location.WorkspaceRootPath, recursive: true);

    private static string Id() => WorkspaceCommand.NewCommandId();

    /// <summary>
    /// Creates in Backlog with empty other fields; the host, not this builder, refuses the blank
    /// title used below.
    /// </summary>
    private static WorkspaceCommand Create(string title) => WorkLaneCommands.Create(Id(), WorkLane.Backlog, title, "", "")!;

    /// <summary>
    /// Fails the test unless the host is Ready, then lists the titles of the lane's active cards.
    /// </summary>
    private static string[] Titles(HostCondition condition, WorkLane lane) =>
        [.. Assert.IsType<HostCondition.Ready>(condition).Board.Columns.Single(c => c.Id == lane).ActiveItems.Select(card => card.Title)];

    [Fact]
    public async Task BoardChangesAreKeptByTheHostAndOutliveTheSession()
    {
        // The catalog session creates p1 and makes it active, and it is disposed before the
        // workspace session opens that project.
        await using (CatalogSession catalog = new(_location, Cleared))
        {
            await catalog.StartAsync();
            Assert.IsType<CatalogOutcome.Applied>(await catalog.CreateProjectAsync("p1", "Plans", makeActive: true));
        }

        WorkspaceSession session = new(_location, Cleared);
        await session.StartAsync();
        Assert.Empty(Titles(session.Condition, WorkLane.Backlog));
        // Applied carries the created item's id, which the move below needs.
        string plan = Assert.IsType<DispatchOutcome.Applied>(await session.DispatchAsync(Create("Write the plan"))).CreatedItemId!;
        await session.DispatchAsync(Create("Review it"));
        await session.DispatchAsync(WorkLaneCommands.Move(Id(), plan, WorkLane.InProgress)!);
        // ReadBoardAsync reads the board again from the host, not from the cached Condition.
        Assert.Equal(["Write the plan"], Titles(await session.ReadBoardAsync(), WorkLane.InProgress));

        // A command without a title is the host's to refuse, and it changes nothing.
        DispatchOutcome.Refused refused = Assert.IsType<DispatchOutcome.Refused>(await session.DispatchAsync(Create(" ")));
        Assert.Equal(HostErrorKind.CommandRejected, refused.Error.Kind);
        // It is disposed explicitly so the next session has to read what the host kept.
        await session.DisposeAsync();

        await using WorkspaceSession again = new(_location, Cleared);
        await again.StartAsync();
        Assert.Equal(["Write the plan"], Titles(again.Condition, WorkLane.InProgress));
        Assert.Equal(["Review it"], Titles(again.Condition, WorkLane.Backlog));
        // Three events: two creates and one move; the refused command added none.
        Assert.Equal(3, Assert.IsType<HostCondition.Ready>(again.Condition).Board.EventCount);
    }

    [Fact]
    public async Task TheCatalogCreatesAndRenamesProjects()
    {
        await using CatalogSession catalog = new(_location, Cleared);
        await catalog.StartAsync();
        await catalog.CreateProjectAsync("p1", "Alpha", makeActive: false);

        CatalogOutcome renamed = await catalog.RenameProjectAsync("p1", "Beta");

        ProjectCatalog projects = Assert.IsType<CatalogOutcome.Applied>(renamed).Snapshot.Catalog;
        // p1 is reported as active although it was created with makeActive false, and it is the
        // only project, now named Beta.
        Assert.Equal(("p1", "Beta"), (projects.ActiveProjectID, Assert.Single(projects.Projects).Name));
        // Renaming an id that is not in the catalog is refused.
        Assert.IsType<CatalogOutcome.Refused>(await catalog.RenameProjectAsync("p9", "Gamma"));
    }

    [Fact]
    public async Task ASharedProjectIsBoundOpenedWrittenAndPolled()
    {
        // With no API base, a made-up credential and made-up ids are enough to bind, open and
        // write.
        await using AccountSyncSession sync = new(_location, Cleared, null);
        Assert.IsType<SyncOutcome.Applied>(await sync.StartAsync());
        SyncCredential me = new("token", "user-1");

        SyncSession bound = Assert.IsType<SyncOutcome.Applied>(await sync.BindAsync(me, "ws-1", "sp-1", "p1")).Projection;
        Assert.Equal("sp-1", Assert.Single(bound.Projects).ServerProjectId);
        Assert.IsType<SharedBoardOutcome.Loaded>(await sync.OpenAsync(me, "p1"));
        SharedWriteOutcome written = await sync.DispatchAsync(me, Create("Shared task"));
        // The poller is built on the session and its current projection; one tick reads the shared
        // board back.
        PollTick tick = await new SharedBoardPoller(sync, sync.Projection!).TickAsync(me, DateTimeOffset.UtcNow);

        SharedBoardSnapshot polled = Assert.IsType<PollTick.Polled>(tick).Snapshot;
        Assert.Equal("p1", polled.Sync.ActiveProjectId);
        // The polled board's one active item is the task just written.
        Assert.Equal(Assert.IsType<SharedWriteOutcome.Written>(written).CreatedItemId, Assert.Single(polled.Board[0].ActiveItems).Id);
    }

    [Fact]
    public async Task StartedWithTheApiTheSyncHostTakesTheServersProjectsAndMembers()
    {
        string memberEmail = $"mo-{Guid.NewGuid():N}@example.com";
        (string owner, string member) = (await stand.TokenAsync($"ow-{Guid.NewGuid():N}@example.com"), await stand.TokenAsync(memberEmail));
        using WorkspacesClient client = new();
        SharedWorkspaceWithProjects created = await client.CreateAsync(stand.Api, owner, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        await client.InviteAsync(stand.Api, owner, created.Workspace.Id, memberEmail);
        PendingProjectInvite invite = Assert.Single(await client.ListPendingProjectInvitesAsync(stand.Api, member));
        SharedWorkspaceMemberSummary[] members = [.. (await client.AcceptProjectInviteAsync(stand.Api, member, invite.Id)).Workspace.Members];
        // The member's user id is found among the accepted workspace's members by email, as a
        // string for the credential.
        SyncCredential me = new(member, members.Single(m => m.Email == memberEmail).UserId.ToString());

        await using AccountSyncSession sync = new(_location, Cleared, ApiBaseUrl.SyncOverride(stand.Api.ToString()));
        await sync.StartAsync();
        // Reconcile lists the server project as unbound until it is bound to local p1.
        UnboundSharedProject listed = Assert.Single(Assert.IsType<SyncOutcome.Applied>(await sync.ReconcileAsync(me)).Projection.UnboundProjects);
        Assert.Equal((created.Projects[0].Id.ToString(), "Roadmap"), (listed.ServerProjectId, listed.ProjectName));
        SyncSession bound = Assert.IsType<SyncOutcome.Applied>(await sync.BindAsync(me, listed.WorkspaceId, listed.ServerProjectId, "p1")).Projection;
        // The bound project keeps the member role and the collective board mode from the server.
        Assert.Equal((SharedWorkspaceRole.Member, ProjectBoardMode.Collective), (Assert.Single(bound.Projects).Role, bound.Projects[0].BoardMode));
        Assert.IsType<SharedBoardOutcome.Loaded>(await sync.OpenAsync(me, "p1"));

        SharedRoster roster = (await sync.RosterAsync())!;
        // The roster mirrors the server's members: the owner flag becomes the role, and the
        // display name falls back to the email.
        Assert.Equal(
            members.Select(m => (m.UserId.ToString(), m.IsOwner ? SharedWorkspaceRole.Owner : SharedWorkspaceRole.Member, m.DisplayName ?? m.Email)),
            roster.Members.Select(m => (m.UserId, m.Role, m.DisplayName!)));
    }
}
