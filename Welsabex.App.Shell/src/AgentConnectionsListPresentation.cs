using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The list's rows, their order and selection, the pane's state,
/// and the detail pane's description of one connection.
/// Pure presentation: nothing here calls the project host.
/// </summary>
public static class AgentConnectionsListPresentation
{
    /// <summary>
    /// How long "Copied" stays before the copy button reads its usual title again.
    /// </summary>
    public static TimeSpan CopiedFor { get; } = TimeSpan.FromSeconds(3);

    /// <summary>The sentence the disconnect confirm dialog's message ends with.</summary>
    public const string DisconnectMessage =
        "The app loses access to this project straight away."
        + " Tasks it reported stay as they are.";

    /// <summary>
    /// <paramref name="connections" /> in the order the list shows them:
    /// the ones that aren't disconnected first,
    /// the disconnected ones after them, each group sorted
    /// by kind rank then project name, newest first after that, with
    /// the connection's identity as the final tie.
    /// </summary>
    public static IReadOnlyList<AgentConnection> Ordered(
        IEnumerable<AgentConnection> connections,
        CultureInfo culture
    )
    {
        ArgumentNullException.ThrowIfNull(connections);

        // Project names follow the culture's text order; ids use their own fixed comparer.
        var comparer = WelsabexTextOrder.Comparer(culture);
        var ordered = new List<AgentConnection>();
        // OrderBy on a bool puts false first, so rows that aren't disconnected lead. The id tie
        // makes the order total, so equal rows keep their places across refreshes.
        ordered.AddRange(
            connections
                .OrderBy(connection => connection.Status == AgentConnectionStatus.Disconnected)
                .ThenBy(connection => AgentConnectionKinds.Rank(connection.ClientKind))
                .ThenBy(connection => connection.ProjectName ?? string.Empty, comparer)
                .ThenByDescending(connection => connection.CreatedAt)
                .ThenBy(connection => connection.Id, WelsabexTextOrder.IdComparer)
        );

        // The wrapper is over a list only this method holds, so callers can't add to or reorder
        // it.
        return ordered.AsReadOnly();
    }

    /// <summary>
    /// The connections belonging to <paramref name="projectId" />,
    /// in <see cref="Ordered" />'s order -
    /// none when there is no project.
    /// </summary>
    public static IReadOnlyList<AgentConnection> Scoped(
        IEnumerable<AgentConnection> connections,
        Guid? projectId,
        CultureInfo culture
    )
    {
        // A null projectId returns the empty list before connections is read, so a null
        // connections doesn't throw here.
        if (projectId is not Guid id)
        {
            return [];
        }

        return Ordered(connections.Where(connection => connection.ProjectId == id), culture);
    }

    /// <summary>
    /// The connection to point the selection at,
    /// for the list these connections make:
    /// <paramref name="previous" /> while it is still there,
    /// otherwise the first of them,
    /// otherwise nothing.
    /// </summary>
    public static Guid? Selection(
        Guid? previous,
        IReadOnlyList<AgentConnection> ordered
    )
    {
        ArgumentNullException.ThrowIfNull(ordered);

        // If previous is null or gone from the list, the first row wins. That may be a
        // disconnected row when every row is disconnected.
        if (previous is not Guid kept || ordered.All(c => c.Id != kept))
        {
            return ordered.Count == 0 ? null : ordered[0].Id;
        }

        return kept;
    }

