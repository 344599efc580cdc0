namespace Welsabex.App.Shell;

/// <summary>
/// The shell's rules for invisible space in typed text: trimming and email
/// normalization.
/// </summary>
public static class WelsabexText
{
    /// <summary>ZERO WIDTH SPACE — trimmed at the ends of typed text.</summary>
    private const char ZeroWidthSpace = '\u200B';

    /// <summary>
    /// COMBINING DOT ABOVE — written after "i" when folding U+0130.
    /// </summary>
    private const char CombiningDotAbove = '\u0307';

    /// <summary>
    /// The typed text with leading and trailing runs of white space
    /// (<see cref="char.IsWhiteSpace(char)"/>) and zero width spaces removed.
    /// </summary>
    public static string Trimmed(string typed)
    {
        ArgumentNullException.ThrowIfNull(typed);
        var start = 0;
        var end = typed.Length;
        while (start < end && IsTrimmed(typed[start]))
        {
            start++;
        }

        // The end > start bound stops an all-blank input from being scanned twice. Such input
        // yields the empty string.
        while (end > start && IsTrimmed(typed[end - 1]))
        {
            end--;
        }

        return typed[start..end];
    }

    /// <summary>
    /// The account email as the backend will see it: <see cref="Trimmed"/>, then
    /// U+0130 LATIN CAPITAL LETTER I WITH DOT ABOVE written as "i" + U+0307, then
    /// invariant lowercase. Returns null for null input or when the result holds no '@'.
    /// </summary>
    public static string? NormalizedEmail(string typed)
    {
        // Null returns null here, while Trimmed throws on null.
        if (typed is null)
        {
            return null;
        }

        var trimmed = Trimmed(typed);
        // Folding runs before lowercasing, so U+0130 always ends up as "i" + U+0307. Each U+0130
        // adds one character to the result.
        var folded = trimmed.Replace("İ", "i" + CombiningDotAbove, StringComparison.Ordinal);
        var email = folded.ToLowerInvariant();
        // Checked after trimming, so blank input gives "" and then null.
        return email.Contains('@', StringComparison.Ordinal) ? email : null;
    }

    /// <summary>
    /// char.IsWhiteSpace does not count U+200B, so it is tested separately.
    /// </summary>
    private static bool IsTrimmed(char unit) =>
        char.IsWhiteSpace(unit) || unit == ZeroWidthSpace;
}
