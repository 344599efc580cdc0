namespace Welsabex.App.Shell;

using Welsabex.SharedApi;

// A repeat of AgentReportingTrailing in AgentReadsPresentation.cs, which is the copy built.
#if false
/// <summary>The trailing slot of the Settings row, as data.</summary>
///
/// <remarks>
///     This type holds nothing a header bar can draw with, because this project is host
///     independent. It says which frame the slot shows; the GTK page turns that into a
///     GtkStack child, and the terminal UI into whatever it draws with. Which frame is
///     showing is <see cref="AgentReportingRow.Control" />'s answer, not the page's memory.
/// </remarks>
public enum AgentReportingTrailing
{
    /// <summary>Read-only, while it is being read.</summary>
    Checking,

    /// <summary>Read-only, on.</summary>
    On,

    /// <summary>Read-only, off, and there is a why.</summary>
    Off,

    /// <summary>The one action, carrying whether the write is in flight.</summary>
    TurnOn,

    /// <summary>The read couldn't complete; the action is to check again.</summary>
    Retry,
}
#endif

/// <summary>The Settings row, reduced to data a host can render without knowing it.</summary>
///
/// <remarks>
///     Everything the page says about a project is a pure function of a
///     <see cref="AgentReportingState" />, the project id, and the connections listed under it.
///     GTK and the terminal UI call <see cref="Make" /> and paint what they are handed, so the
///     two can't disagree on a sentence.
/// </remarks>
///
/// <param name="Detail">What the row reads, and what a failed read shows.</param>
/// <param name="IsOpenProject">
///     Whether this is the project the app is working in. Connections are per project, and a
///     page has one project open at a time.
/// </param>
public sealed record AgentReportingRow(
    AgentReportingTrailing Trailing,
    string? Detail,
    bool IsOpenProject)
{
    /// <summary>
    ///     The footnote that explains why on has no off.
    ///
    ///     Shown only while on.
    /// </summary>
    public const string OnFootnote = "Agent reporting can't be turned off once it's on.";

    /// <summary>
    ///     The fixed order the connected line names clients in, whatever order they arrived.
    /// </summary>
    private static readonly AgentConnectionClientKind[] KindOrder =
    {
        AgentConnectionClientKind.Claude,
        AgentConnectionClientKind.ChatGpt,
        AgentConnectionClientKind.Codex,
        AgentConnectionClientKind.Other,
    };

    /// <summary>Whether the registrar column should offer management for this row.</summary>
    ///
    /// <remarks>
    ///     Only the open project's "on" has connections to manage: turned off there is
    ///     nothing to list, and a connection belongs to exactly one project.
    /// </remarks>
    public bool ManagesConnections => Trailing == AgentReportingTrailing.On && IsOpenProject;

    /// <summary>The footnote to show under the row, or <c>null</c> when there is none.</summary>
    public string? Footnote => Trailing == AgentReportingTrailing.On ? OnFootnote : null;

    /// <summary>Whether the header bar's error mark is showing.</summary>
    ///
    /// <remarks>
    ///     True only while turning on is the row's action.
    /// </remarks>
    public bool ShowsTurnOnError => Trailing == AgentReportingTrailing.TurnOn;

    /// <summary>
    ///     Builds the row for one project.
    /// </summary>
    ///
    /// <remarks>
    ///     A state not read yet is <c>null</c> and shows "Checking…"; a read that couldn't
    ///     complete has already been turned into <see cref="AgentReportingState.Off" /> or
    ///     <see cref="AgentReportingState.Unknown" /> by <see cref="AgentReportingState.AfterFailedRead" />.
    /// </remarks>
    ///
    /// <param name="state">Where reporting stands, or <c>null</c> while it is being read.</param>
    /// <param name="projectId">
    ///     The project the row belongs to, matched against each connection's project.
    /// </param>
    /// <param name="connections">
    ///     The project's connections, or <c>null</c> if the listing isn't readable to add
    ///     anything to the row. <c>null</c> is "nothing to add", not "nobody connected".
    /// </param>
    /// <param name="isOpenProject">Whether this is the project the app is working in.</param>
    public static AgentReportingRow Make(
        AgentReportingState? state,
        Guid projectId,
        IReadOnlyList<AgentConnection>? connections,
        bool isOpenProject)
    {
        // null is tested first: it is the not-yet-read state and no case of AgentReportingState.
        // Only On reads the connections. Null connections leave Detail null, so the row shows no
        // line rather than "No app connected yet." The inner switch has no default, so each
        // AgentReportingOff value needs its own arm here; a value with none throws when it is
        // reached.
        return state switch
        {
            null => new AgentReportingRow(
                AgentReportingTrailing.Checking,
                "Checking…",
                isOpenProject),
            AgentReportingState.Unknown => new AgentReportingRow(
                AgentReportingTrailing.Retry,
                "Couldn't check.",
                isOpenProject),
            AgentReportingState.On => new AgentReportingRow(
                AgentReportingTrailing.On,
                connections is null ? null : ConnectedLine(projectId, connections),
                isOpenProject),
            AgentReportingState.Off { Reason: var reason } => reason switch
            {
                AgentReportingOff.CanTurnOn => new AgentReportingRow(
                    AgentReportingTrailing.TurnOn,
                    "This project is empty, so you can still turn it on.",
                    isOpenProject),
                AgentReportingOff.HasHistory => new AgentReportingRow(
                    AgentReportingTrailing.Off,
                    "Only a brand-new project can turn it on, and this one has already been used.",
                    isOpenProject),
                AgentReportingOff.NotOwner => new AgentReportingRow(
                    AgentReportingTrailing.Off,
                    "Only the project's owner can turn it on.",
                    isOpenProject),
                AgentReportingOff.CollieBound => new AgentReportingRow(
                    AgentReportingTrailing.Off,
                    "This project feeds Collie, so it can't be turned on here.",
                    isOpenProject),
                AgentReportingOff.Unavailable => new AgentReportingRow(
                    AgentReportingTrailing.Off,
                    "It can't be turned on for this project.",
                    isOpenProject),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Not a reporting state this build knows."),
        };
    }

    /// <summary>What the trailing slot contains for this row.</summary>
    ///
    /// <remarks>
    ///     One source for the GTK page and the terminal UI, so they can't disagree on
    ///     which frame is showing: the page sets the stack to this case's child, and the
    ///     terminal UI draws it. <paramref name="isTurningOn" /> is ignored outside
    ///     <see cref="AgentReportingTrailing.TurnOn" />, where no write can be in flight.
    /// </remarks>
    ///
    /// <param name="projectName">Names the row's buttons and states.</param>
    /// <param name="isTurningOn">Whether the turn-on write is in flight.</param>
    /// <param name="isSignedIn">
    ///     Whether the change author is filled in. An unsigned change fails at the server,
    ///     so the button is disabled without it.
    /// </param>
    ///
    /// <returns>The frame to show.</returns>
    public AgentReportingControl Control(string projectName, bool isTurningOn, bool isSignedIn)
    {
        // Every Trailing case has an arm, so adding a case to the enum means adding one here too.
        // The button is enabled only when signed in and no write is in flight. While turning on,
        // it reads "Turning On…" and is disabled, so a second write can't be started from it.
        return Trailing switch
        {
            AgentReportingTrailing.Checking => new AgentReportingControl.Checking(
                "Checking agent reporting"),
            AgentReportingTrailing.On => new AgentReportingControl.On("On"),
            AgentReportingTrailing.Off => new AgentReportingControl.Off("Off"),
            AgentReportingTrailing.TurnOn => new AgentReportingControl.TurnOn(
                isTurningOn ? "Turning On…" : "Turn On…",
                $"Turn on agent reporting for {projectName}",
                !isTurningOn && isSignedIn),
            AgentReportingTrailing.Retry => new AgentReportingControl.Retry(
                "Retry",
                $"Check agent reporting for {projectName} again"),
        };
    }

    /// <summary>
    ///     The connected-client line for this project.
    /// </summary>
    ///
    /// <remarks>
    ///     No connections is not the same as nobody having connected: the line leads with
    ///     "No app connected yet." only where that is what the listing is saying.
    /// </remarks>
    ///
    /// <param name="projectId">Which project's connections to name.</param>
    /// <param name="connections">The connection print to draw from.</param>
    ///
    /// <returns>The line; "No app connected yet." when nothing is connected.</returns>
    public static string ConnectedLine(
        Guid projectId,
        IReadOnlyList<AgentConnection> connections)
    {
        // Make treats null as "nothing to add" and never calls here with it. A direct caller must
        // pass a list, and an empty one means nobody is connected.
        ArgumentNullException.ThrowIfNull(connections);

        // The `or` belongs to the `is` pattern, so the project match applies to both Active and
        // Expired. Expired still counts as connected, and any other status is left out. The set
        // drops repeats: two Codex connections name Codex once.
        var kindsShown = connections
                         .Where(connection => connection.ProjectId == projectId
                                              && connection.Status is AgentConnectionStatus.Active
                                                  or AgentConnectionStatus.Expired)
                         .Select(connection => connection.ClientKind)
                         .ToHashSet();

        // Walking KindOrder fixes the order and drops any kind not listed in it. The index counts
        // shown names only, and Unrecognized comes last, so it is capitalised only when it is the
        // sole name. For example, {Codex, Unrecognized} gives "Codex and another app are
        // connected."
        var names = KindOrder
                    .Where(kindsShown.Contains)
                    .Select((kind, index) =>
                                kind == AgentConnectionClientKind.Other
                                    ? index == 0 ? "Another app" : "another app"
                                    : KindTitle(kind))
                    .ToList();

        // Three names give "Claude, ChatGPT and Codex are connected.", with no comma before "and".
        // Zero names also covers a list whose connections all belong to other projects or have
        // other statuses.
        return names.Count switch
        {
            0 => "No app connected yet.",
            1 => $"{names[0]} is connected.",
            _ => $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]} are connected.",
        };
    }

    /// <summary>
    ///     How a known client kind is named on the connected line.
    /// </summary>
    private static string KindTitle(AgentConnectionClientKind kind) =>
        kind switch
        {
            AgentConnectionClientKind.Claude => "Claude",
            AgentConnectionClientKind.ChatGpt => "ChatGPT",
            AgentConnectionClientKind.Codex => "Codex",
            AgentConnectionClientKind.Other => "Another app",
        };
}
