/*
 * Drives the board through a started Shell and its presenter, then reads the result through
 * BoardPresentation, so each assertion checks what the board view draws rather than the raw board.
 * Most tests seed cards through the session or the sync client, wait with shell.Until for a state
 * predicate, act through the presenter, and then assert on shell.State. Two tests need no shell:
 * one feeds shared-board replies into ShellState to see how a drawn move is kept or dropped, and
 * one exercises DoneClearPriming directly. All tests share one StandIns fixture.
 */
using System.Collections.Immutable;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 2, 7, 9 and 14 through ShellPresenter: the board's load and retry, seeing it, moving, deleting and clearing Done.</summary>
public sealed class BoardTests(StandIns stand) : IClassFixture<StandIns>
{
    /// <summary>
    /// A spawn check that answers Cleared at once, so the rival sessions opened in the retry test
    /// start their host and catalog without waiting on any clearance.
    /// </summary>
    private static readonly HostSpawnCheck Cleared = _ => Task.FromResult<SpawnClearance>(new SpawnClearance.Cleared());

    /// <summary>
    /// Gives each command a fresh command id and leaves the two trailing text arguments empty; the
    /// null-forgiving operator asserts that WorkLaneCommands.Create returned a command for the
    /// lane.
    /// </summary>
    private static WorkspaceCommand Create(WorkLane lane, string title) =>
        WorkLaneCommands.Create(WorkspaceCommand.NewCommandId(), lane, title, "", "")!;

    /// <summary>The titles the board view draws in <paramref name="lane"/>.</summary>
    private static string[] Lane(ShellState state, WorkLane lane) =>
        [.. BoardPresentation.For(state).Columns.Where(column => column.Lane == lane)
            .SelectMany(column => column.ActiveCards.Concat(column.BlockedCards)).Select(card => card.Title)];

    /// <summary>
    /// Fails the test unless the dispatch came back Applied, and answers the new item's id, which
    /// later steps pass to move, delete or select the card.
    /// </summary>
    private static async Task<string> CreateAsync(Shell shell, WorkLane lane, string title) =>
        Assert.IsType<DispatchOutcome.Applied>(await shell.Session.DispatchAsync(Create(lane, title))).CreatedItemId!;

    [Fact]
    public async Task The_local_board_shows_the_hosts_cards_and_moves_one()
    {
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        string plan = await CreateAsync(shell, WorkLane.Backlog, "Write the plan");

        // The predicate needs both the drawn card and a Ready load before the move is issued.
        await shell.Until(state => Lane(state, WorkLane.Backlog).Contains("Write the plan") && state.BoardLoad is BoardLoadState.Ready);
        await shell.Presenter.MoveCardAsync(plan, WorkLane.InProgress);

        // MoveCardAsync is awaited, so the drawn board is read straight from shell.State with no
        // further wait.
        Assert.Equal(["Write the plan"], Lane(shell.State, WorkLane.InProgress));
        Assert.Empty(Lane(shell.State, WorkLane.Backlog));
        Assert.IsType<WriteCondition.Idle>(shell.State.Write);
    }

    [Fact]
    public async Task A_done_card_is_deleted_and_clearing_Done_plays_its_celebration_once()
    {
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        // Two cards in Done and one in Backlog; the wait below holds until all three are drawn.
        string old = await CreateAsync(shell, WorkLane.Done, "Old");
        await CreateAsync(shell, WorkLane.Done, "Shipped");
        string open = await CreateAsync(shell, WorkLane.Backlog, "Open");
        await shell.Until(state => Lane(state, WorkLane.Done).Length == 2 && Lane(state, WorkLane.Backlog).Length == 1);

        // The backlog card is also asked to be deleted, but the assertions below require it to
        // stay drawn while only the done card "Old" goes.
        await shell.Presenter.DeleteCardAsync(open);
        await shell.Presenter.DeleteCardAsync(old);
        Assert.Equal(["Shipped"], Lane(shell.State, WorkLane.Done));
        Assert.Equal(["Open"], Lane(shell.State, WorkLane.Backlog));

        // The board that no longer holds the done cards is drawn while the clear is still expected.
        var celebrated = shell.Until(state => Lane(state, WorkLane.Done).Length == 0 && state.DoneClear is DoneClearArming.Expected);
        await shell.Presenter.ClearDoneAsync();
        await celebrated;
        Assert.IsType<DoneClearArming.Idle>(shell.State.DoneClear);
        Assert.Equal(["Open"], Lane(shell.State, WorkLane.Backlog));
    }

