using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// For each run of the coach's tour, how far the user has advanced through it,
/// together with the runs that matched at the last observation.
public sealed record IntroductionCoachOrdinals
{
    private IntroductionCoachOrdinals(IReadOnlyDictionary<IntroductionCoachRun, int> values,
        IReadOnlySet<IntroductionCoachRun> matching)
    {
        Values = values;
        Matching = matching;
    }

    /// No run advanced past its first alternative.
    public static IntroductionCoachOrdinals Empty { get; } =
        new(new Dictionary<IntroductionCoachRun, int>(), new HashSet<IntroductionCoachRun>());

    /// The ordinal each run has advanced to. A run not in this is at zero.
    public IReadOnlyDictionary<IntroductionCoachRun, int> Values { get; }

    /// The runs matching at the last observation. Re-entry is detected by
    /// comparing against these, so it is a diff between observations.
    public IReadOnlySet<IntroductionCoachRun> Matching { get; }

    /// A pass over the manifest at the current navigation.
    public IntroductionCoachOrdinals Observing(IReadOnlyList<IntroductionCoachStep> coach,
        NavigationSection section, bool creatorOpen, bool draftHasTitle)
    {
        ArgumentNullException.ThrowIfNull(coach);

        var current = IntroductionCoachSelection.MatchingRuns(coach, section, creatorOpen, draftHasTitle);
        // This is a copy, so this instance keeps its values.
        var values = new Dictionary<IntroductionCoachRun, int>(Values);

        foreach (var run in current)
        {
            // A run resets only when it enters, meaning it matches now but did not last time, and
            // only if its rule says so. Example: Marking at 3, left, then entered again, is back
            // at 0. Other runs continue where they were.
            if (!Matching.Contains(run) && IntroductionCoachRunRule.RestartsOnReentry(run))
            {
                values[run] = 0;
            }
        }

        // Runs that have stopped matching drop out of Matching here, so their next match counts as
        // a re-entry.
        return new IntroductionCoachOrdinals(values, current);
    }

    /// Moves a run one step forward.
    public IntroductionCoachOrdinals Advancing(IntroductionCoachRun run) =>
        WithValue(run, Current(run) + 1);

    /// Moves a run one step back, never below zero.
    public IntroductionCoachOrdinals GoingBack(IntroductionCoachRun run) =>
        WithValue(run, Math.Max(0, Current(run) - 1));

    public int Current(IntroductionCoachRun run) =>
        Values.TryGetValue(run, out var value) ? value : 0;

    /// <summary>
    /// Matching is carried over unchanged, so advancing or going back is never an observation.
    /// </summary>
    private IntroductionCoachOrdinals WithValue(IntroductionCoachRun run, int value) =>
        new(new Dictionary<IntroductionCoachRun, int>(Values) { [run] = value }, Matching);
}

/// Whether an entry into a run restarts its ordinal rather than continuing
/// the existing one.
public static class IntroductionCoachRunRule
{
    /// Whether re-entering a run resets its ordinal to zero.
    public static bool RestartsOnReentry(IntroductionCoachRun run) =>
        run is IntroductionCoachRun.Recommendation or IntroductionCoachRun.Marking;
}
