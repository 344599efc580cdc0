using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>What the active project's plan belongs to: this computer alone, a person, or a team.</summary>
public abstract record PlanContainer
{
    private PlanContainer() { }

    /// <summary>A project on this computer only.</summary>
    public sealed record Local : PlanContainer
    {
        public static Local Instance { get; } = new();
    }

    /// <summary>A shared project owned by a person.</summary>
    public sealed record Personal(string ProjectName) : PlanContainer;

    /// <summary>A shared project owned by a team.</summary>
    public sealed record Team(Guid TeamId, string TeamName, bool IsPaid, bool ViewerIsOwner) : PlanContainer;

    /// <summary>The container of the active project, from its binding, the workspaces and the teams.</summary>
    public static PlanContainer ForActiveProject(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        if (state.ActiveSharedBinding is not { } binding
            || !Guid.TryParse(binding.WorkspaceId, out var workspaceId))
        {
            return Local.Instance;
        }

        var workspace = state.Workspaces.Workspaces.FirstOrDefault(candidate => candidate.Id == workspaceId);
        if (workspace?.OwnerTeam is { } owner)
        {
            var team = state.Plan.Team(owner.Id);
            return new Team(owner.Id, owner.Name, team?.IsPaid ?? workspace.Plan == WelsabexPlan.Team, owner.ViewerIsOwner);
        }

        return new Personal(workspace?.Name ?? binding.WorkspaceName);
    }
}

/// <summary>What a feature held back by the plan offers, for each container.</summary>
public static class ContainerUpsell
{
    /// <summary>A paid team holds nothing back; an owner may buy; anyone else is told who can.</summary>
    public static UpgradeAffordance Affordance(PlanContainer container) => container switch
    {
        PlanContainer.Team { IsPaid: true } or PlanContainer.Local => UpgradeAffordance.None.Instance,
        PlanContainer.Team { ViewerIsOwner: true } => UpgradeAffordance.Purchase.Instance,
        PlanContainer.Team team => new UpgradeAffordance.Nudge($"Ask an owner of {team.TeamName} to upgrade."),
        PlanContainer.Personal => new UpgradeAffordance.Nudge("Move this project to a team to upgrade."),
        _ => UpgradeAffordance.None.Instance,
    };

    /// <summary>The wall's sentence: the held-back clause, named for the container.</summary>
    public static string GateMessage(string heldBackClause, PlanContainer container) => container switch
    {
        PlanContainer.Team team => $"{heldBackClause}, and {team.TeamName} is on the free plan.",
        PlanContainer.Personal personal => $"{heldBackClause}, and {personal.ProjectName} is not on a team.",
        _ => heldBackClause + ".",
    };
}
