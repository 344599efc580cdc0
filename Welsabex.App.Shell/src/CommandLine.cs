using System.Text;

namespace Welsabex.App.Shell;

/// <summary>
/// Splits a Windows command line into its arguments, by the rules the C runtime reads
/// <c>argv</c> with: spaces and tabs part arguments outside quotes; a quote opens or closes a
/// quoted run (two quotes inside one give a literal quote); backslashes are literal unless they
/// come before a quote, where each pair gives one backslash and an odd one left over makes the
/// quote literal.
/// </summary>
public static class CommandLine
{
    public static IReadOnlyList<string> Split(string commandLine)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        List<string> arguments = [];
        StringBuilder current = new();
        var quoted = false;
        // A quoted empty run ("") is still an argument, so an argument starts at its first
        // character of any kind, quotes included.
        var started = false;
        for (var i = 0; i < commandLine.Length; i++)
        {
            var c = commandLine[i];
            if (c == '\\')
            {
                var run = 1;
                while (i + run < commandLine.Length && commandLine[i + run] == '\\') run++;
                var beforeQuote = i + run < commandLine.Length && commandLine[i + run] == '"';
                current.Append('\\', beforeQuote ? run / 2 : run);
                i += run - 1;
                if (beforeQuote && run % 2 == 1)
                {
                    current.Append('"');
                    i++;
                }
                started = true;
            }
            else if (c == '"')
            {
                if (quoted && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
                started = true;
            }
            else if (!quoted && c is ' ' or '\t')
            {
                if (started) arguments.Add(current.ToString());
                current.Clear();
                started = false;
            }
            else
            {
                current.Append(c);
                started = true;
            }
        }

        if (started) arguments.Add(current.ToString());
        return arguments;
    }
}
