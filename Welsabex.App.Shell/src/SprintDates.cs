using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Welsabex.App.Shell;

/// <summary>
/// The checks a sprint's dates must pass before it is stored, kept as facts and not
/// words so the shell words them. </summary>
public enum SprintDatesVerdict
{
    /// <summary>The dates hold at least one working day and run no longer than the limit.</summary>
    Fits,

    /// <summary>The end is before the start.</summary>
    EndsBeforeStart,

    /// <summary>The window is longer than <see cref="SprintDates.MaxCalendarDays" />.</summary>
    TooLong,

    /// <summary>The window holds no working day, so the target counts can never be met inside it.</summary>
    NoWorkingDay,
}

/// <summary>
/// The outcome of <see cref="SprintDates.Check" />: the first check the shape fails,
/// and what the window holds where it passes them all.
/// </summary>
public sealed record SprintDatesCheck(
    /// <summary>What the shape earns; <see cref="SprintDatesVerdict.Fits" /> is a pass, and the rest name the fault.</summary>
    SprintDatesVerdict Verdict,

    /// <summary>The whole-day span the dates cover; zero unless they fit.</summary>
    int CalendarDays,

    /// <summary>The working days the dates hold; zero unless they fit.</summary>
    int WorkingDays)
{
    /// <summary>Whether the shape earns it, which is <see cref="Verdict" /> held to <see cref="SprintDatesVerdict.Fits" />.</summary>
    public bool Fits => Verdict == SprintDatesVerdict.Fits;
}

/// <summary>
/// A sprint's date window, its shape and not its numbers. The dates are calendar days,
/// so the daylight-saving shift stays out of them.
/// </summary>
public static class SprintDates
{
    /// <summary>The longest span a window may cover, in whole days.</summary>
    public const int MaxCalendarDays = 42;

    /// <summary>
    /// Proposes the window a sprint would open with: from <paramref name="today" />,
    /// or the first working day at or after it when today falls on the week's rest,
    /// through the preset's count of working days. Null on a work week that names no day.
    /// </summary>
    public static (DateOnly Starts, DateOnly Ends)? Prefill(
        DateOnly today, SprintPreset preset, IReadOnlyCollection<string> workWeek)
    {
        ArgumentNullException.ThrowIfNull(workWeek);

        // Without a working day the search for a start below would never stop, so that case
        // returns null first.
        if (!WorkWeek.HasAWorkingDay(workWeek))
            return null;

        var starts = today;
        while (!WorkWeek.IsWorking(starts, workWeek))
            starts = starts.AddDays(1);

        // OneWeek asks for five working days, and every other preset asks for ten.
        var workingDays = preset == SprintPreset.OneWeek ? 5 : 10;
        var ends = starts;
        // The count starts at one because the start is already a working day. From a Monday on a
        // Monday-to-Friday week, five working days end that Friday and ten end the Friday after.
        for (var counted = 1; counted < workingDays;)
        {
            ends = ends.AddDays(1);
            if (WorkWeek.IsWorking(ends, workWeek))
                counted++;
        }

        return (starts, ends);
    }

    /// <summary>
    /// Whether a window's shape is sound: ending on or after its start, no longer than
    /// <see cref="MaxCalendarDays" />, and holding at least one working day. The first
    /// check that fails names the verdict.
    /// </summary>
    public static SprintDatesCheck Check(DateOnly starts, DateOnly ends, IReadOnlyCollection<string> workWeek)
    {
        ArgumentNullException.ThrowIfNull(workWeek);

        // Checked first so the span below is never zero or negative.
        if (ends < starts)
            return new SprintDatesCheck(SprintDatesVerdict.EndsBeforeStart, 0, 0);

        // A day count: date subtraction is whole days, so this needs no zone.
        var span = ends.DayNumber - starts.DayNumber + 1;
        // The span counts both ends, so a one-day window is 1. An end 41 days after the start
        // spans 42 and passes, and one day more fails.
        if (span > MaxCalendarDays)
            return new SprintDatesCheck(SprintDatesVerdict.TooLong, 0, 0);

        // Counting only after the length check keeps this walk to at most 42 days.
        var workingDays = WorkWeek.Count(starts, ends, workWeek);
        // Failing verdicts carry zero counts, so a caller reads the counts only when the dates
        // fit.
        return workingDays == 0
            ? new SprintDatesCheck(SprintDatesVerdict.NoWorkingDay, 0, 0)
            : new SprintDatesCheck(SprintDatesVerdict.Fits, span, workingDays);
    }

    /// <summary>
    /// Whether a reopen's end fits the sprint's own start: the new end when one is
    /// chosen, else the planned end, run through <see cref="Check" />.
    /// </summary>
    public static SprintDatesCheck CheckReopen(
        DateOnly starts, DateOnly plannedEnds, IReadOnlyCollection<string> workWeek, DateOnly? newEnds)
        => Check(starts, newEnds ?? plannedEnds, workWeek);

    /// <summary>
    /// The first working day at or after <paramref name="from" />, or null on a work
    /// week that names no day at all.
    /// </summary>
    public static DateOnly? FirstWorkingDay(DateOnly from, IReadOnlyCollection<string> workWeek)
    {
        ArgumentNullException.ThrowIfNull(workWeek);

        // This guard is what lets the loop below end.
        if (!WorkWeek.HasAWorkingDay(workWeek))
            return null;

        // Bounded: with at least one working day, no more than six days of rest can
        // run back to back.
        var day = from;
        while (!WorkWeek.IsWorking(day, workWeek))
            day = day.AddDays(1);

        return day;
    }

    /// <summary>Monday to Friday, for callers that have not chosen a work week of their own.</summary>
    public static ImmutableArray<string> DefaultWorkWeek { get; } = ImmutableArray.Create(
        "mon", "tue", "wed", "thu", "fri");
}

/// <summary>
/// Working-day arithmetic over a sprint's work pattern. Pure and culture-free, and the
/// daylight-saving shift stays out by counting <see cref="DateOnly" /> days.
/// </summary>
public static class WorkWeek
{
    /// <summary>Whether the day falls on a working day of the work week.</summary>
    public static bool IsWorking(DateOnly day, IReadOnlyCollection<string> workWeek)
    {
        ArgumentNullException.ThrowIfNull(workWeek);

        // The match is ordinal, so a work week must hold the exact lowercase names from Name;
        // "Mon" or "monday" never match. A repeated name counts once.
        return workWeek.Contains(Name(day.DayOfWeek), StringComparer.Ordinal);
    }

    /// <summary>
    /// Whether the work week names at least one working day.
    /// </summary>
    public static bool HasAWorkingDay(IReadOnlyCollection<string> workWeek)
        => Enum.GetValues<DayOfWeek>().Any(day => workWeek.Contains(Name(day), StringComparer.Ordinal));

    /// <summary>The lowercase three-letter short name for a day of the week, culture-free.</summary>
    public static string Name(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "mon",
        DayOfWeek.Tuesday => "tue",
        DayOfWeek.Wednesday => "wed",
        DayOfWeek.Thursday => "thu",
        DayOfWeek.Friday => "fri",
        DayOfWeek.Saturday => "sat",
        DayOfWeek.Sunday => "sun",
        _ => string.Empty,
    };

    /// <summary>How many working days fall inside the inclusive span.</summary>
    public static int Count(DateOnly from, DateOnly to, IReadOnlyCollection<string> workWeek)
    {
        var count = 0;
        // Both ends are inclusive, and a start after the end gives zero.
        for (var day = from; day <= to; day = day.AddDays(1))
            if (IsWorking(day, workWeek))
                count++;

        return count;
    }
}
