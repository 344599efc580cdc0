/*
 * Turns shared-workspace summaries into what the projects pane shows: owner groups, a recently
 * deleted list, row text, the current selection and the detail to display. List splits workspaces
 * into active and restorable deleted ones, and Groups buckets the active ones by billing owner,
 * with team groups first and then the personal group. Within each group, VisibleWorkspaces
 * collapses workspaces whose names match under DedupeKey to a single winner chosen by
 * OutranksForDisplay. Selection, Step and Detail all work on the same ordered list of selectable
 * rows, so a stale selection falls back to the first project row.
 */
using System.Globalization;
using System.Text;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>Pure presentation rules for project lists, rows, and detail state.</summary>
public static class ProjectsPaneRules
{
    /// <summary>
    /// A device value not listed here makes the switch throw SwitchExpressionException, and
    /// LocalGroupTitle passes that on.
    /// </summary>
    public static string Noun(SettingsDevice device) => device switch
    {
        SettingsDevice.Mac => "Mac",
        SettingsDevice.Pc => "PC",
    };

    public static ProjectsPaneList List(
        IReadOnlyList<SharedWorkspaceSummary> workspaces,
        int invitationCount,
        IReadOnlyList<string> deletedLocal,
        DateTimeOffset now,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(deletedLocal);
        ArgumentNullException.ThrowIfNull(culture);

        // Only non-deleted workspaces are grouped. Deleted ones appear only in the separate
        // deleted list, and only while IsVisible says they can still be restored.
        var active = workspaces.Where(workspace => workspace.DeletedAt is null).ToArray();
        var groups = Groups(active, now, culture);
        // Newest deletion comes first, and workspaces deleted at the same moment are ordered by id
        // so the order is stable.
        var deleted = workspaces
            .Where(workspace => workspace.DeletedAt is not null && IsVisible(workspace, now))
            .OrderByDescending(workspace => workspace.DeletedAt)
            .ThenBy(workspace => workspace.Id, WelsabexTextOrder.IdComparer)
            .ToArray();
        return new ProjectsPaneList(invitationCount, groups, deleted, deletedLocal.ToArray());
    }

    public static IReadOnlyList<WorkspaceOwnerGroup> Groups(
        IReadOnlyList<SharedWorkspaceSummary> workspaces,
        DateTimeOffset now,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(culture);

        var comparer = WelsabexTextOrder.Comparer(culture);
        // Each group's plan is reported only when every workspace in it shares one plan. The
        // group's rows are deduplicated and sorted by VisibleWorkspaces.
        var groups = workspaces
            .Where(workspace => IsVisible(workspace, now))
            .GroupBy(BillingOwner)
            .Select(owned => new WorkspaceOwnerGroup(
                owned.Key,
                UnanimousPlan(owned.ToArray()),
                VisibleWorkspaces(owned.ToArray(), now, culture)))
            .ToList();
        // Team groups are sorted by team name in the given culture, and equal names are ordered by
        // team id. Personal groups are placed after all team groups.
        var teams = groups
            .Where(group => group.Owner is WorkspaceBillingOwner.Team)
            .OrderBy(group => ((WorkspaceBillingOwner.Team)group.Owner).Name, comparer)
            .ThenBy(group => ((WorkspaceBillingOwner.Team)group.Owner).Id, WelsabexTextOrder.IdComparer)
            .ToArray();
        var personal = groups.Where(group => group.Owner is WorkspaceBillingOwner.Personal).ToArray();
        return teams.Concat(personal).ToArray();
    }

    // One project stands for each name on screen: the one that ranks highest among those sharing it.
    public static IReadOnlyList<SharedWorkspaceSummary> VisibleWorkspaces(
        IReadOnlyList<SharedWorkspaceSummary> workspaces,
        DateTimeOffset now,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(workspaces);
        ArgumentNullException.ThrowIfNull(culture);
        // Names are compared by DedupeKey with ordinal equality, so "Café" and "cafe" fall into
        // one bucket. The display sort then uses the name as typed, with newest update and then id
        // breaking ties.
        return workspaces
            .Where(workspace => IsVisible(workspace, now))
            .GroupBy(workspace => DedupeKey(workspace.Name), StringComparer.Ordinal)
            .Select(sameName => sameName.Aggregate((best, next) => OutranksForDisplay(next, best) ? next : best))
            .OrderBy(workspace => workspace.Name, WelsabexTextOrder.Comparer(culture))
            .ThenByDescending(workspace => Updated(workspace))
            .ThenBy(workspace => workspace.Id, WelsabexTextOrder.IdComparer)
            .ToArray();
    }

    // Spelling for dedupe: combining marks are stripped and case is folded fully, so ß and ss collide.
    public static string DedupeKey(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var folded = new StringBuilder(name.Length);
        // Decomposing first separates accents from their base letters, so the mark check below can
        // drop them before folding.
        foreach (var rune in name.Normalize(NormalizationForm.FormD).EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) == UnicodeCategory.NonSpacingMark)
                continue;