    /// <summary>
    /// The selection after <paramref name="removed" /> is disconnected,
    /// given the order there was and the order there is:
    /// the nearest connection below it that isn't disconnected,
    /// else the nearest one above;
    /// else the disconnected row itself while it is still on hand
    /// (a disconnect that failed);
    /// else the first connection of the list that remains,
    /// else nothing.
    /// </summary>
    public static Guid? SelectionAfterDisconnecting(
        Guid removed,
        IReadOnlyList<AgentConnection> orderedBefore,
        IReadOnlyList<AgentConnection> orderedAfter
    )
    {
        ArgumentNullException.ThrowIfNull(orderedBefore);
        ArgumentNullException.ThrowIfNull(orderedAfter);

        // Rows that are disconnected after the change never count as neighbours, even though the
        // list still shows them at the bottom.
        var present = orderedAfter
            .Where(connection => connection.Status != AgentConnectionStatus.Disconnected)
            .Select(connection => connection.Id)
            .ToHashSet();
        var removedAt = IndexOf(orderedBefore, removed);
        // Below first, then above nearest-first. Example: if the list before was [A, B, C, D] and
        // C was removed, D is tried, then B, then A. An id that wasn't in the list before leaves
        // nothing to try.
        var ahead = removedAt < 0
            ? []
            : orderedBefore
                .Skip(removedAt + 1)
                .Select(connection => connection.Id)
                .Concat(orderedBefore.Take(removedAt).Reverse().Select(connection => connection.Id));
        foreach (var id in ahead)
        {
            if (present.Contains(id))
            {
                return id;
            }
        }

        // Still on hand when its disconnect failed: it keeps the
        // selection.
        if (orderedAfter.Any(connection => connection.Id == removed))
        {
            return removed;
        }

        // This can be a disconnected row when no live one is left.
        return orderedAfter.Count == 0 ? null : orderedAfter[0].Id;
    }

    /// <summary>
    /// <paramref name="selection" />'s row,
    /// <paramref name="by" /> rows away in <paramref name="ordered" />,
    /// clamped to its first and last rows -
    /// the arrow keys' move through the connections that are loaded.
    /// A selection that is no longer in the list counts from just above
    /// the first row.
    /// An empty list is nothing to move in, so there is nothing to move to.
    /// </summary>
    public static Guid? Step(
        Guid? selection,
        IReadOnlyList<AgentConnection> ordered,
        int by
    )
    {
        ArgumentNullException.ThrowIfNull(ordered);

        if (ordered.Count == 0)
        {
            return null;
        }

        var at = selection is Guid selected ? IndexOf(ordered, selected) : -1;
        // A missing selection starts at -1, so by = 1 lands on row 0, and by = -1 clamps to row 0
        // too. With 3 rows, at = 2 and by = 1 stays on row 2.
        return ordered[Math.Clamp(at + by, 0, ordered.Count - 1)].Id;
    }

    /// <summary>
    /// Where the selection goes for <paramref name="focus" />'s project:
    /// its first connection in the list, when the list has one;
    /// otherwise nowhere, moving only when the list is fresh and has
    /// finished loading - loaded, unavailable or failed -
    /// rather than still idle or loading.
    /// Without a focus nothing moves.
    /// </summary>
    /// <returns>
    /// The connection to select,
    /// and whether the selection should move to it.
    /// </returns>
    public static (Guid? connectionId, bool result) FocusDecision(
        Guid? focus,
        IReadOnlyList<AgentConnection> connections,
        ConnectionsLoadState loadState,
        bool listIsFresh,
        CultureInfo culture
    )
    {
        ArgumentNullException.ThrowIfNull(loadState);

        if (focus is not Guid projectId)
        {
            return (null, false);
        }

        // A shown connection is selected whatever the load state or freshness.
        if (FirstConnection(projectId, connections, culture) is {} shown)
        {
            return (shown.Id, true);
        }

        // In a stale list, a project with no rows may just not have been read yet, so the
        // selection stays put.
        if (!listIsFresh)
        {
            return (null, false);
        }

        // (null, true) clears the selection: the read has finished and this project has no
        // connections.
        return loadState switch
        {
            ConnectionsLoadState.Idle or ConnectionsLoadState.Loading => (null, false),
            ConnectionsLoadState.Loaded or ConnectionsLoadState.Unavailable
                or ConnectionsLoadState.Failed => (null, true),
            _ => throw new ArgumentOutOfRangeException(
                nameof(loadState),
                loadState,
                "Not a load state this build knows."
            ),
        };
    }

    /// <summary>
    /// <paramref name="projectId" />'s first connection in
    /// <see cref="Ordered" />'s order,
    /// or nothing when it has none.
    /// </summary>
    public static AgentConnection? FirstConnection(
        Guid projectId,
        IEnumerable<AgentConnection> connections,
        CultureInfo culture
    ) =>
        Ordered(connections, culture).FirstOrDefault(connection => connection.ProjectId == projectId);

