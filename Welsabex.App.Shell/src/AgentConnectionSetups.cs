using System.Text;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>Asset A: the account-wide connect setup declaration, interpreted once for
/// every surface. The host rules mirror <c>AgentConnectionSetup.InstallUrl</c> and the
/// naming mirrors <c>WelsabexConnectorName</c> byte for byte.</summary>
public static class AgentConnectionSetups
{
    /// <summary>The approval policy Codex requires, once per environment, because its
    /// default blocks Welsabex’s tools (ChatGPT’s built-in tool search never sees a prompt,
    /// so nothing appears to happen) — byte-identical with Windows.</summary>
    public const string CodexApprovalLine = "default_tools_approval_mode = \"approve\"";

    /// <summary>The exact install host each client kind is trusted for: an object link
    /// reading the wrong vendor’s install surface must never be presented as a connect
    /// route under that vendor’s name, and the wrong host stays the write-safe web
    /// handoff instead.</summary>
    private static readonly IReadOnlyDictionary<AgentConnectionClientKind, string> InstallHosts =
        new Dictionary<AgentConnectionClientKind, string>
        {
            [AgentConnectionClientKind.Claude] = "claude.ai",
            // ChatGPT is deliberately absent: the ChatGPT client is dormant in this
            // release (opens straight to ChatGPT, which offers no one-link connector), so
            // claude.ai/chatgpt.com are treated as ordinary handoff web links there.
        };