            folded.Append(FoldFully(rune));
        }

        // Folding can produce text that decomposes further, so the result is decomposed again and
        // any marks that appear are stripped.
        var composed = folded.ToString().Normalize(NormalizationForm.FormD);
        var stripped = new StringBuilder(composed.Length);
        foreach (var rune in composed.EnumerateRunes())
        {
            if (Rune.GetUnicodeCategory(rune) != UnicodeCategory.NonSpacingMark)
                stripped.Append(rune.ToString());
        }

        // The key is trimmed, so names that differ only in surrounding whitespace dedupe together.
        return WelsabexText.Trimmed(stripped.ToString());
    }

    public static bool IsVisible(SharedWorkspaceSummary workspace, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // A workspace with no deletion time is always visible. A deleted one stays visible only
        // while WorkspaceActionRules still allows it to be restored at now.
        return workspace.DeletedAt is not { } deletedAt || WorkspaceActionRules.IsRestorable(deletedAt, now);
    }

    public static WorkspaceBillingOwner BillingOwner(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // Any workspace without an owning team goes into the single shared Personal group.
        if (workspace.OwnerTeam is not { } team)
            return WorkspaceBillingOwner.Personal.Instance;

        return new WorkspaceBillingOwner.Team(team.Id, team.Name);
    }

    public static ProjectsPaneSelection Selection(
        ProjectsPaneSelection? current,
        IReadOnlyList<ProjectsPaneSelection> order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // A current row that is still in order is kept, so refreshing the list does not move the
        // selection.
        if (current is not null && order.Contains(current))
            return current;

        // Otherwise the first project row wins, then the first row of any kind. An empty order
        // gives null.
        return order.FirstOrDefault(row => row is ProjectsPaneSelection.Project) ?? order.FirstOrDefault();
    }

    public static ProjectsPaneDetail Detail(ProjectsPaneSelection? selection, ProjectsPaneList list)
    {
        ArgumentNullException.ThrowIfNull(list);

        // The selection is checked against the list again here, so a project that disappeared
        // falls back the same way Selection does. A project row whose workspace the list cannot
        // find shows the empty detail.
        var current = Selection(selection, list.Order);
        return current switch
        {
            ProjectsPaneSelection.Invitations => ProjectsPaneDetail.Invitations.Instance,
            ProjectsPaneSelection.RecentlyDeleted => ProjectsPaneDetail.RecentlyDeleted.Instance,
            ProjectsPaneSelection.Project project when list.Workspace(project) is { } workspace =>
                new ProjectsPaneDetail.Project(workspace),
            _ => ProjectsPaneDetail.Empty.Instance,
        };
    }

    public static ProjectsPaneSelection? Step(
        ProjectsPaneSelection? current,
        int offset,
        IReadOnlyList<ProjectsPaneSelection> order)
    {
        ArgumentNullException.ThrowIfNull(order);

        if (order.Count is 0)
            return null;

        // A null current or one not found in order moves to an end: a zero or positive offset
        // picks the first row and a negative offset picks the last.
        var index = current is null ? -1 : IndexOf(order, current);
        if (index < 0)
            return offset >= 0 ? order[0] : order[^1];

        // Clamping stops movement at the ends instead of wrapping. For example, with 5 rows, index
        // 3 and offset +2, the result is order[4].
        return order[Math.Clamp(index + offset, 0, order.Count - 1)];
    }

    public static bool ReportsAgents(
        SharedWorkspaceSummary workspace,
        IReadOnlyDictionary<Guid, AgentReportingState> states)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(states);

        // Only the first project's state counts. A workspace with no projects, or with no entry in
        // states, reports false.
        return workspace.Projects.Count > 0
            && states.TryGetValue(workspace.Projects[0].Id, out var state)
            && state is AgentReportingState.On;
    }

    /// <summary>
    /// Every plan other than Team is shown as "Free".
    /// </summary>
    public static string PlanTitle(WelsabexPlan plan) => plan switch
    {
        WelsabexPlan.Team => "Team plan",
        _ => "Free",
    };

    /// <summary>
    /// Null is not checked here, but PeopleLine throws for it.
    /// </summary>
    public static string RowSubtitle(SharedWorkspaceSummary workspace, bool isOpen)
    {
        var players = PeopleLine(workspace);
        return isOpen ? $"Open · {players}" : players;
    }

    public static string PeopleLine(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // Exactly one member with no pending invites reads "Just you". Any other count goes to
        // MembersLine.
        if (workspace.Members.Count is 1 && workspace.PendingInviteEmails.Count is 0)
            return "Just you";

        return MembersLine(workspace);
    }

    public static string MembersLine(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        var count = workspace.Members.Count;
        // For example, 3 members and 2 pending invites give "3 members, 2 pending". With no
        // pending invites the suffix is left off.
        var members = count is 1 ? "1 member" : $"{count} members";
        var pending = workspace.PendingInviteEmails.Count;
        return pending is 0 ? members : $"{members}, {pending} pending";
    }

    public static string OwnerLine(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // A team owner takes precedence over ViewerIsOwner. For example, team "Ops" on the Team
        // plan gives "Owned by Ops · Team plan", and a null plan leaves the suffix off.
        var owner = workspace.OwnerTeam is { } team
            ? $"Owned by {team.Name}"
            : workspace.ViewerIsOwner ? "Yours" : "Shared with you";
        return workspace.Plan is { } plan ? $"{owner} · {PlanTitle(plan)}" : owner;
    }

    public static string RoleTitle(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        return workspace.ViewerIsOwner ? "Owner" : "Member";
    }

    public static string BoardModeTitle(SharedWorkspaceSummary workspace)
    {
        ArgumentNullException.ThrowIfNull(workspace);

        // Only the first project's board mode decides. No projects reads "Personal boards".
        return workspace.Projects.Count > 0 && workspace.Projects[0].BoardMode == SharedBoardMode.Collective
            ? "Collective board"
            : "Personal boards";
    }

    public static string LocalGroupTitle(SettingsDevice device) => "On this " + Noun(device);

    private static WelsabexPlan? UnanimousPlan(IReadOnlyList<SharedWorkspaceSummary> workspaces)
    {
        // GetValueOrDefault makes a workspace with no plan count as the enum's default value, so a
        // group mixing no plan with that value still counts as one plan.
        var ownedPlans = workspaces.Select(workspace => workspace.Plan.GetValueOrDefault()).Distinct().ToList();
        return ownedPlans.Count == 1 ? ownedPlans[0] : null;
    }

    // Among same-name projects, more members win, then more invites, then newer activity, then the lower id.
    private static DateTimeOffset Updated(SharedWorkspaceSummary workspace) =>
        workspace.UpdatedAt ?? DateTimeOffset.MinValue;

    /// <summary>
    /// The id comparison is the final tie-break, so the winner does not depend on input order
    /// unless two ids compare equal. In that case Aggregate keeps the earlier one.
    /// </summary>
    private static bool OutranksForDisplay(SharedWorkspaceSummary left, SharedWorkspaceSummary right)
    {
        if (left.Members.Count != right.Members.Count)
            return left.Members.Count > right.Members.Count;

        if (left.InviteCount != right.InviteCount)
            return left.InviteCount > right.InviteCount;

        if (Updated(left) != Updated(right))
            return Updated(left) > Updated(right);

        return WelsabexTextOrder.CompareIds(left.Id, right.Id) < 0;
    }

    private static int IndexOf(IReadOnlyList<ProjectsPaneSelection> order, ProjectsPaneSelection current)
    {
        for (var index = 0; index < order.Count; index += 1)
        {
            // Equality is used for the match, the same way Contains works in Selection.
            if (order[index] == current)
                return index;
        }

        return -1;
    }

    // Case folding per rune for letters whose fold differs from plain lowercasing.
    private static string FoldFully(Rune rune)
    {
        // Runes not listed here fall back to invariant lowercasing. Listed runes may expand into
        // several letters, which is why this returns a string.
        return rune.Value switch
        {
            0x00DF or 0x1E9E => "ss",
            0x00B5 => "μ",
            0x017F => "s",
            0x03D0 => "β",
            0x03D1 => "θ",
            0x03D5 => "φ",
            0x03D6 => "π",
            0x03F0 => "κ",
            0x03F1 => "ρ",
            0x03F5 => "ε",
            0x0587 => "եւ",
            0x1E9A => "aʾ",
            0xFB00 => "ff",
            0xFB01 => "fi",
            0xFB02 => "fl",
            0xFB03 => "ffi",
            0xFB04 => "ffl",
            0xFB05 or 0xFB06 => "st",
            0xFB13 => "մն",
            0xFB14 => "մե",
            0xFB15 => "մի",
            0xFB16 => "վն",
            0xFB17 => "մխ",
            0x0149 => "ʼn",
            0x03C2 => "σ",
            _ => Rune.ToLowerInvariant(rune).ToString(),
        };
    }
}

