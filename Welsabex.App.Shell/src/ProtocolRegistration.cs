namespace Welsabex.App.Shell;

/// <summary>
/// Everything needed to register the Welsabex Buzz protocol for the current user, stated as
/// data rather than performed, so the exact values can be proven and the pure decisions
/// around them — the well-formedness gate, the ownership check, the change report — can be
/// pinned without ever touching the registry.
/// </summary>
/// <remarks>
/// The registration lives in the system's own per-user class store on Windows.
/// </remarks>
public static class ProtocolRegistration
{
    /// <summary>The user's own class store, where a per-user protocol registration lives.</summary>
    public const string KeyPath = @"Software\Classes\duzzybuzz";

    /// <summary>The activation stub's file name beside a Velopack install's <c>Update.exe</c>.</summary>
    public const string StubFileName = "Welsabex Buzz.exe";

    /// <summary>Where the browser asks the system to open a registered scheme.</summary>
    public const string CommandSubKey = @"shell\open\command";

    /// <summary>
    /// The activation stub beside a Velopack install's <c>Update.exe</c>, or
    /// <see langword="null"/> for any other layout or when either file is missing — so this
    /// is also the decision of whether launch registration happens at all, made from the
    /// location alone with no Velopack dependency.
    /// </summary>
    /// <remarks>
    /// Our own executable lives under <c>current/</c>, so registering it would deep-link
    /// into a directory an update replaces; the stub lives in the install root above it.
    /// </remarks>
    public static string? StubFor(string appDirectory, Func<string, bool> fileExists)
    {
        ArgumentException.ThrowIfNullOrEmpty(appDirectory);
        ArgumentNullException.ThrowIfNull(fileExists);

        // Without trimming, "C:\Apps\Welsabex\current\" would have an empty file name and never
        // match "current".
        var trimmed = Path.TrimEndingDirectorySeparator(appDirectory);
        if (!string.Equals(Path.GetFileName(trimmed), "current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var root = Path.GetDirectoryName(trimmed);
        // A bare "current" has no parent. A relative parent would give a stub path that For
        // rejects, so both stop registration here instead.
        if (root is not { Length: > 0 } || !Path.IsPathFullyQualified(root))
        {
            return null;
        }

        var stub = Path.Combine(root, StubFileName);
        // Update.exe marks the install as a Velopack layout, and the stub must exist for the link
        // to open anything. For example, "C:\Apps\Welsabex\current" gives
        // "C:\Apps\Welsabex\Welsabex Buzz.exe".
        return fileExists(Path.Combine(root, "Update.exe")) && fileExists(stub)
            ? stub
            : null;
    }

    /// <summary>
    /// The complete set of values that make Windows offer the protocol through
    /// <paramref name="exePath"/> and nothing else.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="exePath"/> is not a fully qualified path to quote. Every value would
    /// otherwise serialise as the quote plus a relative tail, which the system resolves
    /// against its own working directory — anywhere but where the executable lives.
    /// </exception>
    public static IReadOnlyList<ProtocolRegistryValue> For(string exePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(exePath);
        // A quote inside the path would close the quoted executable early in the command and icon
        // values.
        if (!Path.IsPathFullyQualified(exePath) || exePath.Contains('"'))
        {
            throw new ArgumentException("The launcher's path must be absolute and unquoted.", nameof(exePath));
        }

        // The empty "URL Protocol" value is what marks this key as a URL scheme. In the command,
        // Windows replaces %1 with the activated link, quoted so spaces survive. CommandFor relies
        // on exactly one entry at CommandSubKey with an empty name.
        return
        [
            new ProtocolRegistryValue(string.Empty, string.Empty, "URL:Welsabex Buzz Protocol"),
            new ProtocolRegistryValue(string.Empty, "URL Protocol", string.Empty),
            new ProtocolRegistryValue("DefaultIcon", string.Empty, $"\"{exePath}\",0"),
            new ProtocolRegistryValue(CommandSubKey, string.Empty, $"\"{exePath}\" \"%1\""),
        ];
    }

    /// <summary>The registered opener's command — what ownership is measured by.</summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="exePath"/> is not quotable; see <see cref="For"/>.
    /// </exception>
    public static ProtocolRegistryValue CommandFor(string exePath) =>
        For(exePath).Single(value => value.SubKey == CommandSubKey && value.Name.Length == 0);

    /// <summary>
    /// Whether <paramref name="registered"/> already names <paramref name="exePath"/>'s
    /// command — the one and only fact is the opener, not the whole registration, so a
    /// registration with a damaged icon or protocol name is still ours and is repaired in
    /// place rather than mistaken for a conflict.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// <paramref name="exePath"/> is not quotable; see <see cref="For"/>.
    /// </exception>
    public static bool IsOurs(string? registered, string exePath) =>
        registered is not null
        && string.Equals(registered, CommandFor(exePath).Data, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which of <paramref name="desired"/> the registry needs written to become it —
    /// <paramref name="current"/> yields the single value's current data, or
    /// <see langword="null"/> where it does not exist. Absent values are created;
    /// nothing is ever deleted, because the default value and the empty
    /// <c>URL Protocol</c> value both have meaning of their own.
    /// </summary>
    public static IReadOnlyList<ProtocolRegistryValue> Changes(
        IReadOnlyList<ProtocolRegistryValue> desired,
        Func<ProtocolRegistryValue, string?> current)
    {
        ArgumentNullException.ThrowIfNull(desired);
        ArgumentNullException.ThrowIfNull(current);

        // An absent value reads as null, which never equals any data, so even the empty "URL
        // Protocol" value is written when missing. The comparison is ordinal, so data differing
        // only in case is rewritten, although IsOurs ignores case.
        return [.. desired.Where(value => !string.Equals(current(value), value.Data, StringComparison.Ordinal))];
    }
}

/// <summary>One registry value, as a position and its data.</summary>
/// <remarks>
/// <see cref="SubKey"/> is relative to the protocol's own key — an empty sub-key names the
/// key itself, and an empty <see cref="Name"/> names its default value.
/// </remarks>
public sealed record ProtocolRegistryValue(string SubKey, string Name, string Data);