    /// <summary>
    /// What the list's body shows: a quiet line when no project is open
    /// or connections are unavailable, the failure when the read failed,
    /// and the list otherwise.
    /// </summary>
    public static ConnectionsPaneState PaneState(
        bool hasOpenProject,
        ConnectionsLoadState loadState
    )
    {
        ArgumentNullException.ThrowIfNull(loadState);

        if (!hasOpenProject)
        {
            return new ConnectionsPaneState.Quiet(
                "Connections belong to a shared project. Open one to connect an app."
            );
        }

        // Idle and Loading show the list, possibly empty, rather than a quiet line.
        return loadState switch
        {
            ConnectionsLoadState.Unavailable unavailable => new ConnectionsPaneState.Quiet(
                unavailable.Line
            ),
            ConnectionsLoadState.Failed failed => new ConnectionsPaneState.Failed(
                $"Couldn't load connections: {failed.Message}"
            ),
            ConnectionsLoadState.Idle or ConnectionsLoadState.Loading
                or ConnectionsLoadState.Loaded => ConnectionsPaneState.List.Instance,
            _ => throw new ArgumentOutOfRangeException(
                nameof(loadState),
                loadState,
                "Not a load state this build knows."
            ),
        };
    }

    /// <summary>
    /// The list's section header naming the open project,
    /// so it is plain whose connections these are;
    /// null without an open project.
    /// </summary>
    public static string? Heading(string? openProjectName) =>
        openProjectName is null
            ? null
            : $"Apps that report to “{openProjectName}”";

    /// <summary>
    /// Whether <paramref name="connection" /> can be disconnected now:
    /// signed in, and a connection that isn't disconnected already.
    /// </summary>
    public static bool CanDisconnect(AgentConnection? connection, bool isSignedIn) =>
        isSignedIn && connection is not null && IsDisconnectable(connection);

    /// <summary>
    /// The sentence the disconnect confirm dialog asks.
    /// </summary>
    public static string DisconnectTitle(AgentConnection? connection) =>
        connection is null
            ? "Disconnect this connection?"
            : $"Disconnect {AgentConnectionKinds.Title(connection.ClientKind)} from "
              + $"“{connection.ProjectName ?? "this project"}”?";

    /// <summary>
    /// What clicking <paramref name="action" />'s button does -
    /// nothing, a refresh, or the connect ceremony for that connection's own program;
    /// nothing for a program this build doesn't know.
    /// </summary>
    public static ConnectionActionEffect Effect(
        ConnectionAction action,
        AgentConnection connection
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The guarded arm must come before the unguarded one, or an Unknown kind would get a
        // Connect effect. With no default arm, an undefined enum value throws
        // SwitchExpressionException.
        return action switch
        {
            ConnectionAction.None => ConnectionActionEffect.None.Instance,
            ConnectionAction.CheckStatus => ConnectionActionEffect.Refresh.Instance,
            ConnectionAction.Reconnect or ConnectionAction.ConnectAgain
                when connection.ClientKind == AgentConnectionClientKind.Other =>
                    ConnectionActionEffect.None.Instance,
            ConnectionAction.Reconnect or ConnectionAction.ConnectAgain =>
                new ConnectionActionEffect.Connect(
                    connection.ClientKind,
                    connection.ProjectId
                ),
        };
    }