/// <summary>A project menu operation, enabled or carrying the reason it is disabled.</summary>
public sealed record ProjectActionItem(ProjectMenuActionKind Kind, bool IsEnabled, string? DisabledReason)
{
    /// <summary>
    /// The title comes from ProjectMenuItem, so menu entries and action items show the same wording
    /// for a kind.
    /// </summary>
    public string Title => new ProjectMenuItem(Kind, null, false).Title;

    /// <summary>
    /// Delete and RemoveLocal are the only kinds flagged as destructive.
    /// </summary>
    public bool IsDestructive => Kind is ProjectMenuActionKind.Delete or ProjectMenuActionKind.RemoveLocal;
}

/// <summary>Context-menu and direct-button projection for one project row.</summary>
public sealed record ProjectActions(
    ProjectActionItem Primary,
    IReadOnlyList<ProjectActionItem> Menu)
{
    /// <summary>
    /// Menu is compared element by element, not by list reference, so two projections built
    /// separately compare equal when their items match.
    /// </summary>
    public bool Equals(ProjectActions? other) =>
        other is not null && Primary == other.Primary && Menu.SequenceEqual(other.Menu);

    /// <summary>
    /// Only Menu's count is hashed, which stays consistent with Equals because sequence-equal menus
    /// always have the same length.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Primary, Menu.Count);
}
