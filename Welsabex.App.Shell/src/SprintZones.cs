namespace Welsabex.App.Shell;

/// <summary>
/// Where a sprint sits in time: its dates are calendar days in its own IANA zone, and
/// today is today in that zone.
/// </summary>
public static class SprintZones
{
    /// <summary>
    /// Resolves an IANA zone on the host, null on a blank id or one the host does not
    /// know or cannot load.
    /// </summary>
    public static TimeZoneInfo? Find(string ianaId)
    {
        // A blank id returns null without asking the host.
        if (string.IsNullOrWhiteSpace(ianaId))
            return null;

        try
        {
            // Only a missing or unreadable zone maps to null, and any other exception from the
            // lookup still propagates.
            return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
        }
        catch (Exception exception) when (exception is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }

    /// <summary>Today as the sprint's own zone reads the clock.</summary>
    public static DateOnly Today(DateTimeOffset asOf, TimeZoneInfo zone)
        => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(asOf, zone).DateTime);
}