    [Fact]
    public async Task A_workspace_host_that_could_not_start_is_started_again_by_the_retry()
    {
        // launch: false leaves the workspace unstarted, so the rival sessions below can take the
        // location first and the start at launch is then triggered by hand.
        await using var shell = await Shell.StartAsync(stand, signIn: false, launch: false);
        // The workspace is open in another window, so this one's host and catalog cannot start.
        WorkspaceSession other = new(shell.Location, Cleared);
        CatalogSession otherCatalog = new(shell.Location, Cleared);
        // Both rivals must be running before this shell's own start, so that its host and catalog
        // meet a workspace already taken.
        await Task.WhenAll(other.StartAsync(), otherCatalog.StartAsync());
        await ShellPresenter.StartWorkspaceAtLaunchAsync(shell.Catalog, shell.Session);
        // The board and the catalog must each report failure, and the board's failure must offer a
        // retry for RetryBoardAsync to be the path out.
        var failed = await shell.Until(state => state.BoardLoad is BoardLoadState.Unavailable && state.Catalog is CatalogCondition.Failed);
        Assert.True(((BoardLoadState.Unavailable)failed.BoardLoad).Failure.OffersRetry);

        // Disposing both rivals frees the location; the single retry must then bring up host,
        // catalog and board together, as the final wait requires.
        await other.DisposeAsync();
        await otherCatalog.DisposeAsync();
        await shell.Presenter.RetryBoardAsync();

        await shell.Until(state => state.BoardLoad is BoardLoadState.Ready && state.Host is HostCondition.Ready && state.Catalog is CatalogCondition.Ready);
    }

    [Fact]
    public async Task A_bound_shared_project_shows_its_board_and_a_move_lands_on_it()
    {
        await using var shell = await Shell.StartAsync(stand);
        var session = shell.Auth.State.CurrentSession!;
        // The sync credential pairs the signed-in session's access token with the user id as a
        // string.
        SyncCredential me = new(session.Tokens.AccessToken, session.User.Id.ToString());
        using WorkspacesClient workspaces = new();
        var created = await workspaces.CreateAsync(stand.Api, me.AccessToken, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Personal, null));
        // Sync must be started, then bound, tying local project "p1" to the new workspace's first
        // project, then opened before a write can be dispatched.
        Assert.IsType<SyncOutcome.Applied>(await shell.Sync.StartAsync());
        await shell.Sync.BindAsync(me, created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");
        await shell.Sync.OpenAsync(me, "p1");
        // The task is written through Sync rather than the presenter, so the board learns of it
        // only by reading the shared board.
        string task = Assert.IsType<SharedWriteOutcome.Written>(await shell.Sync.DispatchAsync(me, Create(WorkLane.Backlog, "Shared task"))).CreatedItemId!;

        // The board is read again; the wait that follows requires edits to be routed to the shared
        // board and the task to be drawn there.
        await shell.Presenter.RetryBoardAsync();
        await shell.Until(state => state.EditsGoToSharedBoard && Lane(state, WorkLane.Backlog).Contains("Shared task"));
        // Selecting the task asks the shared board for its detail and the vocabulary it is worded with, at once.
        shell.Presenter.SelectCard(task);
        await shell.Until(state => state.SharedDetail is not null && state.SharedVocabulary is not null);

        await shell.Presenter.MoveCardAsync(task, WorkLane.InProgress);

        Assert.Equal(["Shared task"], Lane(shell.State, WorkLane.InProgress));
        // A fresh poll of the shared board confirms the server holds the task in InProgress, not
        // just the drawing.
        var polled = Assert.IsType<SharedBoardOutcome.Loaded>(await shell.Sync.PollAsync(me, null, default)).Snapshot;
        Assert.Equal(task, Assert.Single(polled.Board.Single(column => column.Id == WorkLane.InProgress).ActiveItems).Id);
        // The local board holds no active items, so the card drawn in InProgress can only have
        // come from the shared board.
        Assert.Empty(shell.State.Board!.Columns.SelectMany(column => column.ActiveItems));
    }

