using System.Globalization;

namespace Welsabex.App.Shell;

/// <summary>
/// What the Settings surface draws: the focused section, the surface's visit token,
/// and each section's panel, projected together from the shell state.</summary>
public sealed record SettingsPresentation
{
    /// <summary>The focused section; the one the rail highlights and the one the window draws.</summary>
    public required SettingsTab Tab { get; init; }

    /// <summary>
    /// The surface's fresh-enter token, carried straight to the window's renewal
    /// effect.
    /// </summary>
    public required int Visit { get; init; }

    /// <summary>The signed-in account the Profile panel opens with.</summary>
    public required AccountPresentation Account { get; init; }

    /// <summary>The Sync panel, dated against the current time.</summary>
    public required SyncPanelPresentation Sync { get; init; }

    /// <summary>
    /// The Projects section: the catalog's projects and the shared ones, who owns
    /// each, and the refusal of a rename, if any.
    /// </summary>
    public required ProjectsPanelPresentation Projects { get; init; }

    /// <summary>
    /// Whether the Done board's clear-everything celebration is playing now.
    /// </summary>
    public required bool CelebrateDoneClear { get; init; }

    /// <summary>
    /// The Plan section: the statuses and periods.
    /// </summary>
    public required PlanPanelPresentation Plan { get; init; }

    /// <summary>
    /// The Teams section.
    /// </summary>
    public required TeamsPanelPresentation Teams { get; init; }

    /// <summary>
    /// The Connections section. </summary>
    public required ConnectionsPanelPresentation Connections { get; init; }

    /// <summary>The Sprints section, with the connection rows it reads.</summary>
    public SprintsSettingsPresentation Sprints { get; init; }

    /// <summary>Project the settings surface from the state it is rendered FROM.
    /// The current time dates the relative stamps; the time zone (the user's
    /// configured zone) anchors today for the Plan and Connections panels; the
    /// culture formats the Projects and Connections panels.</summary>

    public static SettingsPresentation For(ShellState state, System.DateTimeOffset now,
        System.TimeZoneInfo timeZone, System.Globalization.CultureInfo culture)
    {
        // Checked up front so a null argument fails here, by name, before any panel is projected;
        // now is a struct and needs no check.
        System.ArgumentNullException.ThrowIfNull(state);
        System.ArgumentNullException.ThrowIfNull(timeZone);
        System.ArgumentNullException.ThrowIfNull(culture);
        // Every panel reads the same state and the same now, so the panels agree on one moment.
        // Sprints is the only member not marked required, but it is always set here.
        return new SettingsPresentation
        {
            Tab = state.SettingsTab,
            Visit = state.SettingsVisit,
            Account = AccountPresentation.For(state),
            Sync = SyncPanelPresentation.For(state, now),
            Projects = ProjectsPanelPresentation.From(
                state.Catalog, state.SharedProjects, state.RenameRefusal,
                state.Plan, state.Workspaces,
                state.Auth.CurrentSession?.User.Id, state.ProjectsPane, now, culture),
            CelebrateDoneClear = state.CelebrateDoneClear,
            Plan = PlanPanelPresentation.For(state, now, timeZone),
            Teams = TeamsPanelPresentation.For(state),
            Connections = ConnectionsPanelPresentation.For(state, now, culture, timeZone),
            Sprints = SprintsSettingsPresentation.From(state.SprintsSettings, state.Connections.Rows),
        };
    }
}

/// <summary>
/// The LEFT RAIL's navigation, as pure data: each tab's title, glyph and
/// availability, and the rail's order.
/// </summary>
public static class SettingsTabs
{
    /// <summary>The tab the surface opens on.</summary>
    public static SettingsTab Default => SettingsTab.Profile;

    /// <summary>Each tab's title.</summary>
    public static string Title(SettingsTab tab) => tab switch
    {
        SettingsTab.Profile => "Profile",
        SettingsTab.General => "General",
        SettingsTab.Connections => "Connections",
        SettingsTab.Projects => "Projects",
        SettingsTab.Import => "Import",
        SettingsTab.Teams => "Teams",
        SettingsTab.Plan => "Plan",
        SettingsTab.Sync => "Sync",
    };

    /// <summary>Each tab's glyph.</summary>
    public static string Glyph(SettingsTab tab) => tab switch
    {
        SettingsTab.Profile => "\uE77B",
        SettingsTab.General => "\uE9E9",
        SettingsTab.Connections => "\uE71B",
        SettingsTab.Projects => "\uE81E",
        SettingsTab.Import => "\uE896",
        SettingsTab.Teams => "\uE716",
        SettingsTab.Plan => "\uE8C7",
        SettingsTab.Sync => "\uE895",
    };

    /// <summary>
    /// The reason shown for a tab that cannot be opened, or null when it can. The switch has no
    /// default arm, so a SettingsTab value outside these cases throws at runtime. A new tab needs
    /// an arm here and in Title and Glyph, plus a place in All.
    /// </summary>
    public static string? Unavailable(SettingsTab tab) => tab switch
    {
        SettingsTab.Profile => null,
        SettingsTab.Projects => null,
        SettingsTab.Sync => null,
        SettingsTab.General => null,
        SettingsTab.Connections => null,
        // The Import screen is the console for importing from other tools.
        SettingsTab.Import => "Importing work from other tools is not built on Windows yet.",
        SettingsTab.Plan => null,
        SettingsTab.Teams => null,
    };

    /// <summary>
    /// Derived from Unavailable so availability and its reason never disagree; as written, only
    /// Import is unavailable.
    /// </summary>
    public static bool IsAvailable(SettingsTab tab) => Unavailable(tab) is null;

    /// <summary>Every tab, in the rail's own order.</summary>

    public static System.Collections.Generic.IReadOnlyList<SettingsTab> All { get; } =
        [
            SettingsTab.Profile, SettingsTab.General, SettingsTab.Connections,
            SettingsTab.Projects, SettingsTab.Import, SettingsTab.Teams,
            SettingsTab.Plan, SettingsTab.Sync,
        ];
}
