using System.Collections.Immutable;
using System.Globalization;

namespace Welsabex.App.Shell;

/// <summary>
/// The shell's text ordering: one language-aware comparer for user-visible sorts,
/// driven by the culture's collation. The comparison ignores case, kana type and
/// width; a few characters are folded to their multi-letter forms first.
/// </summary>
public static class WelsabexTextOrder
{
    /// <summary>
    /// The culture to sort by: the given culture, or en-US when the given culture has
    /// no name (the invariant culture).
    /// </summary>
    public static CultureInfo SortingCulture(CultureInfo current)
    {
        ArgumentNullException.ThrowIfNull(current);
        // The invariant culture's Name is empty, so it falls back to en-US here.
        return string.IsNullOrEmpty(current.Name) ? CultureInfo.GetCultureInfo("en-US") : current;
    }

    private const CompareOptions Options =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;

    /// <summary>
    /// A comparer that orders text by <see cref="Compare"/> in the given culture.
    /// </summary>
    public static IComparer<string> Comparer(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Null elements reach Compare and throw ArgumentNullException, so a sort over a list
        // containing null fails.
        return Comparer<string>.Create((left, right) => Compare(left, right, culture));
    }

    /// <summary>
    /// The order of two words: linguistic collation in the given culture, ignoring case,
    /// kana type and width, after both sides are fully folded. Returns -1, 0 or 1.
    /// </summary>
    public static int Compare(string left, string right, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        ArgumentNullException.ThrowIfNull(culture);
        // Folding runs first, so "Straße" and "STRASSE" compare as 0. Math.Sign is needed because
        // CompareInfo.Compare may return any negative or positive value.
        return Math.Sign(culture.CompareInfo.Compare(FoldFully(left), FoldFully(right), Options));
    }

    /// <summary>
    /// Ids in the app's one canonical sort order (see <see cref="CompareIds"/>).
    /// </summary>
    public static IComparer<Guid> IdComparer { get; } = Comparer<Guid>.Create(CompareIds);

    /// <summary>
    /// Ids in the app's one canonical sort order: both sides written as uppercase D-format
    /// hex and compared by UTF-16 code unit. Two distinct ids never tie.
    /// </summary>
    public static int CompareIds(Guid left, Guid right) =>
        Math.Sign(string.CompareOrdinal(Canonical(left), Canonical(right)));

    /// <summary>
    /// Ordinal order over the 36-character uppercase form. Digits (0x30–0x39) sort before A–F
    /// (0x41–0x46), so an id starting "9" precedes one starting "A".
    /// </summary>
    private static string Canonical(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Folds the sharp s, the long s and the long-s-t ligature to their plain forms
    /// before collation.
    /// </summary>
    private static string FoldFully(string text) =>
        text.Replace("ß", "ss", StringComparison.Ordinal)
            .Replace("ẞ", "SS", StringComparison.Ordinal)
            .Replace("ſ", "s", StringComparison.Ordinal)
            .Replace("ẛ", "ṡ", StringComparison.Ordinal)
            .Replace("ﬅ", "st", StringComparison.Ordinal);
}
