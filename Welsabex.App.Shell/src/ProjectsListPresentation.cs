/*
 * Builds the immutable view model for the projects master list and its detail pane from catalog
 * rows, local rows, shared-project bindings, workspace state and pane state. From merges the
 * shared navigation order from ProjectsPaneRules.List with the local rows and resolves the
 * selection against that merged order. Every row's IsSelected flag and the detail pane are then
 * derived from that one resolved selection. The records replace default equality with
 * element-by-element list comparison, so two presentations built from equal inputs compare equal
 * even though their lists are new instances.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// The master list beside the three-pane projects window: Invitations,
/// shared projects grouped by owner, this device's local projects, and Recently
/// Deleted. No IO and no UI.
public sealed record ProjectsListPresentation
{
    public const string Intro =
        "Projects you share with other people, grouped by who pays for them.";

    public const string ListAccessibleName = "Projects";

    public const string EmptyListLine = "No shared projects yet.";

    public required IReadOnlyList<ProjectsListGroup> Groups { get; init; }

    /// True until the first shared-project read resolves; the rail says so
    /// instead of claiming there are none.
    public required bool IsLoadingShared { get; init; }

    public string LocalTitle => ProjectsPaneRules.LocalGroupTitle(SettingsDevice.Pc);

    public required IReadOnlyList<ProjectsListRow> LocalRows { get; init; }

    /// Null when empty and nothing of it was ever shown.
    public required ProjectsListRow? RecentlyDeleted { get; init; }

    /// The navigable order: shared, then local, then Recently Deleted when it
    /// has been shown, so arrow keys and the rail agree on what comes next.
    public required IReadOnlyList<ProjectsPaneSelection> Order { get; init; }

    public required ProjectsPaneSelection Selected { get; init; }

    /// The pane for whatever the rail has selected.
    public required ProjectsDetail Detail { get; init; }

    /// <summary>
    /// Uses the merged Order, so arrow-key steps pass through local rows as well as shared ones;
    /// behaviour at either end is left to ProjectsPaneRules.Step.
    /// </summary>
    public ProjectsPaneSelection Step(int offset) =>
        ProjectsPaneRules.Step(Selected, offset, Order);

    /// <summary>
    /// Default record equality would compare the lists by reference, so lists are compared with
    /// SequenceEqual; LocalTitle is computed and needs no check.
    /// </summary>
    public bool Equals(ProjectsListPresentation? other)
    {
        return other is not null
            && IsLoadingShared == other.IsLoadingShared
            && RecentlyDeleted == other.RecentlyDeleted
            && Selected == other.Selected
            && Detail == other.Detail
            && Groups.SequenceEqual(other.Groups)
            && LocalRows.SequenceEqual(other.LocalRows)
            && Order.SequenceEqual(other.Order);
    }

    /// <summary>
    /// Hashes only list counts plus Selected and Detail, so any two presentations that are Equal
    /// also hash equal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Groups.Count, LocalRows.Count, Selected, Detail);

    internal static ProjectsListPresentation From(
        IReadOnlyList<ProjectRow> catalogRows,
        IReadOnlyList<ProjectRow> localRows,
        IReadOnlyList<Welsabex.Boundary.SharedProjectSync> sharedProjects,
        string? activeProjectId,
        WorkspacesState workspaces,
        IReadOnlyList<BillingTeam> teams,
        Guid? viewerUserId,
        ProjectsPaneState pane,
        DateTimeOffset now,
        CultureInfo culture)
    {
        // Computes the shared groups, their order and the Recently Deleted facts from the
        // workspaces and the invitation count.
        ProjectsPaneList list = ProjectsPaneRules.List(workspaces.Workspaces, workspaces.Invitations.Count, [], now, culture);

        List<ProjectsPaneSelection> order = [];
        // Local rows are spliced in just before the first Recently Deleted entry: shared order
        // [Project A, Project B, RecentlyDeleted] with local L1 gives [Project A, Project B, Local
        // L1, RecentlyDeleted]; with no Recently Deleted entry, TakeWhile keeps everything,
        // SkipWhile yields nothing and locals go last.
        order.AddRange(list.Order.TakeWhile(row => row is not ProjectsPaneSelection.RecentlyDeleted));
        order.AddRange(localRows.Select(row => (ProjectsPaneSelection)new ProjectsPaneSelection.Local(row.Id)));
        order.AddRange(list.Order.SkipWhile(row => row is not ProjectsPaneSelection.RecentlyDeleted));
        // Resolved against the merged order, not list.Order, so a stored local selection can still
        // match.
        ProjectsPaneSelection selected = ProjectsPaneRules.Selection(pane.Selection, order);

        // Finds the first shared binding whose WorkspaceId parses as this Guid; unparseable ids
        // are skipped and null is returned when none match.
        string? BindingId(Guid workspaceId) => sharedProjects
            .FirstOrDefault(binding => Guid.TryParse(binding.WorkspaceId, out Guid id) && id == workspaceId)?
            .Id;

        // A workspace with no binding is never active, because comparing a null id with a non-null
        // activeProjectId is false.
        bool IsActive(SharedWorkspaceSummary workspace) =>
            activeProjectId is not null
            && string.Equals(BindingId(workspace.Id), activeProjectId, StringComparison.Ordinal);

        IReadOnlyList<ProjectsListGroup> groups = [.. list.Groups.Select(group =>
        {
            // Team groups get ids such as "team:" plus the hyphenated Guid; every other owner
            // shares the single id "personal".
            string id = group.Owner is WorkspaceBillingOwner.Team team
                ? $"team:{team.Id:D}"
                : "personal";
            string title = group.Title;
            IReadOnlyList<ProjectsListRow> rows = [.. group.Workspaces.Select(workspace =>
            {
                var pick = new ProjectsPaneSelection.Project(workspace.Id);
                bool reports = ProjectsPaneRules.ReportsAgents(workspace, pane.Reporting.States);
                return new ProjectsListRow(
                    pick,
                    workspace.Name,
                    ProjectsPaneRules.RowSubtitle(workspace, IsActive(workspace)),
                    reports,
                    null,
                    pick == selected);
            })];
            return new ProjectsListGroup(id, title, rows);
        })];

        IReadOnlyList<ProjectsListRow> local = [.. localRows.Select(row =>
        {
            var pick = new ProjectsPaneSelection.Local(row.Id);
            return new ProjectsListRow(pick, row.Name, row.Detail, false, null, pick == selected);
        })];

        // The row exists only when the rules say Recently Deleted is shown, and it carries the
        // deleted count as its badge.
        ProjectsListRow? recentlyDeleted = !list.ShowsRecentlyDeleted
            ? null
            : new ProjectsListRow(
                ProjectsPaneSelection.RecentlyDeleted.Instance,
                "Recently Deleted",
                null,
                false,
                list.RecentlyDeletedCount,
                selected is ProjectsPaneSelection.RecentlyDeleted);

        // Local selections are resolved here because ProjectsPaneRules.Detail only sees the shared
        // list; if the selected local row has gone, the pane falls back to Empty.
        var localSelection = selected as ProjectsPaneSelection.Local;
        ProjectsDetail detail;
        if (localSelection is not null)
        {
            ProjectRow? row = localRows.FirstOrDefault(row => row.Id == localSelection.ProjectId);
            detail = row is null ? ProjectsDetail.Empty.Instance : new ProjectsDetail.Local(row);
        }
        else
        {
            // Any selection kind not matched below, including one the rules cannot place, yields
            // the Empty pane.
            detail = ProjectsPaneRules.Detail(selected, list) switch
            {
                ProjectsPaneDetail.Project { Workspace: var workspace } => new ProjectsDetail.Project(
                    ProjectDetailPresentation.For(
                        workspace,
                        BindingId(workspace.Id),
                        IsActive(workspace),
                        catalogRows,
                        teams,
                        viewerUserId,
                        pane)),
                ProjectsPaneDetail.RecentlyDeleted => new ProjectsDetail.RecentlyDeleted(
                    RecentlyDeletedPresentation.For(
                        list.DeletedShared,
                        BindingId,
                        viewerUserId,
                        pane,
                        now)),
                ProjectsPaneDetail.Invitations => new ProjectsDetail.Invitations(workspaces.Invitations),
                _ => ProjectsDetail.Empty.Instance,
            };
        }

        return new ProjectsListPresentation
        {
            Groups = groups,
            IsLoadingShared = workspaces.IsRefreshing
                && workspaces.Workspaces.Count == 0
                && viewerUserId is not null,
            LocalRows = local,
            RecentlyDeleted = recentlyDeleted,
            Order = order,
            Selected = selected,
            Detail = detail,
        };
    }
}

public sealed record ProjectsListGroup(string Id, string Title, IReadOnlyList<ProjectsListRow> Rows)
{
    /// <summary>
    /// Same content equality as the presentation, so regrouping into new list instances does not
    /// count as a change.
    /// </summary>
    public bool Equals(ProjectsListGroup? other)
    {
        return other is not null
            && Id == other.Id
            && Title == other.Title
            && Rows.SequenceEqual(other.Rows);
    }

    /// <summary>
    /// Rows.Count stands in for the rows, which keeps the hash consistent with SequenceEqual.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Title, Rows.Count);
}

/// <summary>
/// Empty or null parts are dropped from the accessible name: Title "Docs", no subtitle,
/// ReportsAgents true and no count give "Docs, agents report here"; the count is formatted with the
/// invariant culture.
/// </summary>
public sealed record ProjectsListRow(
    ProjectsPaneSelection Selection,
    string Title,
    string? Subtitle,
    bool ReportsAgents,
    int? Count,
    bool IsSelected)
{
    /// "title, subtitle, agents, count" for a screen reader.
    public string AccessibleName => string.Join(
        ", ",
        new[]
        {
            Title,
            Subtitle,
            ReportsAgents ? "agents report here" : null,
            Count?.ToString(CultureInfo.InvariantCulture),
        }.Where(part => !string.IsNullOrEmpty(part)));
}

public sealed record ProjectsStubRow(string Title, string Reason)
{
    /// "title, unavailable. reason" so a screen reader names what is missing.
    public string AccessibleName => $"{Title}, unavailable. {Reason}";
}