    /// <summary>
    /// The footer's copy button: its title, whether it's enabled,
    /// and its tooltip. <paramref name="isBoundHere" /> is
    /// whether the connection's project is on this computer,
    /// and <paramref name="device" /> is the kind of computer
    /// the tooltip names. For a connection whose program takes a
    /// setup prompt, the button copies that prompt; otherwise the
    /// project's URL.
    /// </summary>
    public static ConnectionCopyButton CopyButton(
        AgentConnection connection,
        bool isBoundHere,
        bool isSignedIn,
        bool isCopied,
        SettingsDevice device
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        var offersPrompt = AgentConnectionKinds.OffersSetupPrompt(connection.ClientKind);
        // Only Mac and Pc have labels; any other value throws SwitchExpressionException.
        var label = device switch
        {
            SettingsDevice.Mac => "Mac",
            SettingsDevice.Pc => "PC",
        };

        // "Copied" replaces either title; the caller keeps it for CopiedFor.
        var title = isCopied
            ? "Copied"
            : offersPrompt
                ? "Copy Setup Prompt"
                : "Copy URL";

        var help = !isBoundHere
            ? $"This project isn't on this {label}."
            : offersPrompt
                ? $"Copies the prompt to paste into {AgentConnectionKinds.Title(connection.ClientKind)}."
                : $"Copies this project's Welsabex URL.";

        // Enabled needs both the project on this computer and a signed-in user.
        return new ConnectionCopyButton(title, isBoundHere && isSignedIn, help, offersPrompt);
    }

    /// <summary>
    /// The detail pane for <paramref name="connection" />:
    /// its kind, project, status, activity, dates,
    /// capabilities and footer action.
    /// </summary>
    public static ConnectionDetail Detail(
        AgentConnection connection,
        DateTimeOffset now,
        CultureInfo culture,
        TimeZoneInfo timeZone
    )
    {
        ArgumentNullException.ThrowIfNull(connection);

        // When it was verified, else when it was created.
        var date = connection.VerifiedAt ?? connection.CreatedAt;
        // ActivityDate is the verified date, else the created date, while Activity is relative to
        // LastUsedAt.
        return new ConnectionDetail(
            AppTitle: AgentConnectionKinds.Title(connection.ClientKind),
            ProjectName: connection.ProjectName ?? "an unnamed project",
            Status: Status(connection),
            Tone: Tone(connection.Status),
            LastUsed: connection.LastUsedAt is {} used ? Relative(used, now) : "Not yet",
            ConnectedOn: date,
            Connected: ConnectedDate.Format(date, culture, timeZone),
            Capabilities: Capabilities(connection.Scopes),
            Action: Action(connection),
            CanDisconnect: IsDisconnectable(connection)
        );
    }

    /// <summary>
    /// The status column's plain words.
    /// A sign-out because a grant was reused (<c>reuse_detected</c>)
    /// says it was for safety.
    /// </summary>
    public static string Status(AgentConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // The reason is matched by exact, case-sensitive string equality.
        return connection.Status switch
        {
            AgentConnectionStatus.Connected => "Connected",
            AgentConnectionStatus.AwaitingVerification => "Waiting for its first request",
            AgentConnectionStatus.SignedOut =>
                connection.RevokedReason == "reuse_detected"
                    ? "Signed out for safety"
                    : "Reconnect required",
            AgentConnectionStatus.NoAccess => "No access to this project",
            AgentConnectionStatus.Disconnected => "Disconnected",
            AgentConnectionStatus.Unknown => "Status unavailable",
        };
    }

    /// <summary>
    /// The status column's colour: connected is the good one;
    /// the three waiting states ask for attention;
    /// the inert ones are plain.
    /// </summary>
    public static ConnectionTone Tone(AgentConnectionStatus status) =>
        status switch
        {
            AgentConnectionStatus.Connected => ConnectionTone.Good,
            AgentConnectionStatus.AwaitingVerification
                or AgentConnectionStatus.SignedOut
                or AgentConnectionStatus.NoAccess => ConnectionTone.Attention,
            AgentConnectionStatus.Unknown or AgentConnectionStatus.Disconnected =>
                ConnectionTone.Quiet,
        };

    /// <summary>
    /// <paramref name="connection" />'s footer button: what its status asks for.
    /// "Waiting" is settled by a check,
    /// "signed out" and "disconnected" by the connect ceremony.
    /// An unknown status gets no action.
    /// </summary>
    public static ConnectionAction Action(AgentConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        return connection.Status switch
        {
            AgentConnectionStatus.Unknown
                or AgentConnectionStatus.Connected
                or AgentConnectionStatus.NoAccess => ConnectionAction.None,
            AgentConnectionStatus.AwaitingVerification => ConnectionAction.CheckStatus,
            AgentConnectionStatus.SignedOut => ConnectionAction.Reconnect,
            AgentConnectionStatus.Disconnected => ConnectionAction.ConnectAgain,
        };
    }

