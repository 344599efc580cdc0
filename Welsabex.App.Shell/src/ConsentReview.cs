using System.Globalization;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed record ConsentPermission(string Scope, string Title, bool IsOn, bool IsLocked);

/// The data behind the Connect sheet. The requesting app supplies its own
/// display name, so this module treats that name as unverified and owns the
/// value sent back on approval.
public static class ConsentReview
{
    public const string RequiredScope = "welsabex.read";

    public const int AgentNameMin = 1;
    public const int AgentNameMax = 255;

    public static IReadOnlyList<AgentConnectionClientKind> Kinds { get; } =
        [AgentConnectionClientKind.Codex, AgentConnectionClientKind.Claude, AgentConnectionClientKind.ChatGpt, AgentConnectionClientKind.Other];

    /// <summary>
    /// An unknown scope is shown by its raw scope string.
    /// </summary>
    public static string ScopeTitle(string scope) => scope switch
    {
        RequiredScope => "Read agent tasks and progress (required)",
        "welsabex.create" => "Create agent tasks",
        "welsabex.report" => "Report plans and progress",
        "welsabex.complete" => "Complete agent attempts",
        _ => scope,
    };

    /// Read access cannot be declined without declining the connection itself,
    /// so its toggle stays on and locked.
    public static bool IsScopeLocked(string scope) =>
        string.Equals(scope, RequiredScope, StringComparison.Ordinal);

    public static string DefaultAgentName(AgentConnectionClientKind kind, string projectName) =>
        AgentConnectionKinds.Title(kind) + " on " + projectName;

    public static string AgentName(string typed) => WelsabexText.Trimmed(typed);

    /// The name is bounded in Unicode scalar values (`EnumerateRunes` yields
    /// exactly these), not in UTF-16 length.
    public static int AgentNameScalars(string typed) => AgentName(typed).EnumerateRunes().Count();

    /// The kind's derived default when the request reconnects an existing
    /// agent, the trimmed typed name otherwise. A reconnect deliberately never
    /// sends the typed name: it targets an existing connection.
    public static string? SentAgentName(string typed, AgentConnectionClientKind kind, AgentConsent? consent)
    {
        ArgumentNullException.ThrowIfNull(consent);

        // The default name goes through the same trimming as a typed name.
        return consent.Reconnect(kind) is not null ? AgentName(DefaultAgentName(kind, consent.ProjectName)) : AgentName(typed);
    }

    public static bool CanApprove(string typedName, IReadOnlySet<string> scopes, bool isWorking)
    {
        ArgumentNullException.ThrowIfNull(scopes);

        var length = AgentNameScalars(typedName);

        // The bounds apply to the typed name, so whitespace-only input has length 0 and cannot be
        // approved. Read access must be among the chosen scopes.
        return !isWorking && length >= AgentNameMin && length <= AgentNameMax && scopes.Contains(RequiredScope);
    }

    /// <summary>
    /// Expiry at exactly now counts as expired.
    /// </summary>
    public static bool IsExpired(DateTimeOffset expiresAt, DateTimeOffset now) => expiresAt <= now;
}

/// Exact sheet copy.
public static class ConsentCopy
{
    public const string Title = "Connect an app to Welsabex Buzz";
    public const string NameWarning = "The requesting app supplies its name. Only approve a connection you started.";
    public const string AppPickerLabel = "App";
    public const string AgentNameLabel = "New agent name";
    public const string SeparateAgent = "This creates a separate agent. To reconnect an existing agent, use the browser option.";
    public const string PermissionsHeading = "Permissions";
    public const string DisconnectHint = "You can disconnect this app in Settings → Connections.";
    public const string Loading = "Loading the connection request…";
    public const string SavedAndOpened = "Your decision was saved and the return link was opened. Switch back to the requesting app to check the connection.";
    public const string Saved = "Your decision was saved. Return to the requesting app.";
    public const string ReturnButton = "Return to requesting app";
    public const string CloseButton = "Close";
    public const string TryAgainButton = "Try again";
    public const string DeclineButton = "Decline";
    public const string ApproveButton = "Approve connection";

