using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Welsabex.App.Shell;

/// <summary>A version of the shell, reduced to the numbers worth comparing.</summary>
/// <remarks>
/// Only MAJOR.MINOR.PATCH is read; pre-releases and build metadata are not. A string that cannot be
/// ordered parses as <see langword="null"/>.
/// </remarks>
public readonly partial record struct ReleaseVersion : IComparable<ReleaseVersion>, IEquatable<ReleaseVersion>
{
    /// <summary>Every component must be zero or more.</summary>
    public ReleaseVersion(int major, int minor, int patch)
    {
        // Negative parts are refused; 0.0.0 is a valid version.
        ArgumentOutOfRangeException.ThrowIfNegative(major);
        ArgumentOutOfRangeException.ThrowIfNegative(minor);
        ArgumentOutOfRangeException.ThrowIfNegative(patch);
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }

    /// <summary>The running shell's version.</summary>
    /// <param name="assemblyVersion">The assembly's version, expected as MAJOR.MINOR.PATCH.0.</param>
    /// <remarks>
    /// A version without a build component, or with a revision above zero, did not come from the
    /// version file and is refused rather than ordered under the wrong name.
    /// </remarks>
    public static ReleaseVersion Of(Version assemblyVersion)
    {
        ArgumentNullException.ThrowIfNull(assemblyVersion);
        // Build is -1 when the Version was made from two parts; a revision of -1 (three parts) or
        // 0 is accepted.
        if (assemblyVersion.Build < 0 || assemblyVersion.Revision > 0) throw new ArgumentException(
            $"The assembly version {assemblyVersion} is not MAJOR.MINOR.PATCH.0, so it did not come " +
            "from apps/welsabex-buzz/windows/VERSION (PLAN_11 phase 1, Z3).", nameof(assemblyVersion));
        return new ReleaseVersion(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
    }

    /// <summary>MAJOR.MINOR.PATCH without leading zeros; everything else is not this control's to order.</summary>
    [GeneratedRegex("^(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})\\.(0|[1-9][0-9]{0,8})$", RegexOptions.CultureInvariant)]
    private static partial Regex Shape();

    /// <summary>Reads a version for numeric comparison: <c>"6.10.0"</c> is ahead of <c>"6.9.0"</c>.</summary>
    public static ReleaseVersion? Parse(string? text)
    {
        // At most nine digits per part keeps every value below int.MaxValue, and leading zeros are
        // refused, so "06.1.0" and "1.2" give null.
        if (text is null || !Shape().IsMatch(text)) return null;
        string[] dots = text.Split('.');
        return int.TryParse(dots[0], NumberStyles.None, CultureInfo.InvariantCulture, out int major) &&
               int.TryParse(dots[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minor) &&
               int.TryParse(dots[2], NumberStyles.None, CultureInfo.InvariantCulture, out int patch)
            ? new ReleaseVersion(major, minor, patch)
            : null;
    }

    /// <summary>
    /// Tuple order compares Major, then Minor, then Patch as numbers: 6.10.0 is after 6.9.0 because
    /// 10 &gt; 9.
    /// </summary>
    public int CompareTo(ReleaseVersion other) =>
        (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));

    public static bool operator <(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(ReleaseVersion left, ReleaseVersion right) => left.CompareTo(right) >= 0;

    /// <summary>
    /// Invariant culture keeps the digits plain, so the text parses back to the same value.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Major}.{Minor}.{Patch}");
}