    /// <summary>
    /// The footer button's title for <paramref name="action" />
    /// (null when there is none to offer).
    /// </summary>
    public static string? ActionTitle(ConnectionAction action) =>
        action switch
        {
            ConnectionAction.None => null,
            ConnectionAction.CheckStatus => "Check status",
            ConnectionAction.Reconnect => "Reconnect",
            ConnectionAction.ConnectAgain => "Connect again",
        };

    /// <summary>
    /// The first connection in <paramref name="connections" /> for
    /// <paramref name="projectId" />, of
    /// <paramref name="kind" />, not in <paramref name="known" />
    /// and not disconnected - the one a connect just made.
    /// Null when none of those is there yet.
    /// </summary>
    public static AgentConnection? NewConnection(
        IEnumerable<AgentConnection> connections,
        AgentConnectionClientKind kind,
        Guid projectId,
        IReadOnlySet<Guid> known
    )
    {
        ArgumentNullException.ThrowIfNull(connections);
        ArgumentNullException.ThrowIfNull(known);

        // This is the first match in enumeration order, not in Ordered's order.
        return connections.FirstOrDefault(connection =>
            connection.ClientKind == kind
            && connection.ProjectId == projectId
            && !known.Contains(connection.Id)
            && connection.Status != AgentConnectionStatus.Disconnected
        );
    }

    /// <summary>
    /// <paramref name="date" /> in the activity column's
    /// relative vocabulary.
    /// </summary>
    public static string Relative(DateTimeOffset date, DateTimeOffset now)
    {
        // A date in the future clamps to zero and reads "just now". Thresholds truncate: 89 s is
        // "just now", 90 s is "1 min ago", 3599 s is "59 min ago", 3600 s is "1 h ago", 86399 s is
        // "23 h ago", 86400–172799 s is "yesterday", and 172800 s is "2 days ago".
        var seconds = Math.Max(0, (now - date).TotalSeconds);
        if (seconds < 90)
        {
            return "just now";
        }
        if (seconds < 3600)
        {
            return $"{(int)(seconds / 60)} min ago";
        }
        if (seconds < 86400)
        {
            return $"{(int)(seconds / 3600)} h ago";
        }

        var days = (int)(seconds / 86400);
        return days == 1 ? "yesterday" : $"{days} days ago";
    }

    /// <summary>
    /// The granted <paramref name="scopes" /> in the detail pane's
    /// vocabulary - which of read / create / report on / complete the
    /// app can do, in a fixed order,
    /// then anything unrecognized by its trimmed scope word -
    /// or "Nothing yet" for an app that can do none of them.
    /// </summary>
    public static string Capabilities(IEnumerable<string> scopes)
    {
        ArgumentNullException.ThrowIfNull(scopes);

        (string scope, string label)[] verbs =
        [
            ("read", "read"),
            ("create", "create"),
            ("report", "report on"),
            ("complete", "complete"),
        ];

        // Only tabs and space separators are trimmed. Line breaks and other controls stay, and the
        // word then shows under "other".
        static string TrimSpacesAndTabs(string scope)
        {
            // Space separators are a closed set
            // - U+0085's "category" is control, not separator -
            // unlike the open one Char.IsWhiteSpace measures.
            static bool Trimmed(char unit) =>
                unit == '\t'
                || char.GetUnicodeCategory(unit) == UnicodeCategory.SpaceSeparator;

            var start = 0;
            var end = scope.Length;
            while (start < end && Trimmed(scope[start]))
            {
                start++;
            }

            while (end > start && Trimmed(scope[end - 1]))
            {
                end--;
            }
            return scope[start..end];
        }

        // Ordinal, with or without the "welsabex." prefix.
        var granted = scopes
            .Select(TrimSpacesAndTabs)
            .Where(scope => scope.Length > 0)
            .Select(scope => scope.StartsWith("welsabex.", StringComparison.Ordinal)
                ? scope["welsabex.".Length..]
                : scope)
            .ToHashSet(StringComparer.Ordinal);

        // Labels follow the fixed verb order, not grant order. "welsabex.read" and "read" collapse
        // to one entry, but only one prefix is stripped: "welsabex.welsabex.read" stays
        // "welsabex.read" and is unrecognized.
        var granted_verbs = verbs
            .Where(verb => granted.Contains(verb.scope))
            .Select(verb => verb.label)
            .ToList();

        var known = verbs
            .Select(verb => verb.scope)
            .ToHashSet(StringComparer.Ordinal);

        // These are shown without the prefix. The hash set has already removed duplicates.
        var unrecognized = granted
            .Except(known, StringComparer.Ordinal)
            .ToList();
        // Code-point order keeps "other" the same in every culture.
        unrecognized.Sort(CompareScalars);

        // When only unrecognized scopes are granted, the pane reads "Other: sync" rather than
        // "Nothing yet".
        if (granted_verbs.Count == 0)
        {
            return unrecognized.Count == 0
                ? "Nothing yet"
                : $"Other: {string.Join(", ", unrecognized)}";
        }

        // For example, read and report give "Read and report on tasks". Adding an unrecognized
        // "sync" gives "Read and report on tasks; other: sync".
        var leadIn = CapitalizedFirst($"{Listed(granted_verbs)} tasks");
        return unrecognized.Count == 0
            ? leadIn
            : $"{leadIn}; other: {string.Join(", ", unrecognized)}";
    }