    // Failures; every one names the next step.
    public const string LoadInterrupted = "The account or request changed. Close this sheet and reopen the connection from your browser.";
    public const string Unavailable = "This connection request is no longer available. Start connecting again from the requesting app.";
    public const string Expired = "This request expired. Start connecting again from the requesting app.";
    public const string DecisionInterrupted = "The account or request changed. Return to the requesting app to check its connection before trying again.";
    public const string CallbackInvalid = "The return link expired or is invalid. Start connecting again from the requesting app.";
    public const string BrowserFailed = "Could not open your browser. Try returning again before this link expires.";
    public const string InvalidLink = "This connection link is invalid. Start connecting again from the requesting app.";
    public const string DidNotGoThrough = "That didn't go through. Nothing was granted — try again.";
    public const string LoadFailedGenerally = "The request could not be loaded. Try again in a moment.";

    public static string SignedInAs(string email) => "Signed in as " + email;
    public static string Project(string name) => "Project: " + name;
    public static string ReturnsTo(string host) => "Returns to: " + host;

    public static string Reconnects(AgentConsentReconnect reconnect)
    {
        ArgumentNullException.ThrowIfNull(reconnect);

        var line = "Reconnects “" + reconnect.AgentLabel + "”, the agent this app already uses here";

        return reconnect.SignsOut
            ? line + ", and signs out its old connection."
            : line + ".";
    }

    public static string Persistence(int inactivityDays) =>
        $"Access renews automatically until you disconnect. After {inactivityDays} days without a successful refresh, sign-in is required again.";

    /// Only a transient failure may be retried; every other problem needs a
    /// fresh request from the requesting app or a change to the account.
    public static ConsentLoadProblem LoadProblem(string code) => code switch
    {
        "AUTHORIZATION_NOT_FOUND" => new(Unavailable, ConsentProblemKind.ForThisRequest),
        "AUTHORIZATION_EXPIRED" => new(Expired, ConsentProblemKind.ForThisRequest),
        "AUTHORIZATION_DECIDED" => new(
            "This request was already answered. Go back to the app you were connecting. If it isn't connected, start again there.",
            ConsentProblemKind.ForThisRequest),
        "PROJECT_ACCESS_REQUIRED" => new(
            "You don't have access to this project. Sign in with the Welsabex Buzz account that belongs to the project, or ask its owner to add you.",
            ConsentProblemKind.ForThisAccount),
        "AGENT_TASKS_UNAVAILABLE" => new(
            "Agents are not turned on for this project. Turn on agent reporting for the project in Welsabex Buzz first.",
            ConsentProblemKind.ForThisAccount),
        "AGENT_CONNECTIONS_UNAVAILABLE" => new(
            "Connections aren't available yet. App connections are not turned on for your account.",
            ConsentProblemKind.ForThisAccount),
        _ => new(LoadFailedGenerally, ConsentProblemKind.Transient),
    };
}

/// Checks the return link of a consent callback: https to any host, or http
/// only to a loopback host; no fragment and no user info. Any other scheme
/// (`file:`, `javascript:`, ...) is refused outright.
public static class ConsentCallback
{
    /// One value per prompt, not two computed separately: a callback whose
    /// `ExpiresAt` falls between a separate expiry check and a separate
    /// openability check would have sent the browser to a link the timer had
    /// just killed. An expired or unopenable redirect has no link.
    public static CheckedReturnLink? Url(
        AgentConsentCallback callback,
        DateTimeOffset now) =>
        CheckedReturnLink.Check(callback, now);

    /// The scheme and host checks only, independent of expiry.
    internal static bool IsOpenable(string raw)
    {
        // Refuses empty text, spaces, non-ASCII and control characters. '#' passes the character
        // set below, so it needs this separate check to refuse fragments.
        if (raw.Length is 0 || !raw.All(IsUriCharacter) || raw.Contains('#', StringComparison.Ordinal))
        {
            return false;
        }

        var secure = raw.StartsWith("https://", StringComparison.Ordinal);
        var plain = raw.StartsWith("http://", StringComparison.Ordinal);

        if (!secure && !plain)
        {
            return false;
        }

        var rest = raw.AsSpan(secure ? "https://".Length : "http://".Length);
        var delimiter = rest.IndexOfAny('/', '?');
        var authority = delimiter < 0 ? rest : rest[..delimiter];

        // Any '@' in the authority means user info, so the link is refused. An unbracketed "::1"
        // yields an empty host and also lands here.
        if (authority.Contains('@') || HostOf(authority) is not { Length: > 0 } host)
        {
            return false;
        }

        // Plain http is allowed only when the host is loopback.
        return secure || IsLoopback(host);
    }