    [Fact]
    public async Task A_teammates_write_appears_on_the_shared_board_with_no_action()
    {
        await using var bo = await Shell.StartAsync(stand);
        await using var shell = await Shell.StartAsync(stand);
        // The first shell shares a project with the second; the returned delegate dispatches
        // commands as that first user.
        var asBo = await TaskTests.ShareAsync(bo, shell);
        await TaskTests.JoinAsync(shell);
        await shell.Until(state => state.ShowsSharedBoard, 90);

        // Nothing is done on the watching shell after this write: the card must reach its Backlog
        // lane unprompted.
        await asBo(Create(WorkLane.Backlog, "Teammate's"));
        await shell.Until(state => Lane(state, WorkLane.Backlog).Contains("Teammate's"), 90);
    }

    [Fact]
    public void A_drawn_move_stands_until_the_shared_board_shows_it_landed_or_moved_elsewhere()
    {
        // Each card's title equals its id, so the titles Lane returns can be compared with ids
        // directly.
        static BoardColumn Column(WorkLane lane, params string[] ids) => new()
        {
            Id = lane,
            Title = lane.ToString(),
            ActiveItems = [.. ids.Select(id => new WorkItemCard { Id = id, Title = id })],
            BlockedItems = [],
        };
        // A three-lane board with the single card "t1" in the given lane and the other two lanes
        // empty.
        static IReadOnlyList<BoardColumn> Board(WorkLane lane) =>
            [.. new[] { WorkLane.Backlog, WorkLane.InProgress, WorkLane.Done }.Select(each => each == lane ? Column(each, "t1") : Column(each))];
        static SharedReply Read(WorkLane lane) => SharedReply.None with { Board = Board(lane) };

        // The reply says "t1" is in Backlog while a drawn move, command "c1", carries it to
        // InProgress.
        var sent = ShellState.Initial.WithSharedReply(Read(WorkLane.Backlog))
            with { DrawnMoves = [new DrawnMove("c1", "t1", WorkLane.Backlog, WorkLane.InProgress)] };

        // The drawn move wins over the reply: "t1" is drawn in InProgress though the server still
        // shows Backlog.
        Assert.Equal(["t1"], Lane(sent, WorkLane.InProgress));
        // A reply that still shows the old lane keeps the move standing.
        Assert.Single(sent.WithSharedReply(Read(WorkLane.Backlog)).DrawnMoves);
        // A reply showing the target lane means the move landed, so it is dropped.
        Assert.Empty(sent.WithSharedReply(Read(WorkLane.InProgress)).DrawnMoves);
        // A reply showing a third lane also drops the move, and the card is then drawn where the
        // server put it.
        var elsewhere = sent.WithSharedReply(Read(WorkLane.Done));
        Assert.Empty(elsewhere.DrawnMoves);
        Assert.Equal(["t1"], Lane(elsewhere, WorkLane.Done));
    }

    [Fact]
    public void The_Done_clear_celebration_plays_only_for_cards_collected_while_a_clear_was_expected()
    {
        // Primes from Down with a clear expected; the four cases below run from this armed value
        // or from Down.
        var armed = DoneClearPriming.Down.Primed(expected: true);

        // Nothing collected: the priming stays armed and nothing plays.
        Assert.Equal(new DoneClearRender(armed, false), armed.Rendered(collected: 0, expected: true));
        // Three cards collected while expected: it plays once and falls back to Down.
        Assert.Equal(new DoneClearRender(DoneClearPriming.Down, true), armed.Rendered(collected: 3, expected: true));
        // The same collection without a clear expected does not play.
        Assert.False(armed.Rendered(collected: 3, expected: false).Plays);
        // An unprimed Down never plays, even when a clear is expected and cards were collected.
        Assert.False(DoneClearPriming.Down.Rendered(collected: 3, expected: true).Plays);
    }
}