    /// <summary>
    /// <paramref name="items" /> as a list a person reads:
    /// one, two and three.
    /// </summary>
    public static string Listed(IReadOnlyList<string> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        return items.Count switch
        {
            0 => string.Empty,
            1 => items[0],
            _ => $"{string.Join(", ", items.Take(items.Count - 1))} and {items[^1]}",
        };
    }

    /// <summary>
    /// Detail uses this without the sign-in check that CanDisconnect adds.
    /// </summary>
    private static bool IsDisconnectable(AgentConnection connection) =>
        connection.Status != AgentConnectionStatus.Disconnected;

    /// Position in the list as shown (<see cref="Ordered" />'s), -1 when it
    /// isn't there.
    private static int IndexOf(IReadOnlyList<AgentConnection> connections, Guid id)
    {
        for (var at = 0; at < connections.Count; at++)
        {
            if (connections[at].Id == id)
            {
                return at;
            }
        }

        return -1;
    }

    // Scalar by scalar, by scalar value, rather than by culture's
    // weighting of punctuation; the shorter of two equal runs first.
    private static int CompareScalars(string left, string right)
    {
        // Rune enumeration yields the replacement character for an unpaired surrogate, so
        // ill-formed scope words still compare.
        var lhs = left.EnumerateRunes().GetEnumerator();
        var rhs = right.EnumerateRunes().GetEnumerator();
        while (true)
        {
            var hasLeft = lhs.MoveNext();
            var hasRight = rhs.MoveNext();
            if (!hasLeft || !hasRight)
            {
                // One sequence has ended. false sorts before true, so the shorter string comes
                // first, for example "abc" before "abcd". Two ended sequences return 0.
                return hasLeft.CompareTo(hasRight);
            }

            // Runes compare by scalar value, so a character outside the Basic Multilingual Plane
            // sorts after U+FFFF. Comparing UTF-16 units ordinally would put its surrogates before
            // U+E000–U+FFFF.
            var compared = lhs.Current.Value.CompareTo(rhs.Current.Value);
            if (compared != 0)
            {
                return compared;
            }
        }
    }

    private static string CapitalizedFirst(string text)
    {
        if (text.Length == 0)
        {
            return text;
        }

        // The first text element - a letter with its combining marks -
        // uppercased.
        var count = StringInfo.GetNextTextElementLength(text);
        // Only the first text element is uppercased, so a letter keeps its combining marks and
        // "report on" becomes "Report on".
        return text[..count].ToUpperInvariant() + text[count..];
    }
}

/// <summary>
/// One connect attempt: the project it was asked for -
/// none when no project is known -
/// and the connections generation when it started.
/// </summary>
public sealed record ConnectTicket(Guid? ProjectId, int Generation);