    /// A URI authority: bracketed IPv6, or a host followed by an optional
    /// numeric port. Anything else (an unbracketed bracket character, a
    /// non-digit port) is not a host at all.
    private static string? HostOf(ReadOnlySpan<char> authority)
    {
        string host;
        ReadOnlySpan<char> suffix;

        // The bracketed host keeps its brackets; IsLoopback strips them.
        if (authority.StartsWith("["))
        {
            var close = authority.IndexOf(']');

            if (close < 0)
            {
                return null;
            }

            var bracketed = authority[..(close + 1)];

            host = bracketed.ToString();
            suffix = authority[(close + 1)..];

            // The inside of the brackets may hold only hex digits, '%', '.' and ':'.
            var inner = bracketed[1..^1];

            if (inner.ToString().Any(c => !char.IsAsciiHexDigit(c) && c is not ('%' or '.' or ':')))
            {
                return null;
            }
        }
        else
        {
            // The first colon starts the port, so "a:1:2" leaves ":1:2", which fails the digit
            // check below.
            var colon = authority.IndexOf(':');

            host = (colon < 0 ? authority : authority[..colon]).ToString();

            var portSuffix = colon < 0 ? default : authority[colon..];
            suffix = portSuffix;

            if (host.AsSpan().IndexOfAny('[', ']') >= 0)
            {
                return null;
            }
        }

        if (suffix.IsEmpty)
        {
            return host;
        }

        // After the host, only a colon followed by digits is accepted, so "[::1]x" is not a host.
        return suffix[0] == ':' && suffix[1..].ToString().All(char.IsAsciiDigit) ? host : null;
    }

    // Loopback is "localhost", a plain dotted 127.x.x.x address, or ::1;
    // a mapped "::ffff:127.x" address is not loopback.
    internal static bool IsLoopback(string host)
    {
        // Exact and lowercase: "LOCALHOST" or "localhost." is not loopback.
        if (host == "localhost")
        {
            return true;
        }

        var stripped = host.Trim('[', ']');

        var octets = stripped.Split('.');

        if (octets.Length == 4 && !stripped.Contains(':', StringComparison.Ordinal))
        {
            return octets.All(IsPlainOctet) && octets[0] == "127";
        }

        var normalized = stripped.EndsWith(":0.0.0.1", StringComparison.Ordinal)
            ? stripped[..^7] + "0:1"
            : stripped;

        // More than one "::" is malformed, which gives three or more sides.
        var sides = normalized.Split("::");

        if (sides.Length > 2)
        {
            return false;
        }

        if (Groups(sides[0]) is not { } head)
        {
            return false;
        }

        ushort[] groups;

        if (sides.Length == 2)
        {
            // "::" must stand for at least one zero group, so eight explicit groups plus "::" are
            // refused.
            if (Groups(sides[1]) is not { } tail || head.Length + tail.Length >= 8)
            {
                return false;
            }

            // The zeros the "::" compresses are filled in: "::1" gives head [] and tail [1], so
            // seven zeros precede the 1.
            groups = [.. head, .. new ushort[8 - head.Length - tail.Length], .. tail];
        }
        else
        {
            // Without "::" all eight groups must be written out; SequenceEqual refuses any other
            // count.
            groups = head;
        }

        return groups.AsSpan().SequenceEqual<ushort>([0, 0, 0, 0, 0, 0, 0, 1]);
    }

    /// <summary>
    /// NumberStyles.None refuses signs and whitespace. The round trip refuses leading zeros such as
    /// "01".
    /// </summary>
    private static bool IsPlainOctet(string text) =>
        byte.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
            value.ToString(CultureInfo.InvariantCulture) == text;

