using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>An away declaration being written: which one (none for a new one), its kind and mode, and its days.</summary>
public sealed record AvailabilityDraft(
    Guid? Id,
    AvailabilityKind Kind,
    AvailabilityMode Mode,
    DateOnly From,
    DateOnly FirstFullDayBack)
{
    /// <summary>A new declaration for a day away starting today.</summary>
    public static AvailabilityDraft Empty(DateOnly today) =>
        new(null, AvailabilityKind.Holiday, AvailabilityMode.Unavailable, today, today.AddDays(1));

    /// <summary>The declaration as it is sent: the last day away is the day before the first full day back.</summary>
    public AvailabilityRequest Request() => new(Kind, Mode, From, FirstFullDayBack.AddDays(-1));

    /// <summary>Why this draft cannot be saved, or null when it can.</summary>
    public string? Validate(DateOnly today, IReadOnlyList<AvailabilityDeclaration> mine)
    {
        ArgumentNullException.ThrowIfNull(mine);
        if (FirstFullDayBack <= From)
        {
            return "The first full day back must come after the first day away.";
        }

        if (FirstFullDayBack <= today)
        {
            return "This time away has already ended.";
        }

        var last = FirstFullDayBack.AddDays(-1);
        return mine.Any(entry => entry.Id != Id && entry.StartsOn <= last && From <= entry.EndsOn)
            ? "This overlaps time away you have already declared."
            : null;
    }
}

/// <summary>The signed-in person's away declarations and the team's, with the one being written.</summary>
public sealed record AvailabilityState
{
    public Guid? AccountId { get; init; }

    public string? WorkspaceId { get; init; }

    public DateOnly Today { get; init; }

    public IReadOnlyList<AvailabilityDeclaration> Mine { get; init; } = [];

    public IReadOnlyList<AvailabilityEntry> Workspace { get; init; } = [];

    public AvailabilityDraft? Draft { get; init; }

    public bool HasLoaded { get; init; }

    public bool IsRefreshing { get; init; }

    public bool IsSaving { get; init; }

    public string? Error { get; init; }
}

/// <summary>The Away view: whether someone is signed in to declare, and the declarations.</summary>
public sealed record AvailabilityPresentation(bool SignedIn, AvailabilityState State)
{
    public static AvailabilityPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return new AvailabilityPresentation(state.Auth.CurrentSession is not null, state.Availability);
    }
}

// Momentum: the range and tab, the governed and legacy answers, the workspace signals and
// pressure, and away (availability).
public sealed partial record ShellState
{
    public MomentumTimeRange MomentumRange { get; init; } = MomentumTimeRange.Month;

    public MomentumTab MomentumTab { get; init; } = MomentumTab.TasksBlockingYou;

    /// <summary>Counts momentum fetches, so an answer to an older one is dropped.</summary>
    public int MomentumFetchAttempt { get; init; }

    public MomentumGovernedProjection? MomentumGoverned { get; init; }

    /// <summary>The last momentum answer could not be read as governed momentum.</summary>
    public bool MomentumGovernedReplyFailed { get; init; }

    /// <summary>The legacy momentum answer of an older host.</summary>
    public MomentumProjection? MomentumLegacy { get; init; }

    public MomentumSignals MomentumSignals { get; init; } = MomentumSignals.Checking.Instance;

    public MomentumPressureProjection? MomentumPressure { get; init; }

    /// <summary>The fetch attempt the pressure was read under.</summary>
    public int MomentumPressureAttempt { get; init; }

    public AvailabilityState Availability { get; init; } = new();

    public ShellState MomentumSignalsResolved(MomentumSignals signals) =>
        MomentumSignals == signals ? this : this with { MomentumSignals = signals };

    public ShellState WithMomentumGoverned(MomentumGovernedProjection governed) =>
        this with { MomentumGoverned = governed, MomentumLegacy = null, MomentumGovernedReplyFailed = false };

    public ShellState WithLegacyMomentumAnswer(MomentumProjection? momentum) =>
        this with { MomentumLegacy = momentum, MomentumGoverned = null };

    public ShellState WithPressure(MomentumPressureProjection? pressure, int attempt) =>
        this with { MomentumPressure = pressure, MomentumPressureAttempt = attempt };

    public ShellState MomentumTabChosen(MomentumTab tab) =>
        MomentumTab == tab ? this : this with { MomentumTab = tab };
}
