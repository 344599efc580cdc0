namespace Welsabex.App.Shell;

/// <summary>Where a day falls relative to a sprint's window.</summary>
public enum SprintPhase
{
    /// <summary>Today is before the first day, so the whole window is ahead.</summary>
    NotStarted,

    /// <summary>Today falls within the window, end days inclusive.</summary>
    Running,

    /// <summary>Today is past the last day.</summary>
    Overrun,
}

/// <summary>
/// Where a sprint stands on the calendar, in the counts the page shows: the day it
/// is, out of how many, and the working days left in it. Every count is a
/// working-day count.
/// </summary>
public sealed record SprintDayCount(
    /// <summary>Today in the sprint's own zone.</summary>
    DateOnly Today,

    /// <summary>
    /// The working day the window is on. Zero before the start and for a day with no
    /// working day yet (a window opened over the weekend); the count otherwise
    /// reaches <see cref="Days" /> on the last day and stops there, not carrying on
    /// into an overrun.
    /// </summary>
    int Day,

    /// <summary>The working days the whole window counts.</summary>
    int Days,

    /// <summary>
    /// The working days left in the window, today included. Zero once the window is
    /// past.
    /// </summary>
    int WorkingDaysLeft,

    SprintPhase Phase);

/// <summary>
/// The count of where a sprint stands: the day it is, out of how many, and how many
/// working days are left in it.
/// </summary>
public static class SprintDays
{
    /// <summary>
    /// Counts the working days a sprint's window holds, the day it is on and the ones
    /// left in it. Null on a zone <see cref="SprintZones.Find" /> cannot resolve.
    /// </summary>
    public static SprintDayCount? For(
        DateOnly starts, DateOnly ends, string timeZone, IReadOnlyCollection<string> workWeek, DateTimeOffset asOf)
    {
        // Checked here as well, so a null work week throws even when the zone lookup would have
        // returned null.
        ArgumentNullException.ThrowIfNull(workWeek);

        var zone = SprintZones.Find(timeZone);
        return zone == null ? null : For(starts, ends, zone, workWeek, asOf);
    }

    /// <summary>The count against a zone the host already resolved.</summary>
    public static SprintDayCount For(
        DateOnly starts, DateOnly ends, TimeZoneInfo zone, IReadOnlyCollection<string> workWeek, DateTimeOffset asOf)
    {
        ArgumentNullException.ThrowIfNull(zone);
        ArgumentNullException.ThrowIfNull(workWeek);

        // Today comes from the sprint's zone, not the host's, so near midnight the same instant
        // can land on a different date than the host clock shows.
        var today = SprintZones.Today(asOf, zone);
        var days = WorkWeek.Count(starts, ends, workWeek);

        if (today < starts)
            return new SprintDayCount(today, 0, days, days, SprintPhase.NotStarted);

        if (today > ends)
            return new SprintDayCount(today, days, days, 0, SprintPhase.Overrun);

        // Both counts include today, so a working today is counted both in the day reached and in
        // the days left. A Monday-to-Friday window on its Wednesday gives Day 3 and 3 left, out of
        // 5.
        return new SprintDayCount(
            today, WorkWeek.Count(starts, today, workWeek), days, WorkWeek.Count(today, ends, workWeek), SprintPhase.Running);
    }
}
