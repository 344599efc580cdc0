/*
 * Exercises the release-mark rule for build 6.0.0: read the recorded release, decide whether to
 * level it, carry on or refuse, and present any refusal with its way out. The spawn gate levels
 * the mark and can undo that only while nobody else has rewritten it, and a newer mark blocks a
 * release spawn but not a development one. The last test checks the update controller when the app
 * is not installed. Each test writes its mark under its own temporary folder, which Dispose
 * removes.
 */
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.Tests;

public sealed class VersionGateTests : IDisposable
{
    private static readonly ReleaseVersion Ours = new(6, 0, 0);
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private ReleaseMarkFile Mark(string? text)
    {
        // The path is built without touching disk. When text is null, no file exists, which stands
        // for a mark that was never written.
        ReleaseMarkFile mark = new(Path.Combine(_folder, "Welsabex", "release-mark"));
        if (text is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mark.Path)!);
            File.WriteAllText(mark.Path, text);
        }

        return mark;
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// A missing or older mark is levelled, and an equal one carries on, even with a trailing
    /// newline. 6.10.0 counts as newer than 6.0.0, so parts compare as numbers, 10 &gt; 0, not as
    /// text. "6.0" has only two parts and is unreadable.
    /// </summary>
    [Theory]
    [InlineData(null, "level")]
    [InlineData("5.9.12", "level")]
    [InlineData("6.0.0\n", "carry on")]
    [InlineData("6.10.0", "refuse: Newer 6.10.0")]
    [InlineData("6.0", "refuse: Unreadable")]
    public void TheLaunchDecisionFollowsTheMark(string? mark, string expected)
    {
        string decided = ReleaseMarkRule.Decide(Ours, Mark(mark).Read()).Match(
            levelAndCarryOn: () => "level",
            carryOn: () => "carry on",
            refuse: refusal => "refuse: " + refusal.Match(newer => $"Newer {newer.Recorded}", _ => "Unreadable"));

        Assert.Equal(expected, decided);
    }

    [Fact]
    public async Task ARefusalIsResetThenTheWorkspaceOpensAndTheMarkIsLevelled()
    {
        ReleaseMarkFile mark = Mark("not a version");
        Refusal? refusal = null;
        // Each branch answers an Action, and the chosen one is invoked at once. Only the refuse
        // branch captures the refusal.
        ReleaseMarkRule.Decide(Ours, mark.Read()).Match(
            levelAndCarryOn: () => () => { }, carryOn: () => () => { }, refuse: r => () => refusal = r)();
        VersionRefusalPresentation shown = VersionRefusalPresentation.For(refusal!, BuildKind.Release);
        Assert.Equal("Welsabex could not check this workspace", shown.Title);
        // In a release build, an unreadable mark offers Reset as its way out.
        Assert.IsType<RefusalWayOut.Reset>(shown.WayOut);

        bool proceeded = false;
        (await mark.ResetAsync()).Match(proceed: () => () => proceeded = true, refused: _ => () => { })();
        Assert.True(proceeded);
        // After the reset, the gate clears the spawn and levels the mark to 6.0.0.
        Assert.IsType<SpawnClearance.Cleared>(await SpawnGates.For(BuildKind.Release, mark, Ours)(CancellationToken.None));
        Assert.Equal(new RecordedRelease.At(Ours), mark.Read());
    }

    [Fact]
    public async Task TheGateRefusesASpawnBehindTheMarkUnlessTheBuildMayOpenAnyway()
    {
        ReleaseMarkFile mark = Mark("7.0.0");
        WelsabexHostOptions options = new()
        {
            HostExecutablePath = Path.Combine(_folder, "no-host"),
            Launch = new HostLaunch.Catalog(_folder),
            SpawnCheck = SpawnGates.For(BuildKind.Release, mark, Ours),
        };

        // The host path does not exist, so the refusal must come from the gate before any start,
        // with a version-check treatment and a message naming 7.0.0.
        WelsabexHostException refused = await Assert.ThrowsAsync<WelsabexHostException>(
            () => GuardedSpawn.StartAsync(options, CancellationToken.None));
        Assert.Equal(BoundaryFailureTreatment.VersionCheckRefused, refused.Error.Treatment);
        Assert.StartsWith("Welsabex 7.0.0 has already opened your workspace", refused.Error.UserMessage);

        // A development build is cleared despite the newer mark and leaves it at 7.0.0.
        Assert.IsType<SpawnClearance.Cleared>(await SpawnGates.For(BuildKind.Development, mark, Ours)(CancellationToken.None));
        Assert.Equal(new RecordedRelease.At(new(7, 0, 0)), mark.Read());
    }

    [Fact]
    public async Task UndoPutsBackTheLevelledMarkOnlyWhileNothingElseWroteIt()
    {
        ReleaseMarkFile mark = Mark("5.0.0");
        HostSpawnCheck gate = SpawnGates.For(BuildKind.Release, mark, Ours);

        var first = (SpawnClearance.Cleared)await gate(CancellationToken.None);
        Assert.Equal(new RecordedRelease.At(Ours), mark.Read());
        // The undo restores the earlier 5.0.0 because nothing else wrote the mark.
        await first.UndoIfNothingWritten(CancellationToken.None);
        Assert.Equal(new RecordedRelease.At(new(5, 0, 0)), mark.Read());

        var second = (SpawnClearance.Cleared)await gate(CancellationToken.None);
        // Another writer records 6.1.0 after the gate levelled the mark, so the undo must leave
        // that text untouched.
        File.WriteAllText(mark.Path, "6.1.0");
        await second.UndoIfNothingWritten(CancellationToken.None);
        Assert.Equal("6.1.0", File.ReadAllText(mark.Path));
    }

    [Fact]
    public async Task AnAppThatIsNotInstalledSaysSoAndOffersNoUpdate()
    {
        List<AppUpdateState> published = [];
        using AppUpdateController updates = new(VelopackAppUpdater.For(BuildKind.Release), Ours, work => work());
        updates.StateChanged += (_, state) => published.Add(state);

        await updates.StartAsync();
        await updates.RequestAsync(AppUpdateAction.Check);

        // The test run is not an installed app, so checking publishes exactly one state. That
        // state reports NotInstalled, offers no action and is the controller's current state.
        AppUpdateState state = Assert.Single(published);
        Assert.Equal(AppUpdateUnavailable.NotInstalled, state.Unavailable);
        Assert.Null(state.Action);
        Assert.Same(state, updates.State);
    }
}
