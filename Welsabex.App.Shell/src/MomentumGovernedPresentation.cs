/*
 * Turns the shell's governed Momentum projection into presentation records for the two task tabs,
 * the team pressure view and the tab badges. Each entry point rechecks the projection against
 * shell state before it draws anything. Trusted accepts a projection only when its availability is
 * known and its factual-only flag agrees with the active shared binding. ForTeamPressure also
 * checks the team section's shape through ValidTeam, and falls back to loading or error notices
 * when a check fails. Notices become icon and palette colours through Notice and IconFor. The only
 * state held is the static presets.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>A checked Momentum read, including its exact truthful-nothing view, or null before the one request exists.</summary>
public sealed record MomentumGovernedPresentation(
    MomentumAvailability Availability,
    bool IsFactualOnly,
    MomentumGovernedPresentedNotice Banner,
    MomentumGovernedPresentedSection Section,
    IReadOnlyList<MomentumGovernedPresentedGatedSurface> GatedSurfaces)
{
    /// <summary>
    /// Text of every error notice built here, exposed as a public constant.
    /// </summary>
    public const string ErrorText = "World Model momentum could not be loaded.";

    /// <summary>
    /// Set only by the team pressure paths here; From leaves it null.
    /// </summary>
    public MomentumGovernedPresentedTeam? TeamPressure { get; init; }

    /// <summary>
    /// Shared heading for every team pressure result, with empty detail and an empty list; the real
    /// content travels in TeamPressure.
    /// </summary>
    static readonly MomentumGovernedPresentedSection TeamHeading = new(
        "Team pressure",
        string.Empty,
        new MomentumGovernedPresentedList([], null, null));
    /// <summary>
    /// Built once and reused by every pending or failed result.
    /// </summary>
    static readonly MomentumGovernedPresentedNotice LoadingNotice = Notice(
        "Loading workspace momentum signals", null, SignalTone.Waiting);
    static readonly MomentumGovernedPresentedNotice ErrorNotice = Notice(ErrorText, null, SignalTone.Stale);
    static readonly MomentumGovernedPresentedList ErrorList = new([], null, ErrorNotice);

    /// <summary>
    /// Checks run in a fixed order: an invalid context or failed reply gives Failed, a missing
    /// projection gives Pending, and an untrusted projection or malformed section gives Failed. A
    /// denial shows its own notice, and rows follow otherwise; the result is never null.
    /// </summary>
    public static MomentumGovernedPresentation ForTeamPressure(ShellState state)
    {
        // Failure is tested before the null check, so a failed reply reports an error even when no
        // projection has arrived.
        if (TeamContextInvalid(state) || state.MomentumGovernedReplyFailed)
        {
            return TeamNotice(MomentumAvailability.Failed, ErrorNotice);
        }

        if (state.MomentumGoverned is null)
        {
            return TeamNotice(MomentumAvailability.Pending, LoadingNotice);
        }

        var governed = Trusted(state);
        // Trusted returns null for an unknown availability or a factual flag that contradicts the
        // binding, and either case ends as Failed.
        var section = governed is null ? null : ValidTeam(state, governed);
        if (section is null)
        {
            return TeamNotice(MomentumAvailability.Failed, ErrorNotice);
        }

        // Only the Denial kind can carry a section notice, because the Rows case in ValidTeam
        // requires Notice to be null.
        if (section.Notice is { } denial)
        {
            return TeamNotice(governed!.Availability, Notice(denial), governed.IsFactualOnly);
        }

        // Factual-only is passed as false because ValidTeam accepts rows only when the projection
        // is not factual-only.
        return new MomentumGovernedPresentation(
            governed!.Availability,
            false,
            Notice(governed.Banner),
            TeamHeading,
            [])
        {
            TeamPressure = new MomentumGovernedPresentedTeam(
                section.Rows.Select(row => new MomentumGovernedPresentedTeamRow(
                    row.Name,
                    row.BandLabel,
                    SignalTonePalette.Foreground(row.BandTone),
                    SignalTonePalette.Wash(row.BandTone),
                    row.TrendLabel,
                    row.Tags,
                    row.AccessibilityLabel)).ToArray(),
                section.SummaryLabels,
                section.MembersNotice is { } members ? Notice(members) : null,
                section.SummaryNotice is { } summary ? Notice(summary) : null,
                section.EmptyNotice is { } empty ? Notice(empty) : null,
                null)
        };
    }

    /// <summary>
    /// Returns a badge only when the same checks ForTeamPressure runs succeed and the section is
    /// the Rows kind. A denial yields null, and so do zero rows, since ValidTeam then requires the
    /// badge to be absent.
    /// </summary>
    public static MomentumGovernedBadge? TeamPressureBadgeFor(ShellState state)
    {
        if (TeamContextInvalid(state) || state.MomentumGovernedReplyFailed
            || Trusted(state) is not { } governed
            || ValidTeam(state, governed)?.Kind != MomentumGovernedTeamKind.Rows)
        {
            return null;
        }

        return governed.Badges?.TeamPressure;
    }

    /// <summary>
    /// The team view is unusable when the host failed, the active project is unavailable, or the
    /// shared binding is in Inspected board mode.
    /// </summary>
    static bool TeamContextInvalid(ShellState state)
        => state.Host is HostCondition.Failed
            || state.ActiveProjectUnavailable
            || state.ActiveSharedBinding is { BoardMode: ProjectBoardMode.Inspected };

    /// <summary>
    /// Returns the section only when its fields match its kind exactly, and null otherwise,
    /// including for unknown kinds.
    /// </summary>
    static MomentumGovernedTeamSection? ValidTeam(
        ShellState state,
        MomentumGovernedProjection governed)
    {
        var badge = governed.Badges?.TeamPressure;
        var section = governed.TeamPressure;
        if (section is null)
        {
            return null;
        }

        switch (section.Kind)
        {
            case MomentumGovernedTeamKind.Denial:
                // A denial may carry only its notice: rows, labels, the other notices and the team
                // pressure badge must all be absent.
                return section.Notice is { } denial
                    && section.Rows is null
                    && section.SummaryLabels is null
                    && section.MembersNotice is null
                    && section.SummaryNotice is null
                    && section.EmptyNotice is null
                    && badge is null
                    && ValidTeamNotice(denial)
                        ? section
                        : null;
            case MomentumGovernedTeamKind.Rows:
                return section.Notice is null
                    && section.Rows is not null
                    && section.SummaryLabels is not null
                    && ValidTeamNotice(section.MembersNotice)
                    && ValidTeamNotice(section.SummaryNotice)
                    && ValidTeamNotice(section.EmptyNotice)
                    && (section.EmptyNotice is not null) == (section.Rows.Count == 0 && section.SummaryLabels.Count == 0 && section.MembersNotice is null && section.SummaryNotice is null)
                    && !governed.IsFactualOnly
                    && state.SignedInAccountId is not null
                    && MomentumAvailabilityRules.ExposesRows(governed.Availability)
                    && governed.Banner is not null
                    && ValidTeamNotice(governed.Banner)
                    && (section.Rows.Count == 0
                        ? badge is null
                        : badge?.Count == section.Rows.Count && !string.IsNullOrWhiteSpace(badge.Detail))
                    && section.Rows.All(ValidTeamRow)
                    && section.SummaryLabels.All(static label => !string.IsNullOrWhiteSpace(label))
                        ? section
                        : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// A missing notice counts as valid; only a present one needs non-blank text.
    /// </summary>
    static bool ValidTeamNotice(MomentumGovernedNotice? notice)
        => notice is null || !string.IsNullOrWhiteSpace(notice.Text);
    static bool ValidTeamRow(MomentumGovernedTeamRow? row)
        => row is not null
            && row.Tags is not null
            && !string.IsNullOrWhiteSpace(row.Name)
            && !string.IsNullOrWhiteSpace(row.BandLabel)
            && !string.IsNullOrWhiteSpace(row.AccessibilityLabel)
            && row.Tags.All(static tag => !string.IsNullOrWhiteSpace(tag));
    /// <summary>
    /// The same notice fills both the banner and the team view's notice slot, and the rows and
    /// summary labels are left empty.
    /// </summary>
    static MomentumGovernedPresentation TeamNotice(
        MomentumAvailability availability,
        MomentumGovernedPresentedNotice notice,
        bool factual = false)
        => new(
            availability,
            factual,
            notice,
            TeamHeading,
            [])
        {
            TeamPressure = new MomentumGovernedPresentedTeam([], [], null, null, null, notice)
        };

    /// <summary>
    /// Returns null when there is no projection or the tab is not a task tab. It returns Refused
    /// when the factual flag contradicts the binding. An unknown availability still yields a
    /// presentation, but with the error banner and ErrorList.
    /// </summary>
    public static MomentumGovernedPresentation? From(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.MomentumGoverned is not { } governed)
        {
            return null;
        }

        // The team pressure and Away tabs map to nulls here, so this method returns null for them.
        var (section, heading) = state.MomentumTab switch
        {
            MomentumTab.TasksBlockingYou => (governed.TasksBlockingYou, "Tasks blocking you"),
            MomentumTab.TasksYoureBlocking => (governed.TasksYoureBlocking, "Tasks you're blocking"),
            MomentumTab.TeamPressure => (null, null),
            MomentumTab.Away => (null, null)
        };
        if (section is null || heading is null)
        {
            return null;
        }

        // A projection is consistent only when factual-only is set exactly when no shared binding
        // is active.
        if (Contradicts(state, governed))
        {
            return Refused(heading);
        }

        var availability = MomentumSignalsAvailability.FromWire(governed.Availability);
        // An availability is known when normalizing it leaves it unchanged.
        var known = IsKnown(governed.Availability);
        return new MomentumGovernedPresentation(
            availability,
            governed.IsFactualOnly,
            known ? Notice(governed.Banner) : ErrorNotice,
            new MomentumGovernedPresentedSection(section.Title, section.Detail, known ? ListFor(state, governed, section) : ErrorList),
            governed.GatedSurfaces.Select(surface => new MomentumGovernedPresentedGatedSurface(surface.Title, surface.Detail)).ToArray());
    }

    /// <summary>
    /// Needs a trusted projection that may draw rows, and a badge whose count is zero is
    /// suppressed.
    /// </summary>
    public static MomentumGovernedBadge? BadgeFor(ShellState state, MomentumTab tab)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (Trusted(state) is not { } governed || !governed.MayDrawRows)
        {
            return null;
        }

        var badge = tab switch
        {
            MomentumTab.TasksBlockingYou => governed.Badges.TasksBlockingYou,
            MomentumTab.TasksYoureBlocking => governed.Badges.TasksYoureBlocking,
            MomentumTab.TeamPressure => null,
            MomentumTab.Away => null
        };
        return badge is { Count: > 0 } ? badge : null;
    }

    /// <summary>
    /// Matches itemId ordinally against the drawn rows of both task sections, and the matching row
    /// must also pass Opens.
    /// </summary>
    public static bool CanOpen(ShellState state, string itemId)
    {
        ArgumentNullException.ThrowIfNull(state);
        return Trusted(state) is { } governed
            && governed.DrawnRows(governed.TasksBlockingYou).Concat(governed.DrawnRows(governed.TasksYoureBlocking))
                .Any(row => string.Equals(row.Id, itemId, StringComparison.Ordinal) && Opens(state, row));
    }

    static bool Contradicts(ShellState state, MomentumGovernedProjection governed)
        => (state.ActiveSharedBinding is not null) == governed.IsFactualOnly;

    static MomentumGovernedProjection? Trusted(ShellState state)
        => state.MomentumGoverned is { } governed && IsKnown(governed.Availability) && !Contradicts(state, governed)
            ? governed
            : null;

    static MomentumGovernedPresentation Refused(string tabTitle) => new(
        MomentumAvailability.Failed,
        false,
        ErrorNotice,
        new MomentumGovernedPresentedSection(tabTitle, string.Empty, ErrorList),
        []);

    /// <summary>
    /// Any value that Normalize maps to something else is treated as unknown and is not trusted.
    /// </summary>
    static bool IsKnown(MomentumAvailability availability)
        => MomentumAvailabilityRules.Normalize(availability) == availability;

    static MomentumGovernedPresentedList ListFor(
        ShellState state,
        MomentumGovernedProjection governed,
        MomentumGovernedTaskSection section) => section.List.Kind switch
    {
        MomentumGovernedListKind.Rows => governed.DrawnRows(section) is { Count: > 0 } drawnRows
            ? new MomentumGovernedPresentedList(drawnRows.Select(row => Row(state, row)).ToArray(), section.List.Footnote, null)
            : new MomentumGovernedPresentedList([], null, NoticeOrError(section.List.Notice)),
        MomentumGovernedListKind.Empty or MomentumGovernedListKind.Notice
            => new MomentumGovernedPresentedList([], null, NoticeOrError(section.List.Notice)),
        _ => ErrorList
    };

    static MomentumGovernedPresentedRow Row(ShellState state, MomentumGovernedTaskRow row)
    {
        // Colours are attached only when the row has a band label, and a missing tone defaults to
        // Neutral.
        var banded = row.BandLabel is not null;
        var tone = row.BandTone ?? SignalTone.Neutral;
        return new MomentumGovernedPresentedRow(
            row.Id,
            row.Title,
            row.IsPlaceholder,
            row.Detail,
            row.BandLabel,
            banded ? SignalTonePalette.Foreground(tone) : null,
            banded ? SignalTonePalette.Wash(tone) : null,
            row.Tags,
            row.OwnerLine,
            row.WaitingLabel,
            row.AccessibilityLabel,
            Opens(state, row));
    }

    /// <summary>
    /// A row opens only when it is openable, not a placeholder, and has a non-blank id, and only
    /// when the inspected board has a card with that id.
    /// </summary>
    static bool Opens(ShellState state, MomentumGovernedTaskRow row)
        => row.CanOpen
            && !row.IsPlaceholder
            && !string.IsNullOrWhiteSpace(row.Id)
            && state.Inspected is { } board
            && TaskEditorPresentation.Card(board.Columns, row.Id) is not null;

    /// <summary>
    /// A missing notice is shown as the error notice.
    /// </summary>
    static MomentumGovernedPresentedNotice NoticeOrError(MomentumGovernedNotice? notice)
        => notice is null ? ErrorNotice : Notice(notice);

    static MomentumGovernedPresentedNotice Notice(MomentumGovernedNotice notice)
        => Notice(notice.Text, notice.Detail, notice.Tone);

    static MomentumGovernedPresentedNotice Notice(string text, string? detail, SignalTone tone) => new(
        text,
        detail,
        IconFor(tone),
        SignalTonePalette.Foreground(tone),
        SignalTonePalette.Wash(tone));

    /// <summary>
    /// Stale and Regression share the Warning icon, while Neutral and Blocked share the Shield
    /// icon.
    /// </summary>
    static MomentumBannerIcon IconFor(SignalTone tone) => tone switch
    {
        SignalTone.Waiting => MomentumBannerIcon.Hourglass,
        SignalTone.Basis => MomentumBannerIcon.Seal,
        SignalTone.Stale => MomentumBannerIcon.Warning,
        SignalTone.Regression => MomentumBannerIcon.Warning,
        SignalTone.Neutral => MomentumBannerIcon.Shield,
        SignalTone.Blocked => MomentumBannerIcon.Shield
    };
}
