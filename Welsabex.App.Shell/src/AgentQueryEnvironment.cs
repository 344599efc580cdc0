// The clock was being read twice, and not always at the same moment
//
// The board asks questions of a query library that works in IANA, and is honest about
// how rarely one exists on Windows - so a time zone with no IANA id name has to be
// translated before anything else is tried, and a time zone with no translation has
// to be reported as exactly that.
//
// Now there is one reading of the clock, taken once, and every summary on the page is
// read off it.
namespace Welsabex.App.Shell;

/// <summary>
/// How a page's agent answers understand the world around it, in a form both the query
/// library and the display can act on.
/// </summary>
/// <remarks>
/// Asking for the locale and the time zone separately let a caller take a good locale
/// with a refused time zone - and on Windows that is the common case rather than the
/// rare one, since the .NET <i>name</i> of a time zone is not an IANA identifier at
/// all until it has been translated.
/// </remarks>
public abstract record AgentQueryEnvironment
{
    /// <summary>
    /// Used when a culture name is not a valid language tag.
    /// </summary>
    /// <remarks>
    /// Something has to be said, and a false assurance is worse than a known default.
    /// </remarks>
    public const string FallbackLocale = "en-US";

    /// <summary>
    /// The private constructor limits the variants to Valid and Fault, so Match covers every case.
    /// </summary>
    private AgentQueryEnvironment()
    {
    }

    /// <summary>Works in terms of IANA.</summary>
    public sealed record Valid(string Locale, string TimeZone) : AgentQueryEnvironment
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<Valid, T> valid,
            Func<Fault, T> fault) => valid(this);
    }

    /// <summary>
    /// Refuses, naming what is wrong rather than quietly falling back and announcing an
    /// English locale to go with a time zone nobody asked about.
    /// </summary>
    public sealed record Fault(string Reason) : AgentQueryEnvironment
    {
        /// <inheritdoc />
        public override T Match<T>(
            Func<Valid, T> valid,
            Func<Fault, T> fault) => fault(this);
    }

    /// <summary>Calls the function that matches the variant.</summary>
    public abstract T Match<T>(
        Func<Valid, T> valid,
        Func<Fault, T> fault);

    /// <summary>
    /// Prefers the IANA identifier the clock already has, and only translates when the
    /// name is in Windows's own form.
    /// </summary>
    /// <remarks>
    /// .NET hands back an IANA id on Linux and macOS, so the translation is a Windows
    /// concern and belongs here, once, instead of at a call site.
    /// </remarks>
    public static AgentQueryEnvironment Parse(
        System.Globalization.CultureInfo culture,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(zone);

        // The locale is worked out first, but a Fault carries only its reason, so it is dropped
        // when the zone cannot be named.
        var locale = LocaleFor(culture.Name);

        // When the zone already has an IANA id, Id is used as it is and no conversion is tried.
        if (zone.HasIanaId)
            return new Valid(locale, zone.Id);

        // A conversion that reports success but gives a blank name counts as failure, so Valid
        // never holds a blank TimeZone.
        if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var iana)
            || string.IsNullOrWhiteSpace(iana))
        {
            return new Fault(
                $"Windows has no IANA name for the time zone \"{zone.Id}\", so Agents "
                + "cannot count its days.");
        }

        return new Valid(locale, iana);
    }

    /// <summary>
    /// Valid.Locale is therefore either the culture name unchanged or FallbackLocale, never some
    /// other altered tag.
    /// </summary>
    internal static string LocaleFor(string name) =>
        Welsabex.Boundary.AgentBoardQuery.IsLanguageTag(name) ? name : FallbackLocale;

    /// <summary>
    /// The machine right now.
    /// </summary>
    public static AgentQueryEnvironment Current() =>
        Parse(
            System.Globalization.CultureInfo.CurrentCulture,
            TimeZoneInfo.Local);
}
