using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Picks the introduction coach step to show for the current screen. Each step may belong to a run and carry an ordinal. The
/// server reports the ordinal each run has reached, and a run that has not reached any step reads as zero.</summary>
public static class IntroductionCoachSelection
{
    /// <summary>Keeps the steps whose precondition holds for the current screen. A step with no precondition matches every state. If a
    /// matching step belongs to no run, the first such step is returned. Otherwise the runs are taken in the order they first appear. For
    /// each run, the step with the highest ordinal that does not exceed the ordinal the run has reached is taken, and a missing ordinal
    /// counts as zero. The first run that has such a step wins. Returns null when nothing matches or no step is current.</summary>
    public static IntroductionCoachStep? Select(
        IReadOnlyList<IntroductionCoachStep> coach,
        NavigationSection section,
        bool creatorOpen,
        bool draftHasTitle,
        IReadOnlyDictionary<IntroductionCoachRun, int> ordinals)
    {
        ArgumentNullException.ThrowIfNull(coach);
        ArgumentNullException.ThrowIfNull(ordinals);
        // The list is materialised because it is scanned several times below.
        var matching = coach.Where(step => Matches(step.Requires, section, creatorOpen, draftHasTitle)).ToList();
        if (matching.Count == 0)
        {
            return null;
        }
        // a step that belongs to no run is shown ahead of every run's own step.
        var stray = matching.FirstOrDefault(step => step.Run is null);
        if (stray is not null)
        {
            return stray;
        }
        // each run's current step: the highest ordinal the run has reached. A step whose ordinal is above that point is ahead of the run and is skipped.
        var runs = new List<IntroductionCoachRun>();
        foreach (var step in matching)
        {
            // A list rather than a set keeps runs in first-appearance order, which decides which
            // run wins.
            if (step.Run is { } run && !runs.Contains(run))
            {
                runs.Add(run);
            }
        }
        foreach (var run in runs)
        {
            int held = ordinals.TryGetValue(run, out var at) ? at : 0;
            // A missing step ordinal counts as zero. With the run at 2 and steps at 1, 2 and 3,
            // step 2 is taken. Among steps with equal ordinals, the first in coach order wins
            // because OrderByDescending keeps the input order for ties.
            var current = matching
                .Where(step => step.Run == run && !((step.Ordinal ?? 0) > held))
                .OrderByDescending(step => step.Ordinal ?? 0)
                .FirstOrDefault();
            if (current is not null)
            {
                return current;
            }
        }
        return null;
    }

    /// <summary>Returns the runs that own at least one step whose precondition holds for this screen.</summary>
    public static IReadOnlySet<IntroductionCoachRun> MatchingRuns(
        IReadOnlyList<IntroductionCoachStep> coach,
        NavigationSection section,
        bool creatorOpen,
        bool draftHasTitle)
    {
        ArgumentNullException.ThrowIfNull(coach);
        // Steps without a run are left out, ordinals are ignored, and duplicate runs collapse into
        // one entry.
        return coach
            .Where(step => step.Run is not null)
            .Where(step => Matches(step.Requires, section, creatorOpen, draftHasTitle))
            .Select(step => step.Run!.Value)
            .ToHashSet();
    }

    private static bool Matches(IntroductionCoachPrecondition? requires, NavigationSection section, bool creatorOpen, bool draftHasTitle)
    {
        if (requires is null)
        {
            return true;
        }
        // A null CreatorOpen or DraftHasTitle leaves that condition unchecked.
        if (requires.CreatorOpen is { } wantsCreator && wantsCreator != creatorOpen)
        {
            return false;
        }
        if (requires.DraftHasTitle is { } wantsTitle && wantsTitle != draftHasTitle)
        {
            return false;
        }
        return MatchesSection(requires.Sections, section);
    }

    /// <summary>A missing match, or the Any arm, matches every section. The Only arm matches the sections it lists, and the Except arm
    /// matches every section it does not list. A match with no arm set matches nothing.</summary>
    private static bool MatchesSection(IntroductionCoachSectionMatch? match, NavigationSection section)
    {
        // Any is checked first, so it wins when several arms are set. Only is checked before
        // Except.
        if (match is null || match.Any is not null)
        {
            return true;
        }
        var wire = ToWire(section);
        if (match.Only is { Value: var only })
        {
            return only.Contains(wire);
        }
        if (match.Except is { Value: var except })
        {
            return !except.Contains(wire);
        }
        return false;
    }

    /// <summary>
    /// There is no fallback arm, so a section outside these four throws SwitchExpressionException.
    /// </summary>
    private static NavigationSectionWire ToWire(NavigationSection section) => section switch
    {
        NavigationSection.Work => NavigationSectionWire.Work,
        NavigationSection.HeadsUp => NavigationSectionWire.HeadsUp,
        NavigationSection.Momentum => NavigationSectionWire.Momentum,
        NavigationSection.Settings => NavigationSectionWire.Settings,
    };
}
