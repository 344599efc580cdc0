using System.Globalization;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The words the Away pane shows for a declaration's reason and days.</summary>
public static class AvailabilityCopy
{
    public static string Title(AvailabilityKind kind) => kind switch
    {
        AvailabilityKind.Holiday => "Holiday",
        AvailabilityKind.Conference => "Conference",
        AvailabilityKind.WorkTravel => "Work travel",
        AvailabilityKind.Unavailable => "Unavailable",
        AvailabilityKind.Parental => "Parental leave",
        _ => "Time away",
    };

    /// <summary>
    /// The availability a newly chosen reason starts with: at a conference or travelling for work
    /// one is still reachable, a little; every other reason is time off. Parental leave keeps
    /// this mode (the pane does not let it change).
    /// </summary>
    public static AvailabilityMode DefaultMode(AvailabilityKind kind) => kind switch
    {
        AvailabilityKind.Conference or AvailabilityKind.WorkTravel => AvailabilityMode.Limited,
        _ => AvailabilityMode.Unavailable,
    };

    /// <summary>A day as the rows show it, e.g. "Mon 3 Mar 2025", in the user's culture.</summary>
    public static string Day(DateOnly day) => day.ToString("ddd d MMM yyyy", CultureInfo.CurrentCulture);
}
