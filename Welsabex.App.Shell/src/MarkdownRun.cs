namespace Welsabex.App.Shell;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
///     One unit of inline markdown, already resolved: <c>IsBold</c> and <c>IsCode</c> are flags on the run, never
///     markup the view has to interpret.
/// </summary>
public sealed record MarkdownRun(string Text, bool IsBold, bool IsCode)
{
    /// <summary>
    ///     Splits <paramref name="markdown" /> into runs: text between backticks becomes a code run, and a <c>**</c>
    ///     toggles bold when it opens a span that is closed later (or closes an open one). Unmatched markers stay as text.
    /// </summary>
    public static ValueList<MarkdownRun> Parse(string markdown)
    {
        ArgumentNullException.ThrowIfNull(markdown);

        List<MarkdownRun> runs = [];
        StringBuilder plain = new();
        bool bold = false;

        int position = 0;
        while (position < markdown.Length)
        {
            if (markdown[position] == '`')
            {
                // The search starts after the opening backtick, so a found close is at least 1 and
                // -1 means none. An unmatched backtick then falls through and is kept as plain
                // text.
                int close = markdown.IndexOf('`', position + 1);
                if (close > 0)
                {
                    Flush();
                    // A code run keeps the current bold flag. A pair of backticks with nothing
                    // between them yields a code run with empty text.
                    runs.Add(new MarkdownRun(markdown[(position + 1)..close], bold, IsCode: true));
                    position = close + 1;
                    continue;
                }
            }

            // Opening needs a later ** to pair with, but closing only needs an open span. So "a
            // **b" stays plain, while "**a**" gives one bold run "a".
            if (string.CompareOrdinal(markdown, position, "**", 0, 2) == 0 &&
                (bold || markdown.IndexOf("**", position + 2, StringComparison.Ordinal) > 0))
            {
                // Flush before toggling, so pending text keeps the bold flag it was written under.
                Flush();
                bold = !bold;
                position += 2;
                continue;
            }

            plain.Append(markdown[position]);
            position++;
        }

        Flush();
        return ValueList.Create<MarkdownRun>(runs.ToArray());

        void Flush()
        {
            if (plain.Length > 0)
            {
                runs.Add(new MarkdownRun(plain.ToString(), bold, IsCode: false));
                plain.Clear();
            }
        }
    }
}
