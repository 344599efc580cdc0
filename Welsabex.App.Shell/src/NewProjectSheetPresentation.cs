namespace Welsabex.App.Shell;

/// <summary>The new-project sheet's own state while it is open.</summary>
public sealed record NewProjectSheetState
{
    /// <summary>The name the sheet opens with.</summary>
    public string? SeedName { get; init; }

    public NewProjectAgents Agents { get; init; } = NewProjectAgents.Initial;

    public FailurePresentation? Failure { get; init; }

    public bool IsWorking { get; init; }

    /// <summary>The sheet offers the sample project (the introduction), as on a first start.</summary>
    public bool OffersDemo { get; init; }

    /// <summary>The sheet makes a shared project (one the account's workspaces hold), else a local one.</summary>
    public bool IsShared { get; init; }

    /// <summary>The sheet names the project the introduction is left for, when it was opened to leave it.</summary>
    public GraduationIntent? Graduates { get; init; }
}

/// <summary>The new-project sheet: the name, the agents and Sprint One steps, the demo, and the outcome lines.</summary>
public sealed record NewProjectSheetPresentation
{
    public required string Title { get; init; }

    public required string Detail { get; init; }

    public required string FieldPlaceholder { get; init; }

    public string? SeedName { get; init; }

    public required bool CanEditName { get; init; }

    public required bool ShowsCreate { get; init; }

    /// <summary>Whether the typed name may be created now.</summary>
    public bool CanCreate(string typedName) =>
        ShowsCreate && CanEditName && WelsabexText.Trimmed(typedName ?? string.Empty).Length > 0;

    public required string ConfirmTitle { get; init; }

    public required string CancelTitle { get; init; }

    public FailurePresentation? Failure { get; init; }

    public required string AgentsTitle { get; init; }

    public required string AgentsDetail { get; init; }

    public required bool UseWithAgents { get; init; }

    public required bool CanToggleAgents { get; init; }

    public string? AgentsFailure { get; init; }

    public required bool OffersSprints { get; init; }

    public required string SprintsTitle { get; init; }

    public required bool WorksInSprints { get; init; }

    public SprintOneDraft? Sprint { get; init; }

    public required bool OffersUnfinishedTasks { get; init; }

    public string? SprintNote { get; init; }

    public string? CreatedLine { get; init; }

    public NewProjectAgentsConfirmation? Confirmation { get; init; }

    public required bool ShowsDemo { get; init; }

    public const string DemoTitleText = "Try the sample project";

    public string DemoTitle => DemoTitleText;

    public string DemoDetail => "A short tour on a sample board. Nothing you do there touches your work.";

    /// <summary>The sheet as the state holds it, or null when it is closed.</summary>
    public static NewProjectSheetPresentation? For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.NewProjectSheet is not { } sheet)
        {
            return null;
        }

        var step = sheet.Agents.Step;
        var createdWithout = step is NewProjectAgentsStep.CreatedWithoutReporting or NewProjectAgentsStep.CreatedWithoutSprint;
        var working = sheet.IsWorking || step is NewProjectAgentsStep.Working;
        return new NewProjectSheetPresentation
        {
            Title = "New Project",
            Detail = sheet.IsShared
                ? "A shared project lives in your workspace, so people you invite can work on it with you."
                : "A project on this computer.",
            FieldPlaceholder = "Project name",
            SeedName = sheet.SeedName,
            CanEditName = !working && !createdWithout,
            ShowsCreate = !createdWithout,
            ConfirmTitle = working ? "Creating" : "Create Project",
            CancelTitle = CreateProjectRules.DismissTitle(createdWithout),
            Failure = sheet.Failure,
            AgentsTitle = "Work with AI agents",
            AgentsDetail = "Agents you connect can report their work on this project.",
            UseWithAgents = sheet.Agents.UseWithAgents,
            CanToggleAgents = sheet.IsShared && !working && !createdWithout,
            AgentsFailure = step switch
            {
                NewProjectAgentsStep.NotCreated notCreated => notCreated.Message,
                NewProjectAgentsStep.CreatedWithoutReporting without => without.Message,
                NewProjectAgentsStep.CreatedWithoutSprint without => without.Message,
                _ => null,
            },
            OffersSprints = sheet.IsShared && sheet.Agents.UseWithAgents,
            SprintsTitle = "Work in sprints",
            WorksInSprints = sheet.Agents.WorksInSprints,
            Sprint = sheet.Agents.Sprint,
            OffersUnfinishedTasks = false,
            SprintNote = sheet.Agents.SprintNote,
            CreatedLine = createdWithout ? "The project was created." : null,
            Confirmation = step is NewProjectAgentsStep.Confirming confirming
                ? new NewProjectAgentsConfirmation(confirming.Name)
                : null,
            ShowsDemo = sheet.OffersDemo && !working,
        };
    }
}
