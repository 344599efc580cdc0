namespace Welsabex.App.Shell;

/// <summary>
/// Asks the owner before AI apps may report work into a project.
/// </summary>
public sealed record TurnOnAgentReportingOverlay(Guid WorkspaceId, Guid ProjectId, string ProjectName)
    : ConfirmationOverlay
{
    /// <summary>The named question, naming the place it decides so the owner can weigh it.</summary>
    public override ConfirmationPrompt Prompt => new(
        AgentReportingCopy.TurnOnTitle(ProjectName),
        "AI apps you connect will be able to report work here. This can't be turned off later, and this project's activity won't feed Collie insights.",
        "Turn on",
        CancelTitle: "Cancel");

    /// <summary>
    /// Turns agent reporting on once the owner confirms.
    /// </summary>
    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        // Null arguments throw before the answer is read. Only Confirmed turns reporting on, and
        // any other answer leaves the project unchanged.
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(answer);
        if (answer is OverlayAnswer.Confirmed)
            presenter.TurnOnAgentReportingAsync(WorkspaceId, ProjectId);
    }
}
