namespace Welsabex.App.Shell;

/// <summary>
/// One step of the Connect-to-Portal panel: its number, its text runs, whether it is a
/// caption, its add title and an optional line to copy. <see cref="ConnectCopyLine"/> and
/// <see cref="ConnectPromptCard"/> describe the copy line and the prompt card.
/// </summary>
public sealed record ConnectStepPresentation(
    int Number, ValueList<MarkdownRun> Runs, bool IsCaption, string AddTitle, ConnectCopyLine CopyLine);

public sealed record ConnectCopyLine(
    string Value, string CopyTitle, string CopyAccessibleName, ConnectSheetCopied Item);

public sealed record ConnectPromptCard(string Text, string ButtonTitle);

/// <summary>
/// The consent link the second run is launched with —
/// <c>duzzybuzz://connect/&lt;id&gt;</c> — and its id.
/// </summary>
public abstract record ConsentLink
{
    public abstract T Match<T>(
        Func<global::System.Guid, T> valid, Func<T> invalid);

    /// <summary>
    /// Private so only the nested Valid and Invalid can derive, which keeps Match exhaustive.
    /// </summary>
    private ConsentLink()
    {
    }

    /// <summary>A <c>duzzybuzz://connect/&lt;id&gt;</c> link whose id is a UUID.</summary>
    public sealed record Valid(global::System.Guid AuthorizationId) : ConsentLink
    {
        public override T Match<T>(
            Func<global::System.Guid, T> valid, Func<T> invalid)
        {
            // Only the delegate this case calls is checked; a null invalid is accepted here.
            ArgumentNullException.ThrowIfNull(valid);
            return valid(AuthorizationId);
        }
    }

    /// <summary>Any other link — no <c>connect/</c> action, or an id that is not a UUID.</summary>
    public sealed record Invalid : ConsentLink
    {
        /// <summary>
        /// Invalid carries no data, so one shared instance serves every rejected link.
        /// </summary>
        public static Invalid Instance { get; } = new();

        private Invalid()
        {
        }

        public override T Match<T>(
            Func<global::System.Guid, T> valid, Func<T> invalid)
        {
            ArgumentNullException.ThrowIfNull(invalid);
            return invalid();
        }
    }

    private const string Prefix = "duzzybuzz://connect/";

    /// <summary>The length of a hyphenated UUID.</summary>
    private const int IdLength = 36;

    /// <summary>Parses a <c>duzzybuzz://</c> link; anything else is invalid.</summary>
    public static ConsentLink Parse(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        // The 20-character prefix plus 36 makes every valid link exactly 56 characters. Checking
        // length first makes the slice exactly 36, which IsHyphenatedUuid relies on. The prefix
        // match is case-sensitive.
        return url.Length == Prefix.Length + IdLength
            && url.StartsWith(Prefix, StringComparison.Ordinal)
            && IsHyphenatedUuid(url.AsSpan()[Prefix.Length..])
            && System.Guid.TryParseExact(url.AsSpan()[Prefix.Length..], "D", out var guid)
                ? new Valid(guid)
                : Invalid.Instance;
    }

    /// <summary>
    /// Whether the text is a hyphenated UUID: hex digits, with hyphens at
    /// positions 8, 13, 18 and 23.
    /// </summary>
    private static bool IsHyphenatedUuid(global::System.ReadOnlySpan<char> text)
    {
        for (var index = 0; index < text.Length; index++)
        {
            var hyphen = index is 8 or 13 or 18 or 23;
            if (hyphen ? text[index] != '-' : !char.IsAsciiHexDigit(text[index]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// The <c>duzzybuzz</c> argument out of the arguments, parsed, or null when
    /// there is none.
    /// </summary>
    public static ConsentLink? FromArguments(IEnumerable<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // Only the first argument with the scheme counts, matched in any case, so an uppercase
        // link is picked here yet parsed invalid.
        var argument = arguments.FirstOrDefault(
            argument => argument.StartsWith(
                    "duzzybuzz:", StringComparison.OrdinalIgnoreCase));
        // Null means no link was given, as distinct from an invalid one.
        return argument is null ? null : Parse(argument);
    }
}
