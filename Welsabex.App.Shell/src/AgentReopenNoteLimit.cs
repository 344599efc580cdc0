using System.Globalization;
using System.Text;

namespace Welsabex.App.Shell;

// The limit of a board window's reopen note, in Unicode scalar values counted after line
// endings are normalized. One definition so the window's own bound and any peer test share
// it.
public static class AgentReopenNoteLimit
{
    public static bool Fits(string typed, int limit)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Measured after normalizing, so a CRLF pair counts as one scalar.
        return Scalars(Lines(typed)) <= limit;
    }

    // Whether `next` may replace `current` without growing it past `limit`: it fits, or it is
    // no longer than what it replaces.
    public static bool Admits(string next, string current, int limit)
    {
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(current);
        // Lets an already over-long note be replaced by anything no longer, so shortening it is
        // never refused.
        return Fits(next, limit) || Scalars(Lines(next)) <= Scalars(Lines(current));
    }

    // The longest text-element prefix of `text` within `limit` scalars; the cut is at an
    // element boundary.
    public static string Limited(string text, int limit)
    {
        ArgumentNullException.ThrowIfNull(text);
        var kept = new StringBuilder();
        var scalars = 0;
        // Cutting at text elements never splits a surrogate pair or combining sequence. An element
        // that would overflow is dropped whole: with limit 3, "ab" plus e and a combining accent
        // keeps "ab".
        var boundaries = StringInfo.GetTextElementEnumerator(text);
        while (boundaries.MoveNext())
        {
            var element = boundaries.GetTextElement();
            scalars += Scalars(element);
            if (scalars > limit)
            {
                // Stop rather than skip, so the result is always a prefix.
                break;
            }

            kept.Append(element);
        }

        return kept.ToString();
    }

    // The text worth storing from `typed` within `limit`: line endings normalized first, then
    // prefix-limited, then every control other than a line feed replaced by a space. Null
    // when only blank scalars remain, leaving nothing to store.
    public static string? Kept(string typed, int limit)
    {
        ArgumentNullException.ThrowIfNull(typed);
        // Normalize before limiting so CRLF costs one scalar, the same as Fits counts.
        var clipped = Limited(Lines(typed), limit);
        var blinded = new StringBuilder(clipped.Length);
        foreach (var rune in clipped.EnumerateRunes())
        {
            // CR is already gone, so LF is the only control left standing.
            blinded.Append(rune.Value != '\n' && Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control
                ? new Rune(' ')
                : rune);
        }

        var kept = blinded.ToString();
        // An empty result is all-blank too and yields null.
        return kept.EnumerateRunes().All(IsBlank) ? null : kept;
    }

    private static string Lines(string text)
        => text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');

    private static int Scalars(string text) => text.EnumerateRunes().Count();

    // The text's blank spelling, by scalar: the C0 controls U+0009-U+000D, the C0
    // separators U+001C-U+001F, NEL (U+0085), ZERO WIDTH SPACE (U+200B), and the Zs/Zl/Zp
    // separators — so a blank-only submission renders as no note.
    private static bool IsBlank(Rune rune)
        => rune.Value switch
        {
            >= 0x09 and <= 0x0D or >= 0x1C and <= 0x1F or 0x85 or 0x200B => true,
            _ => Rune.GetUnicodeCategory(rune) is UnicodeCategory.SpaceSeparator
                or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator,
        };
}
