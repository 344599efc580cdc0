using System.Globalization;

namespace Welsabex.App.Shell;

/// <summary>
/// The one sanctioned source of a Connection screen's device values: when the client's
/// clock is this, in the time zone it's in — never UTC, never a component. The forge's
/// iron: the instant crosses the boundary as an offset timestamp (it must, to parse
/// anonymously); what becomes text here is the zone-honest day, written once, not
/// per-client chrome.
/// </summary>
public static class ConnectedDate
{
    /// <summary>ICU's skeleton vocabulary; see <c>Boundary/ICU/ICU.cs</c> for the standard.</summary>
    internal const string Skeleton = "yMMMd";

    /// <summary>
    /// Public callers always get IcuDates.Windows. The internal overload takes the writer as an
    /// argument so it can be swapped.
    /// </summary>
    public static string Format(DateTimeOffset instant, CultureInfo culture, TimeZoneInfo timeZone) =>
        Format(instant, culture, timeZone, IcuDates.Windows);

    internal static string Format(
        DateTimeOffset instant, CultureInfo culture, TimeZoneInfo timeZone, IcuDates icu)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(timeZone);
        ArgumentNullException.ThrowIfNull(icu);
        // Converting before writing makes the day the zone's own day, not UTC's. 23:30 UTC in a
        // UTC+2 zone is 01:30 the next day. DateTime drops the offset, so ICU sees only wall-clock
        // time.
        var local = TimeZoneInfo.ConvertTime(instant, timeZone).DateTime;
        // When ICU writes nothing, the culture's .NET short date ("d") is used instead.
        return icu.TryWrite(IcuLocale(culture), Skeleton, local) ?? local.ToString("d", culture);
    }

    /// <summary>The ICU pattern for what a tile shows — so a screen that lays a date out in a
    /// <em>style</em> (per-character spans, the dotmatrix kiosk) can still honour the order, not
    /// just the words. <see langword="null"/> when ICU can't (the style then has nothing to lay
    /// out, and draws its plain oracle).</summary>
    internal static string? Pattern(CultureInfo culture) =>
        IcuDates.Windows.TryPattern(IcuLocale(culture), Skeleton);

    /// <summary>
    /// The locale comes from SortingCulture, not the culture itself. ICU ids use underscores, so
    /// "en-US" becomes "en_US".
    /// </summary>
    internal static string IcuLocale(CultureInfo culture) =>
        WelsabexTextOrder.SortingCulture(culture).Name.Replace('-', '_');
}
