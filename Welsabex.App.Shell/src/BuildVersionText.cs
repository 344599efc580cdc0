/*
 * Turns an informational version string such as "1.4.0+abcdef1234567890" into display text "1.4.0
 * (abcdef123456)", keeping at most the first twelve characters of the part after the plus sign.
 */
namespace Welsabex.App.Shell;

public static class BuildVersionText
{
    public const int CommitCharacters = 12;

    public static string For(string informationalVersion)
    {
        if (string.IsNullOrWhiteSpace(informationalVersion))
        {
            return "Unknown version";
        }

        // Splits at the first '+' only, so any later '+' stays in the commit part.
        var separator = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        if (separator < 0)
        {
            return informationalVersion.Trim();
        }

        var version = informationalVersion[..separator].Trim();
        var commit = informationalVersion[(separator + 1)..].Trim();
        // Input like "2.0+" yields plain "2.0" with no empty parentheses.
        if (commit.Length == 0)
        {
            return version;
        }

        var shortenedCommit = commit.Length > CommitCharacters
            ? commit[..CommitCharacters]
            : commit;
        return version + " (" + shortenedCommit + ")";
    }
}