    /// <summary>The steps for a client kind, empty when the server sent none.</summary>
    public static IReadOnlyList<string> Steps(
        AgentConnectionSetup setup, AgentConnectionClientKind kind)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // Keyed by Spelling(kind). A missing key gives a fresh empty list, never null.
        return setup.Clients.TryGetValue(
            AgentConnectionKinds.Spelling(kind), out var steps) ? steps : [];
    }

    /// <summary>The connector name one object link presents; WELSABEX NEVER RELABELS THIS
    /// POST-ISSUANCE (line identity is tied to the name).</summary>
    public static string ConnectorName(AgentConnectionSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // The Claude link is used only after it passes every InstallUrl check. Its connectorName
        // value is returned decoded and is not cut to ConnectorNameLimit.
        var raw = InstallUrl(setup, AgentConnectionClientKind.Claude);
        if (raw is not null)
        {
            var encoded = QueryValue(raw, "connectorName");
            // An empty or valueless connectorName falls through to the name built from the
            // project.
            if (encoded is { Length: > 0 })
            {
                return encoded;
            }
        }

        // A name already led by the word "welsabex" in any case is kept as is, so "Welsabex Docs"
        // stays but "Docs" becomes "Welsabex · Docs". "WelsabexDocs" is still prefixed, since the
        // match needs the whole word or a following space.
        var trimmed = WelsabexText.Trimmed(setup.ProjectName);
        var named = trimmed.ToLowerInvariant() == "welsabex"
                    || trimmed.ToLowerInvariant().StartsWith("welsabex ", StringComparison.Ordinal)
            ? trimmed
            : "Welsabex · " + trimmed;
        // Counts scalars, not UTF-16 units, so a surrogate pair is never split. A 70-scalar name
        // keeps its first 60.
        return CodePoints(named, ConnectorNameLimit);
    }

    /// <summary>The verbatim client-owned object link. Byte-exact (never percent-encoded,
    /// never <c>Uri.ToString()</c>’d), <c>https://</c>, unambiguous to a pasted-line
    /// scan, and bound to the client kind’s trusted install host (see
    /// <see cref="InstallHosts"/>) — null when absent or not trusted for the kind.</summary>
    public static string? InstallUrl(AgentConnectionSetup setup, AgentConnectionClientKind kind)
    {
        ArgumentNullException.ThrowIfNull(setup);
        if (!setup.InstallLinks.TryGetValue(
                AgentConnectionKinds.Spelling(kind), out var raw)
            || !InstallHosts.TryGetValue(kind, out var trustedHost)
            || !IsUnambiguousUrlText(raw)
            || !raw.StartsWith("https://", StringComparison.Ordinal)
            || !string.Equals(RawAuthority(raw), trustedHost, StringComparison.Ordinal)
            || Uri.TryCreate(raw, UriKind.Absolute, out _) is false)
        {
            return null;
        }

        // The raw string goes back, not a Uri round-trip, so exactly the bytes the server sent get
        // opened.
        return raw;
    }

    /// <summary>The start action’s target/fallback URL — the keychain-free launch record
    /// opens exactly this, unchanged.</summary>
    /// <param name="setup">The runtime setup record.</param>
    /// <param name="kind">Which client’s route to resolve.</param>
    /// <returns>The verified https install URL, or <see langword="null"/>.</returns>
    public static string? ConnectorRoute(AgentConnectionSetup setup, AgentConnectionClientKind kind) =>
        InstallUrl(setup, kind);

    /// <summary>The button title for a write-safe https web handoff.</summary>
    /// <param name="url">The handoff URL.</param>
    /// <returns>e.g. "Use claude.ai instead".</returns>
    public static string WebFallbackTitle(string url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var host = HostOf(url);
        return "Use " + (host.Length > 0 ? host : "the web") + " instead";
    }

    /// <summary>The Codex server-name guard: ASCII alphanumerics, <c>-</c> and <c>_</c>
    /// only; anything else disables the command without issuing anything.</summary>
    public static string? SafeServerName(AgentConnectionSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var name = setup.ServerName;
        // Returns null for an empty name or any character outside ASCII letters, digits, '-' and
        // '_', including space, '.' and non-ASCII letters.
        if (name.Length <= 0 || !name.All(unit => char.IsAsciiLetterOrDigit(unit) || unit == '-' || unit == '_'))
        {
            return null;
        }

        return name;
    }

    /// <summary>The Codex CLI command, or <see langword="null"/> when the server’s MCP URL
    /// or name fails the guards (offering it anyway would copy a guaranteed-bad command).
    /// The URL must be https with a host and carry no whitespace or shell
    /// metacharacters.</summary>
    public static string? CodexCommand(AgentConnectionSetup setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var url = setup.McpUrl;
        // Every check guards a pasted shell line: an https prefix, a non-empty host, parsing as
        // absolute, and no whitespace, zero-width space or ShellMetacharacters. Together they let
        // the URL go into the command unquoted.
        var urlIsValid =
            url.StartsWith("https://", StringComparison.Ordinal)
            && HostOf(url).Length > 0
            && Uri.TryCreate(url, UriKind.Absolute, out _)
            && !url.EnumerateRunes().Any(rune =>
                IsWhitespaceOrNewline(rune) || ShellMetacharacters.Contains(rune.Value));
        var name = SafeServerName(setup);
        if (name is null || !urlIsValid)
        {
            return null;
        }

        // Name and URL are joined unquoted, which relies on both having passed the guards above.
        return "codex mcp add " + name + " --url " + url;
    }

    /// <summary>The welcome card’s step-by-step guide for a client kind, derived from the
    /// same setup record as <see cref="SetupPrompt"/> so the card and the prompt never
    /// disagree.</summary>
    public static AgentConnectGuide Guide(AgentConnectionSetup setup, AgentConnectionClientKind kind)
    {
        ArgumentNullException.ThrowIfNull(setup);
        // Codex wording branches on the same guards as CodexCommand and SafeServerName, so a
        // failed guard yields prose instead of a copyable command. There is no default arm, so a
        // new kind throws here.
        return kind switch
        {
            AgentConnectionClientKind.Claude => ClaudeGuide(
                ConnectorRoute(setup, AgentConnectionClientKind.Claude)),
            AgentConnectionClientKind.Codex =>
                new AgentConnectGuide(
                    AgentConnectHandoff.Terminal,
                    [
                        CodexCommand(setup) is { } command
                            ? new AgentConnectStep(
                                "In a terminal, run this. Codex opens the Welsabex approval page.",
                                new AgentConnectAccessory.Copy(command, "Copy command"))
                            : new AgentConnectStep(
                                "In a terminal, run `codex mcp add` with a server name of " +
                                "letters, digits and hyphens and this project’s Welsabex URL. " +
                                "Codex opens the Welsabex approval page."),
                        new AgentConnectStep("Approve Welsabex in your browser."),
                        new AgentConnectStep(
                            "If your `approval_policy` is `never`, add this under " +
                            CodexServerSection(setup, "’") +
                            " in `~/.codex/config.toml`, or Codex refuses Welsabex’s updates.",
                            new AgentConnectAccessory.Copy(
                                CodexApprovalLine, "Copy config line")),
                    ],
                    "If the approval page doesn’t open, or to reconnect later, run " +
                    (SafeServerName(setup) is { } serverName
                        ? "`codex mcp login " + serverName + "`."
                        : "`codex mcp login` with the Welsabex server’s name.")),
            AgentConnectionClientKind.ChatGpt => new AgentConnectGuide(
                AgentConnectHandoff.Web,
                [
                    new AgentConnectStep("In ChatGPT, open **Settings** → **Apps & Connectors** → **Create** (developer mode)."),
                    new AgentConnectStep("Paste the name and URL, choose **OAuth**, then create the connector."),
                    new AgentConnectStep("Approve Welsabex in your browser."),
                ],
                null),
            AgentConnectionClientKind.Other => new AgentConnectGuide(
                AgentConnectHandoff.Web,
                [
                    new AgentConnectStep("In your AI app, add a custom MCP connector with the name and URL."),
                    new AgentConnectStep("Approve Welsabex in your browser."),
                ],
                null),
        };
    }

    /// <summary>Plain text about 40-60 words, numbered, user intent first, continuing one
    /// chat; Codex CLI may issue the login.</summary>
    public static string SetupPrompt(AgentConnectionSetup setup, AgentConnectionClientKind kind)
    {
        ArgumentNullException.ThrowIfNull(setup);
        var steps = Steps(setup, kind).ToList();
        if (kind == AgentConnectionClientKind.Codex)
        {
            // With an unsafe name, every server step containing that name is dropped and a generic
            // step goes first. With an empty name the filter drops all server steps, since its
            // first condition fails.
            if (SafeServerName(setup) is null)
            {
                // No guaranteed-bad command ships when the server name is unsafe; the
                // prompt tells the AI what to do without one.
                steps = steps
                    .Where(step => setup.ServerName.Length > 0 && !step.Contains(setup.ServerName, StringComparison.Ordinal))
                    .ToList();
                steps.Insert(0,
                    "Run `codex mcp add` with a server name of letters, digits and hyphens " +
                    "and the Welsabex URL above. Codex opens the Welsabex approval page.");
            }

            // Appended after the server's steps, so it always numbers last for Codex.
            steps.Add(
                "If your approval_policy is \"never\", add `" + CodexApprovalLine +
                "` under " + CodexServerSection(setup, "'") + " in ~/.codex/config.toml. " +
                "Without it Codex refuses Welsabex's write tools.");
        }
        else if (kind == AgentConnectionClientKind.Claude)
        {
            steps.Add(
                "If Claude says a connector with this URL already exists, don't add " +
                "another: choose Connect on the existing one in Settings → Connectors.");

            if (InstallUrl(setup, AgentConnectionClientKind.Claude) is not null)
            {
                steps.Add(
                    "Never send me to a terminal for this: give me the link above to open.");
            }
        }

        // Numbering is 1-based over the final list, so inserted and appended steps shift the
        // server's step numbers.
        var numbered = string.Join(
            "\n",
            steps.Select((step, index) => $"{index + 1}. {step}"));
        return
            "Please connect yourself to my Welsabex Buzz project “" + setup.ProjectName +
            "”, so you can report the work I ask you to track.\n\nWelsabex URL: " +
            setup.McpUrl + "\n\nSetup steps:\n" + numbered +
            "\n\nDo only the steps you can finish yourself, and tell me exactly what I " +
            "need to do for the rest. Approving the connection in the browser is always " +
            "mine. Once it's connected (a new chat or session may be needed before the " +
            "Welsabex tools appear), list this project's open tasks to check it works.\n\n" +
            "Only report work to Welsabex when I say “Track this work in Welsabex”.";
    }

    private static AgentConnectGuide ClaudeGuide(string? route)
    {
        // A trusted route gets the prefilled-form steps, and no route gets manual navigation. Both
        // then share the Connect and permissions steps.
        var startSteps = route is { } install
            ? new AgentConnectStep[]
            {
                new(
                    "Opens Claude’s **Add custom connector** form with the name and URL filled in.",
                    new AgentConnectAccessory.Add(install)),
                new("Check the name and URL, then choose **Add**."),
            }
            : new AgentConnectStep[]
            {
                new("In Claude, open **Customize** → **Connectors**."),
                new("Choose **+ Add** → **Add custom connector**, paste the name and URL, then **Add**."),
            };

        return new(
            AgentConnectHandoff.Web,
            [
                .. startSteps,
                new AgentConnectStep("Choose **Connect**, then approve Welsabex in your browser."),
                new AgentConnectStep(
                    "Under **Tool permissions**, set **Read-only tools** and **Write/delete " +
                    "tools** to **Always allow**, so Claude doesn’t stop to ask before every " +
                    "update."),
            ],
            "If Claude says this URL already exists, choose **Connect** on that connector " +
            "instead of adding another. Claude Code signed in with your Claude account can " +
            "use it too, with nothing to run in a terminal.");
    }

    /// <summary>The prompt’s literal <c>[mcp_servers.&lt;safe-name&gt;]</c> entry (shell
    /// apostrophe), or the generic reference when the server name is not the safe subset.</summary>
    private static string CodexServerSection(AgentConnectionSetup setup, string apostrophe) =>
        SafeServerName(setup) is { } name
            ? "`[mcp_servers." + name + "]`"
            : "the Welsabex server" + apostrophe + "s `[mcp_servers]` entry";

    /// <summary>
    /// U+200B is not Unicode whitespace, so Rune.IsWhiteSpace misses it. It is added so an
    /// invisible break can't sit inside a copied command.
    /// </summary>
    private static bool IsWhitespaceOrNewline(Rune rune) =>
        Rune.IsWhiteSpace(rune) || rune.Value == 0x200B;

    /// <summary>Every scalar printable ASCII; any other scalar—space, line terminator,
    /// tab, or any non-ASCII—fails, matching the Windows gate.</summary>
    private static bool IsUnambiguousUrlText(string raw) =>
        raw.All(unit => unit is >= '!' and <= '~' && unit != '\\');

    /// <summary>The authority region of an absolute URL, byte-exact from the raw string;
    /// may contain a userinfo and any port syntax a client could present.</summary>
    private static string RawAuthority(string raw)
    {
        var start = raw.IndexOf("//", StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        var rest = raw[(start + 2)..];
        var end = rest.IndexOfAny(['/', '?', '#']);
        return end < 0 ? rest : rest[..end];
    }

    /// <summary>The host of an absolute URL for the web-handoff title, robust to userinfo,
    /// an IPv6 literal and an omitted port; empty when there is no authority.</summary>
    private static string HostOf(string url)
    {
        if (!url.Contains("://", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        var authority = RawAuthority(url);
        // LastIndexOf strips all userinfo even when it holds '@', so "a@b@host" gives "host".
        var atIndex = authority.LastIndexOf('@');
        var hostPort = atIndex < 0 ? authority : authority[(atIndex + 1)..];
        // A trailing ']' marks a bare IPv6 literal whose colons are not a port. "[::1]" stays
        // whole, "[::1]:8443" gives "[::1]", and "host:443" gives "host".
        var portIndex = hostPort.LastIndexOf(':');
        return portIndex >= 0 && !hostPort.EndsWith(']')
            ? hostPort[..portIndex]
            : hostPort;
    }

    /// <summary>One decoded query value by its raw case-sensitive name, or
    /// <see langword="null"/> when absent.</summary>
    private static string? QueryValue(string url, string name)
    {
        // Uses the first '?', and any fragment is cut off before the query is split on '&'.
        var queryStart = url.IndexOf('?');
        if (queryStart < 0)
        {
            return null;
        }

        var query = url[(queryStart + 1)..];
        var fragmentStart = query.IndexOf('#');
        if (fragmentStart >= 0)
        {
            query = query[..fragmentStart];
        }

        foreach (var pair in query.Split('&'))
        {
            var separator = pair.IndexOf('=');
            var raw = separator < 0 ? pair : pair[..separator];
            // Names compare after percent-decoding, and the first match wins. A pair with no '='
            // returns null, not an empty string. '+' is not turned into a space.
            if (string.Equals(Uri.UnescapeDataString(raw), name, StringComparison.Ordinal))
            {
                return separator < 0 ? null : Uri.UnescapeDataString(pair[(separator + 1)..]);
            }
        }

        return null;
    }

    /// <summary>The first <paramref name="limit"/> whole scalars of <paramref name="text"/>
    /// (the C# shared mint’s 60-code-point bound).</summary>
    private static string CodePoints(string text, int limit)
    {
        var builder = new System.Text.StringBuilder();
        var count = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            // The check comes before appending, so at most limit scalars are kept, and a limit of
            // 0 returns empty.
            if (count == limit)
            {
                break;
            }

            builder.Append(rune.ToString());
            count++;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Applies only to the name derived from the project, not to a connectorName taken from the
    /// install link.
    /// </summary>
    internal const int ConnectorNameLimit = 60;

    /// <summary>
    /// Quotes, backtick, '$', separators, pipes, redirects, backslash and parentheses are barred
    /// because the command is pasted unquoted.
    /// </summary>
    private static readonly HashSet<int> ShellMetacharacters = new()
    {
        (int)'\'', '"', '`', '$', ';', '&', '|', '<', '>', '\\',
        '(', ')',
    };
}
