namespace Welsabex.App.Shell;

using System.Runtime.CompilerServices;
using System.Text.Json;

// Repeats of SprintDatesVerdict (SprintDates.cs) and SprintPhase (SprintDays.cs), which are the copies built.
#if false
/// <summary>
/// Fits is zero, so an unassigned verdict reads as Fits.
/// </summary>
public enum SprintDatesVerdict
{
    Fits,
    EndsBeforeStart,
    NoWorkingDay,
    TooLong,
}

public enum SprintPhase
{
    NotStarted,
    Running,
    Overrun,
}

#endif

public enum SprintPreset
{
    OneWeek,
    TwoWeeks,
}
