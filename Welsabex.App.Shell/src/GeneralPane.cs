using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The General pane's copy.
/// </summary>
public static class GeneralPane
{
    /// <summary>The read-only board label.</summary>
    public const string BoardTitle = "Board";

    /// <summary>The celebration toggle label.</summary>
    public const string CelebrateTitle = "Celebrate completed task cleanup";

    /// <summary>The celebration footnote.</summary>
    public const string CelebrateFootnote =
        "Clearing the Done column with the bin animates completed tasks out with a short "
        + "celebration. Turning off animation effects in Windows still turns the effect off.";

    /// <summary>The data section label.</summary>
    public const string DataTitle = "Data";

    /// <summary>The private-project export consent label.</summary>
    public const string ExportToggleTitle = "Include this PC's projects in Momentum";

    /// <summary>The frozen unavailable copy shown when export is absent/unknown.</summary>
    public const string ExportUnavailable =
        "Sending this PC's projects to Momentum is not built on Windows yet.";

    /// <summary>The available manual export action label.</summary>
    public const string ExportNowTitle = "Export Now";

    /// <summary>The available export consequence footnote.</summary>
    public const string ExportFootnote =
        "Sends a record of how work moves, never task titles or notes. Shared projects are already included.";

    /// <summary>The disclosure label.</summary>
    public const string DisclosureTitle = "What gets shared?";

    /// <summary>The disclosure opening paragraph.</summary>
    public const string DisclosureSummary =
        "When this is on, Welsabex Buzz sends a record of how work moves in your projects on this PC, "
        + "so Momentum can show trends for them and not just today's counts.";

    /// <summary>The disclosure timing paragraph.</summary>
    public const string DisclosureTiming =
        "Changes in the project you have open are sent as you work. Export Now sends that project's waiting changes "
        + "straight away. Turn this off at any time and nothing more is sent.";

    /// <summary>The disclosure key column, in order.</summary>
    public static IReadOnlyList<(string Key, string Value)> DisclosureRows { get; } =
    [
        ("Sent", "When a task is created, finished or held up; when a blocker or review is raised or cleared; "
            + "when a decision is asked for or an assumption is challenged; which tasks a new task depends on; "
            + "and who a task affects or is waiting on, as IDs rather than names. Every change goes out under your name and email."),
        ("Never sent", "Task titles and notes, blocker and decision reasons, and attachments."),
        ("Not affected", "Shared projects. They already live on Welsabex's server."),
    ];

    /// <summary>The updates section label.</summary>
    public const string UpdatesTitle = "Updates";

    /// <summary>The exact version label.</summary>
    public const string VersionTitle = "Version";

    /// <summary>The update-failure details action title.</summary>
    public const string UpdateDetailsTitle = "Details";

    /// <summary>The update-failure details window name.</summary>
    public const string UpdateDetailsName = "Update failure details";

    /// <summary>Whether Windows export is currently available.</summary>
    public static bool ExportIsAvailable => false;

    /// <summary>
    /// The Updates section for the state the app's update controller last published: the exact
    /// version (<see cref="BuildVersionText"/>), the line under it, and the button the state offers.
    /// </summary>
    public static GeneralUpdates Updates(AppUpdateState state, string informationalVersion)
    {
        ArgumentNullException.ThrowIfNull(state);
        string? line = state switch
        {
            { Unavailable: AppUpdateUnavailable.DevelopmentBuild } => "Development builds don't update.",
            { Unavailable: AppUpdateUnavailable.NoFeed } => "This copy has no update feed.",
            { Unavailable: AppUpdateUnavailable.NotInstalled } => "Only an installed copy updates.",
            { Stage: AppUpdateStage.Check } => "Checking for updates…",
            { Stage: AppUpdateStage.Download } => $"Downloading the update… {state.Progress}%",
            { Stage: AppUpdateStage.Apply } => "Restarting to update…",
            { Failure.Stage: AppUpdateStage.Check } => "Couldn't check for updates.",
            { Failure.Stage: AppUpdateStage.Download } => "Couldn't download the update.",
            { Failure.Stage: AppUpdateStage.Apply } => "Couldn't apply the update.",
            { Ready: { } ready } => $"Version {ready} is ready. Restart to update.",
            { UpToDate: true } => "Welsabex Buzz is up to date.",
            _ => null,
        };
        return new GeneralUpdates(
            BuildVersionText.For(informationalVersion),
            line,
            state.Action,
            state.Action switch
            {
                AppUpdateAction.Check => "Check for Updates",
                AppUpdateAction.Restart => "Restart to Update",
                _ => null,
            },
            state.Failure?.Detail);
    }
}

/// <summary>What the General pane's Updates section shows; <see cref="Action"/> is what its button asks the controller for.</summary>
public sealed record GeneralUpdates(string Version, string? Line, AppUpdateAction? Action, string? ActionTitle, string? FailureDetail);
