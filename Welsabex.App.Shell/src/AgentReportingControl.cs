namespace Welsabex.App.Shell;

/// <summary>
/// The projection of "use with AI agents" state onto the settings card. It is kept narrow
/// so that a test can check what the card shows.
///
/// Every way to turn this on is confirmation-gated, because the setting can't be turned
/// off later. "Create and turn on" is the confirmation dialog's affirmative button.
/// </summary>
public abstract record AgentReportingControl
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these five states are the
    /// whole set a switch over the card must handle.
    /// </summary>
    private AgentReportingControl()
    {
    }

    /// <summary>The entry state, shown while the setting is being read.</summary>
    public sealed record Checking(string? AccessibleName = null) : AgentReportingControl;

    /// <summary>The setting is known: the control shows its title.</summary>
    public sealed record On(string Title) : AgentReportingControl;
    public sealed record Off(string Title) : AgentReportingControl;

    /// <summary>A null Title renders the comparison control: no caption, just the button with an accessible name.</summary>
    public sealed record TurnOn(string? Title, string AccessibleName, bool IsEnabled = true)
        : AgentReportingControl;

    /// <summary>
    /// The state could not be settled; the only offered action is to try again.
    /// </summary>
    public sealed record Retry(string Title, string AccessibleName) : AgentReportingControl;
}

/// <summary>
/// The one set of words for the agent reporting warning: every surface that can turn the
/// setting on confirms with exactly this text.
/// </summary>
public static class AgentReportingCopy
{
    /// <summary>
    /// NewProjectBody repeats both warnings: it can't be turned off later and activity won't feed
    /// Collie insights. Every confirming surface uses this exact text, so change the two bodies
    /// together.
    /// </summary>
    public const string TurnOnBody =
        "AI apps you connect will be able to report work here. This can't be turned off "
        + "later, and this project's activity won't feed Collie insights.";

    public const string TurnOnButton = "Turn on";
    public const string CreateAndTurnOnButton = "Create and turn on";

    public const string UseWithAgentsTitle = "Use with AI agents";
    public const string UseWithAgentsDetail =
        "Turns on agent reporting, so AI apps you connect can report work here. "
        + "It can't be turned off later.";

    public const string NewProjectBody =
        "Creates a new shared project with agent reporting turned on. AI apps you "
        + "connect will be able to report work there. This can't be turned off later, "
        + "and the project's activity won't feed Collie insights.";

    /// <summary>
    /// The name is inserted as given between curly quotes: for Alpha the title reads Turn on agent
    /// reporting for “Alpha”?
    /// </summary>
    public static string TurnOnTitle(string projectName) =>
        $"Turn on agent reporting for “{projectName}”?";

    public const string SignInLine = "Sign in to Welsabex Buzz to manage app connections.";
    public const string ReportingUnavailableLine =
        "Agent reporting isn't available on this server yet.";
    public const string NotTurnedOnLine = "The server couldn't turn on agent reporting. Try again.";
    public const string NetworkLine =
        "Can't reach Welsabex right now. Your connections are unchanged — try again.";

    /// <summary>
    /// The reason sits between the colon and the closing sentence with only a space, so it should
    /// be a whole sentence ending in a period, as NotTurnedOnLine and NetworkLine are.
    /// </summary>
    public static string CreatedWithoutReporting(string projectName, string reason) =>
        $"“{projectName}” was created, but agent reporting couldn't be turned on: {reason} "
        + "You can turn it on from its page in Settings → Projects.";
}
