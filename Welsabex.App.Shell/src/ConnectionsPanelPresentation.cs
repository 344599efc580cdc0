using System.Globalization;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Everything the Connections panel draws, computed once from state — the
/// platform consumers turn it into UI controls, so neither carries context logic of its
/// own beyond the conventions in <see cref="Framework.Controls"/>.
/// </summary>
/// <remarks>
/// The rules it owns, so both consumers get the same answer: the list shows the open
/// project's connections only (<see cref="AgentConnectionsListPresentation"/>); the
/// selection is kept if that connection is still there; the detail is built from
/// <see cref="ConnectionDetail"/>; and the offered setup instructions are the kinds
/// <see cref="AgentConnectionKinds"/> offers, in its order.
/// </remarks>
public sealed partial record ConnectionsPanelPresentation(
    string Heading,
    ConnectionsPaneState Pane,
    ValueList<ConnectionRowPresentation> Rows,
    Guid? Selected,
    ConnectionDetailPresentation? Detail,
    bool CanConnect,
    bool CanDisconnectSelected)
{
    /// <summary>The pane's wording, in the order a person sees it.</summary>
    public const string HeadingDetail =
        "Let AI apps report the work you ask them to track. Approve once in your browser; access then renews itself.";

    public const string EmptyTitle = "No AI apps connected to this project yet";

    public const string EmptyDetail =
        "Connect Claude, ChatGPT or Codex, and it can report the work you ask it to track here.";

    public const string ConnectAnApp = "Connect an App…";

    public const string ConnectLabel = "Connect an app";

    public const string DisconnectLabel = "Disconnect the selected connection";

    public const string ListLabel = "Connections";

    public const string Footnote =
        "It reports only when you say “Track this work in Welsabex”. "
        + "Disconnecting removes its access to this project straight away; tasks it reported stay as they are.";

    /// <summary>The setup instructions offered, in the order they are offered.</summary>
    public static IReadOnlyList<(AgentConnectionClientKind Kind, string Title)> Offered { get; } =
        [.. AgentConnectionKinds.Offered
            .Select(kind => (kind, $"{AgentConnectionKinds.Title(kind)}…"))];

    /// <summary>The rows the list shows, as the platform-free layer computes them.</summary>
    public static IReadOnlyList<AgentConnection> Scoped(ShellState state, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(state);
        // With no shared project open the project id passed on is null.
        return AgentConnectionsListPresentation.Scoped(
            state.Connections.Rows, state.OpenSharedProject?.ProjectId, culture);
    }

    /// <summary>
    /// What the remembered selection means against the rows the list shows.
    /// </summary>
    public static Guid? SelectionIn(ShellState state, CultureInfo culture) =>
        AgentConnectionsListPresentation.Selection(
            state.Connections.Selection, Scoped(state, culture));

    /// <summary>
    /// The null checks run first because culture and time zone are otherwise used only when a row
    /// is selected, so a missing one would go unnoticed.
    /// </summary>
    public static ConnectionsPanelPresentation For(
        ShellState state,
        DateTimeOffset now,
        CultureInfo culture,
        TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(culture);
        ArgumentNullException.ThrowIfNull(timeZone);

        var project = state.OpenSharedProject;
        // Only a current session allows connecting or disconnecting; the list and detail are still
        // built when signed out.
        var signedIn = state.Auth.CurrentSession is not null;
        // Computed once and reused for the selection, the rows and the detail, so all three are
        // judged against the same list.
        var rows = Scoped(state, culture);
        var selected = AgentConnectionsListPresentation.Selection(state.Connections.Selection, rows);
        // Both a null selection and one missing from the scoped rows leave selectedRow null, which
        // hides the detail and blocks disconnecting.
        var selectedRow = rows.FirstOrDefault(row => row.Id == selected);

        // The heading takes a null name when no project is open, and the pane state learns
        // separately whether one is.
        return new(
            Heading: AgentConnectionsListPresentation.Heading(project?.Name),
            Pane: AgentConnectionsListPresentation.PaneState(
                project is not null, state.Connections.Load),
            Rows: [.. rows.Select(Row)],
            Selected: selected,
            Detail: selectedRow is null ? null : DetailFor(state, selectedRow, signedIn, now, culture, timeZone),
            CanConnect: signedIn,
            CanDisconnectSelected: AgentConnectionsListPresentation.CanDisconnect(selectedRow, signedIn));
    }

    /// <summary>
    /// Revoked connections stay in the list and are only dimmed.
    /// </summary>
    private static ConnectionRowPresentation Row(AgentConnection connection)
    {
        // The title is read once and reused in the accessible name, which joins title and status
        // with a comma and space so both are read out.
        var title = AgentConnectionKinds.Title(connection.ClientKind);
        var status = AgentConnectionsListPresentation.Status(connection);
        return new(
            Id: connection.Id,
            Title: title,
            Status: status,
            Monogram: AgentConnectionKinds.Monogram(connection.ClientKind),
            IsDimmed: connection.Status == AgentConnectionStatus.Revoked,
            AccessibleName: $"{title}, {status}");
    }

    /// <summary>The selected row's detail: what it shows, its footer action, its copy button and its notice.</summary>
    private static ConnectionDetailPresentation DetailFor(
        ShellState state, AgentConnection connection, bool signedIn, DateTimeOffset now, CultureInfo culture, TimeZoneInfo timeZone)
    {
        var action = AgentConnectionsListPresentation.Action(connection);
        var notice = state.Connections.Notice is { } shown && shown.ConnectionId == connection.Id ? shown : null;
        return new ConnectionDetailPresentation(
            connection.Id,
            AgentConnectionKinds.Monogram(connection.ClientKind),
            AgentConnectionsListPresentation.Detail(connection, now, culture, timeZone),
            connection.ProjectName ?? "an unnamed project",
            AgentConnectionsListPresentation.ActionTitle(action) ?? DisconnectLabel,
            signedIn && AgentConnectionsListPresentation.ActionTitle(action) is not null,
            (notice as ConnectionNotice.Failed)?.Message,
            AgentConnectionsListPresentation.CopyButton(
                connection,
                state.BoundSharedProject(connection.ProjectId) is not null,
                signedIn,
                notice is ConnectionNotice.Copied,
                SettingsDevice.Pc),
            AgentConnectionsListPresentation.CanDisconnect(connection, signedIn));
    }
}

/// <summary>A connection in the list — its title and status as text, with its monogram beside them.</summary>
public sealed record ConnectionRowPresentation(
    Guid Id,
    string Title,
    string Status,
    string Monogram,
    bool IsDimmed,
    string AccessibleName);

/// <summary>The detail shown for the selected connection.</summary>
/// <remarks>
/// <see cref="ActionTitle"/> and <see cref="ActionEnabled"/> are two views of one fact
/// ("Disconnect…" means there is something to send; "Done" that the record is gone),
/// computed once here rather than rederived by each consumer. <see cref="CanDisconnect"/> is
/// one more: there is a real record to send to.
/// </remarks>
public sealed record ConnectionDetailPresentation(
    Guid Id,
    string Monogram,
    ConnectionDetail Shown,
    string ReportsTo,
    string ActionTitle,
    bool ActionEnabled,
    string? Error,
    ConnectionCopyButton Copy,
    bool CanDisconnect)
{
    public const string DisconnectTitle = "Disconnect…";
}
