/*
 * Supplies the confirmation-dialog text for creating a project with agent reporting on; only the
 * title depends on Name, the other strings are fixed.
 */
namespace Welsabex.App.Shell;

public sealed record NewProjectAgentsConfirmation(string Name)
{
    /// <summary>
    /// Recomputed on every read, so a copy made with a new Name shows the matching title.
    /// </summary>
    public string Title => AgentReportingCopy.TurnOnTitle(Name);

    // Agent-reporting copy.
    public string Body =>
        "Creates a new shared project with agent reporting turned on. AI apps you connect will be able to report work there. This can't be turned off later, and the project's activity won't feed Collie insights.";

    public string ConfirmTitle => "Create and turn on";

    public string CancelTitle => "Cancel";
}
