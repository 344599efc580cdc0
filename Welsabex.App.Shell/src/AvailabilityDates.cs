namespace Welsabex.App.Shell;

/// <summary>
/// Turns a date picker's instant into the day it names in a time zone, and a day back into the
/// instant a picker shows it by.
/// </summary>
public static class AvailabilityDates
{
    /// <summary>The calendar day <paramref name="date"/> falls on in <paramref name="zone"/>.</summary>
    public static DateOnly Day(DateTimeOffset date, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(date, zone).DateTime);
    }

    /// <summary>
    /// Midday of <paramref name="day"/> in <paramref name="zone"/>: midday, so no daylight-saving
    /// change moves it across midnight and <see cref="Day"/> reads the same day back.
    /// </summary>
    public static DateTimeOffset PickerDate(DateOnly day, TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(zone);
        var midday = day.ToDateTime(new TimeOnly(12, 0));
        return new DateTimeOffset(midday, zone.GetUtcOffset(midday));
    }
}
