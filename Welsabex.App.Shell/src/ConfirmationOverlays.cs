namespace Welsabex.App.Shell;

/// <summary>Turn agent reporting on for an existing project. Cancel goes back to the
/// sheet it came from, not to nothing.</summary>
public sealed record TurnOnReportingOverlay(ConnectSheetOverlay Sheet, string ProjectName)
    : ConfirmationOverlay
{
    public override ConfirmationPrompt Prompt => new(
        AgentConnectionsCopy.TurnOnTitle(ProjectName),
        "AI apps you connect will be able to report work here. This can't be turned off later, and this project's activity won't feed Collie insights.",
        "Turn on",
        IsDestructive: false);

    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(answer);
        // The first branch handles confirm and the second handles cancel. Returning null only lets
        // Match be used as a statement.
        answer.Match<object?>(
            _ => { presenter.TurnOnFromConnectSheetAsync(Sheet); return null; },
            () => { presenter.ReturnToConnectSheet(Sheet); return null; });
    }
}

/// <summary>Create the project the agent work will land in, then turn reporting on.
/// Nothing has been created yet, so Cancel needs no cleanup — it returns to the sheet.</summary>
public sealed record CreateProjectForAgentsOverlay(ConnectSheetOverlay Sheet, string Name)
    : ConfirmationOverlay
{
    public override ConfirmationPrompt Prompt => new(
        AgentConnectionsCopy.TurnOnTitle(Name),
        "Creates a new shared project with agent reporting turned on. AI apps you connect will be able to report work there. This can't be turned off later, and the project's activity won't feed Collie insights.",
        "Create and turn on",
        IsDestructive: false);

    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(answer);
        // Name is passed through, so the project gets the name shown in the prompt title.
        answer.Match<object?>(
            _ => { presenter.CreateProjectFromConnectSheetAsync(Sheet, Name); return null; },
            () => { presenter.ReturnToConnectSheet(Sheet); return null; });
    }
}

/// <summary>Disconnect one connection — the only one of these prompts whose confirm is
/// destructive. Tasks the app already reported are kept.</summary>
public sealed record DisconnectConnectionOverlay(System.Guid ConnectionId, string Title)
    : ConfirmationOverlay
{
    /// <summary>
    /// Among these prompts, only this one sets SecondaryIsDestructive to true.
    /// </summary>
    public override ConfirmationPrompt Prompt => new(
        Title,
        "The app loses access to this project straight away. Tasks it reported stay as they are.",
        "Disconnect",
        IsDestructive: true);

    protected internal override void Answered(ShellPresenter presenter, OverlayAnswer answer)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(answer);
        // Only Confirmed disconnects. Any other answer leaves the connection untouched.
        if (answer is OverlayAnswer.Confirmed)
            presenter.DisconnectConnectionAsync(ConnectionId);
    }
}
