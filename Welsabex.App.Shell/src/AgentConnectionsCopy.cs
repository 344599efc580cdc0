namespace Welsabex.App.Shell;

/// <summary>Account-wide copy for app connections and agent reporting — one
/// voice, shared by the Account screen and every app-connections surface, with no
/// per-window variants.</summary>
public static class AgentConnectionsCopy
{
    public const string SignInLine =
        "Sign in to Welsabex Buzz to manage app connections.";

    /// <summary>Other than 404/405 — either of which means an older Welsabex server that
    /// doesn’t serve the endpoint at all, which the connect sheet reports with its own
    /// longer line instead.</summary>
    public const string UnavailableLine = "App connections aren't available on this server yet.";

    /// <summary>Empty state of the connect sheet and the Account screen when no project
    /// is open — toward a shared project, not an error.</summary>
    public const string SharedProjectLine =
        "Open a shared project to connect an app. Connections are per project.";

    /// <summary>Header line when a local project (one with no Buzz link) is open.</summary>
    public const string LocalProjectLine =
        "Connections belong to a shared project. Open one to connect an app.";

    /// <summary>Byte-stable with the Windows line — one voice across Welsabex.</summary>
    public const string ReportingUnavailableLine =
        "Agent reporting isn't available on this server yet.";

    /// <summary>
    /// Both this and NewProjectBody say reporting is permanent and that the project's activity
    /// won't feed Collie insights. Change the two together.
    /// </summary>
    public const string TurnOnBody =
        "AI apps you connect will be able to report work here. This can't be turned off " +
        "later, and this project's activity won't feed Collie insights.";

    /// <summary>
    /// The name goes between curly quotes as given, with no trimming, so an empty name shows as “”.
    /// </summary>
    public static string TurnOnTitle(string projectName) =>
        $"Turn on agent reporting for “{projectName}”?";

    public const string TurnOnButton = "Turn on";

    public const string NewProjectBody =
        "Creates a new shared project with agent reporting turned on. AI apps you " +
        "connect will be able to report work there. This can't be turned off later, and " +
        "the project's activity won't feed Collie insights.";

    /// <summary>Distinguishes the create-then-turn-on path from the plain one at the
    /// button seam; two-window agreement, not CLI parity (the CLI has no project
    /// creation at all).</summary>
    public const string CreateAndTurnOnButton = "Create and turn on";

    /// <summary>
    /// The reason is appended verbatim after the colon, so it should read as a complete phrase. The
    /// name is still shown because the project was created.
    /// </summary>
    public static string CreatedHereWithoutReporting(string name, string reason) =>
        $"“{name}” was created, but agent reporting couldn't be turned on yet: {reason}";

    public const string ProjectAccessLine =
        "You no longer have access to this project. Ask its owner, or pick another project.";

    /// <summary>
    /// The line tells the user nothing changed, so it suits only failures that applied no change.
    /// </summary>
    public const string NetworkLine =
        "Can't reach Welsabex right now. Your connections are unchanged — try again.";

    public const string TurningOnLine =
        "Agent reporting is already being turned on for this project. Try again in a moment.";

    public const string Detail =
        "Let AI apps report the work you ask them to track. Approve once in your " +
        "browser; access then renews itself.";
}
