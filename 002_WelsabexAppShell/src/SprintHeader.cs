namespace Welsabex.App.Shell;

using System.Runtime.CompilerServices;
using System.Text.Json;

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

public enum SprintPreset
{
    OneWeek,
    TwoWeeks,
}