    private static ushort[]? Groups(string text)
    {
        // An empty side of "::" contributes no groups.
        if (text.Length is 0)
        {
            return [];
        }

        var parts = text.Split(':');

        // One to four hex digits per group, so the parse below cannot overflow or fail. A zone
        // such as "1%25lo" fails here.
        if (!parts.All(part => part.Length is >= 1 and <= 4 && part.All(char.IsAsciiHexDigit)))
        {
            return null;
        }

        return [.. parts.Select(part => ushort.Parse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture))];
    }

    private static bool IsUriCharacter(char c) =>
        char.IsAsciiLetterOrDigit(c) || "-._~:/?#[]@!$&'()*+,;=%".Contains(c, StringComparison.Ordinal);
}

/// A return link that passed the expiry and openability checks; only `Check`
/// below builds one, so every holder gets the same answer.
public sealed class CheckedReturnLink
{
    /// <summary>
    /// Private, so Check is the only way to get one.
    /// </summary>
    private CheckedReturnLink(string value) => Value = value;

    public string Value { get; }

    public override string ToString() => Value;

    /// Expiry first, then openability.
    internal static CheckedReturnLink? Check(AgentConsentCallback callback, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(callback);

        // Strict: a link is dead at exactly ExpiresAt, which matches IsExpired treating equality
        // as expired.
        return now < callback.ExpiresAt && ConsentCallback.IsOpenable(callback.RedirectTo) ? new CheckedReturnLink(callback.RedirectTo) : null;
    }
}

public sealed record ConsentLoadProblem(string Line, ConsentProblemKind Kind);

/// A task creation this client sent, followed until its own create command
/// lands with the new item's id.
public abstract record CreatedTaskWatch
{
    /// <summary>
    /// Private, so Sent and Made are the only kinds of watch.
    /// </summary>
    private CreatedTaskWatch(BlockerFields? blocker, IReadOnlyList<AssumptionDraftRow> assumptions)
    {
        Blocker = blocker;
        Assumptions = assumptions;
    }

    public BlockerFields? Blocker { get; }

    public IReadOnlyList<AssumptionDraftRow> Assumptions { get; }

    /// For a sent creation whose own create command landed: a made task with
    /// the new item id, or null when no id came back. Any other command leaves
    /// the watch as it is.
    public abstract CreatedTaskWatch? Landed(WorkspaceCommand command, string? createdItemId);

    /// <summary>
    /// Null assumptions become an empty list, so Assumptions is never null.
    /// </summary>
    public static Sent For(string commandId, BlockerFields? blocker = null, IReadOnlyList<AssumptionDraftRow>? assumptions = null) =>
        new(commandId, blocker, assumptions ?? []);

    public sealed record Sent : CreatedTaskWatch
    {
        public Sent(string commandId, BlockerFields? blocker, IReadOnlyList<AssumptionDraftRow> assumptions)
            : base(blocker, assumptions)
        {
            // A blank command id throws, because no create command could ever match it.
            ArgumentException.ThrowIfNullOrWhiteSpace(commandId);

            CommandId = commandId;
        }

        public string CommandId { get; }

        public override CreatedTaskWatch? Landed(WorkspaceCommand command, string? createdItemId)
        {
            ArgumentNullException.ThrowIfNull(command);

            // Ordinal match against the command's create command id. Any other command leaves this
            // watch unchanged.
            if (!string.Equals(command.CreateCommandId(), CommandId, StringComparison.Ordinal))
            {
                return this;
            }

            // A null or empty id ends the watch: the caller gets null instead of a Made.
            return createdItemId is { Length: > 0 } id ? new Made(id, Blocker, Assumptions) : null;
        }
    }

    public sealed record Made : CreatedTaskWatch
    {
        public Made(string itemId, BlockerFields? blocker, IReadOnlyList<AssumptionDraftRow> assumptions)
            : base(blocker, assumptions)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

            ItemId = itemId;
        }

        public string ItemId { get; }

        /// <summary>
        /// Made is final; no later command changes it.
        /// </summary>
        public override CreatedTaskWatch Landed(WorkspaceCommand command, string? createdItemId) => this;
    }
}
