using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The owning identity for workspaces grouped in the projects pane.</summary>
public abstract record WorkspaceBillingOwner
{
    /// <summary>
    /// The private constructor limits owners to Personal and Team.
    /// </summary>
    private WorkspaceBillingOwner()
    {
    }

    /// <summary>The account's personal allowance and workspaces.</summary>
    public sealed record Personal : WorkspaceBillingOwner
    {
        private Personal()
        {
        }

        public override string Title
        {
            get => "Just me";
        }

        public static Personal Instance { get; } = new();
    }

    /// <summary>A team allowance and its shared workspaces.</summary>
    public sealed record Team(Guid Id, string Name) : WorkspaceBillingOwner
    {
        public override string Title
        {
            get => Name;
        }
    }

    /// <summary>Display label for the payer heading.</summary>
    public abstract string Title { get; }
}

/// <summary>Workspaces that share one payer, and, when paid, their Welsabex Plan.</summary>
public sealed record WorkspaceOwnerGroup(
    WorkspaceBillingOwner Owner,
    WelsabexPlan? Plan,
    IReadOnlyList<SharedWorkspaceSummary> Workspaces)
{
    public string Title
    {
        // A personal group with a plan reads "Just me · " plus the plan title.
        get => Plan is { } plan ? $"{Owner.Title} · {ProjectsPaneRules.PlanTitle(plan)}" : Owner.Title;
    }

    /// <summary>
    /// Workspaces are compared item by item in order, not by list reference, so a rebuilt list with
    /// the same summaries stays equal; the same items reordered do not.
    /// </summary>
    public bool Equals(WorkspaceOwnerGroup? other)
    {
        return other is not null
            && Owner == other.Owner
            && Plan == other.Plan
            && Workspaces.SequenceEqual(other.Workspaces);
    }

    public override int GetHashCode()
    {
        // Hashing only the count keeps this consistent with the sequence comparison in Equals;
        // groups differing only in their workspaces collide.
        return HashCode.Combine(Owner, Plan, Workspaces.Count);
    }
}

/// <summary>What the projects pane body presents; exactly one variant at a time.</summary>
public abstract record ProjectsPaneSelection
{
    /// <summary>
    /// The private constructor limits selections to the four nested records.
    /// </summary>
    private ProjectsPaneSelection()
    {
    }

    /// <summary>One shared workspace.</summary>
    public sealed record Project(Guid WorkspaceId) : ProjectsPaneSelection;

    /// <summary>A local project.</summary>
    public sealed record Local(string ProjectId) : ProjectsPaneSelection;

    /// <summary>Collaborations offered to the signed-in account.</summary>
    public sealed record Invitations : ProjectsPaneSelection
    {
        private Invitations()
        {
        }

        public static Invitations Instance { get; } = new();
    }

    /// <summary>Recently deleted workspaces.</summary>
    public sealed record RecentlyDeleted : ProjectsPaneSelection
    {
        private RecentlyDeleted()
        {
        }

        public static RecentlyDeleted Instance { get; } = new();
    }
}
