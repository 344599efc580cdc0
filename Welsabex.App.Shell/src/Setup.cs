using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The draft of a first sprint: its goal, dates and impact, with the impact and revision the
/// draft was based on.
/// </summary>
public sealed record SprintOneDraft(
    string Goal,
    DateOnly Starts,
    DateOnly Ends,
    string Impact,
    string BaseImpact,
    long BaseRevision,
    // Held on the draft; the start does not send it.
    bool WithUnfinishedTasks)
{
    /// <summary>
    /// A blank draft over the two-week preset from the device's day, or <c>null</c> while the
    /// day is not valid or no range can be prefilled.
    /// </summary>
    public static SprintOneDraft? Fresh(DeviceDay day, string baseImpact, long baseRevision)
    {
        ArgumentNullException.ThrowIfNull(day);
        ArgumentNullException.ThrowIfNull(baseImpact);
        if (day is not DeviceDay.Valid valid
            || SprintDates.Prefill(valid.Today, SprintPreset.TwoWeeks, SprintDates.DefaultWorkWeek) is not (var s, var e))
            return null;
        // The impact starts equal to its base, so an untouched draft counts as impact unchanged in
        // ToStart.
        return new(string.Empty, s, e, baseImpact, baseImpact, baseRevision, false);
    }

    /// <summary>
    /// The dates the preset gives from the device's day; the draft stays as it is while the day
    /// is not valid or the preset gives no range.
    /// </summary>
    public SprintOneDraft WithPreset(SprintPreset preset, DeviceDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        return day is DeviceDay.Valid valid
            && SprintDates.Prefill(valid.Today, preset, SprintDates.DefaultWorkWeek) is (var s, var e)
                ? this with { Starts = s, Ends = e }
                : this;
    }

    /// <summary>
    /// Takes the new text only where the limit admits it; otherwise the draft keeps what it held.
    /// </summary>
    public SprintOneDraft WithGoal(string goal) => BriefTextLimits.Admits(goal, Goal, BriefTextLimits.Entry) ? this with { Goal = goal } : this;
    /// <summary>
    /// The 2000 limit matches the one ToStart checks before sending.
    /// </summary>
    public SprintOneDraft WithImpact(string impact) => BriefTextLimits.Admits(impact, Impact, BriefTextLimits.Entry) ? this with { Impact = impact } : this;

    /// <summary>
    /// The start to send, or the problem to show. The impact and its base revision go out only
    /// when the impact changed; a blank goal goes out as <c>null</c>.
    /// </summary>
    public (SprintStart? Start, string? Problem) ToStart(DeviceDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        if (day is not DeviceDay.Valid valid)
            return (null, "This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it.");

        // Dates are checked before any text, so a date problem is reported ahead of a text one.
        var dates = SprintDates.Check(Starts, Ends, SprintDates.DefaultWorkWeek);
        if (!dates.Fits) return (null, BriefPageState.DatesProblem(dates.Verdict));

        // An impact whose content matches the base goes out as null with no base revision, and its
        // text is not checked, so it cannot block the start.
        var impactChanged = !new BriefSection.Impact(Impact).SameContent(new BriefSection.Impact(BaseImpact));
        // The goal is checked before the impact, and the first failing text decides the problem
        // shown.
        foreach (var text in impactChanged ? new[] { Goal, Impact } : new[] { Goal })
        {
            switch (BriefTextLimits.Check(text, BriefTextLimits.Entry).Verdict)
            {
                case BriefTextVerdict.TooLong:
                    return (null, BriefWords.TooLong(BriefTextLimits.Entry));
                case BriefTextVerdict.ControlCharacter:
                    return (null, "Remove the tab or other special character, then try again.");
            }
        }

        // Blankness is judged on the canonical form, but a goal that is not blank is sent as
        // typed.
        var goal = BriefCanonical.Text(Goal).Length > 0 ? Goal : null;
        return (new SprintStart(Starts, Ends, valid.TimeZone, goal,
            impactChanged ? Impact : null,
            impactChanged ? BaseRevision : null), null);
    }
}

/// <summary>
/// A settings write that has been sent, with the command id it was sent under.
/// </summary>
public sealed record SentSettings(BriefSettingsWrite Write, Guid CommandId)
{
    public SettingsAction Action => SettingsActions.Of(Write);
}

public static class SettingsActions
{
    /// <summary>
    /// The action a write files under: ClearCoordinator when it clears the coordinator,
    /// WorkInSprints when it sets whether the team works in sprints, AgentRules otherwise.
    /// </summary>
    public static SettingsAction Of(BriefSettingsWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // ClearCoordinator is tested first, so a write that clears the coordinator and also sets
        // WorksInSprints files as ClearCoordinator.
        return write.ClearCoordinator ? SettingsAction.ClearCoordinator
            : write.WorksInSprints is not null ? SettingsAction.WorkInSprints
            : SettingsAction.AgentRules;
    }
}
