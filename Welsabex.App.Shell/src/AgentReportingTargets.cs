using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Where the projection reads the capability from: the first project of every workspace
/// the server lists that isn't deleted, then the projects bound on this device whose
/// workspace the server doesn't list as deleted.
/// </summary>
public static class AgentReportingTargets
{
    /// <summary>
    /// The ordered candidates to read the capability from: exactly one target per project.
    /// </summary>
    public static IReadOnlyList<Target> For(
        IReadOnlyList<SharedProjectSync> bindings,
        IReadOnlyList<SharedWorkspaceSummary> workspaces)
    {
        ArgumentNullException.ThrowIfNull(bindings);
        ArgumentNullException.ThrowIfNull(workspaces);
        var deleted = workspaces
            .Where(workspace => workspace.DeletedAt.HasValue)
            .Select(workspace => workspace.Id).ToHashSet();
        // Only a workspace's first listed project stands for it, and a workspace with no projects
        // adds nothing.
        var fromServer = workspaces
            .Where(workspace => !workspace.DeletedAt.HasValue && workspace.Projects.Count > 0)
            .Select(workspace => new Target(workspace.Id, workspace.Projects[0].Id));
        // A binding whose ids don't parse, or parse as Guid.Empty, yields no target. The deleted
        // filter only knows listed workspaces, so a binding to an unlisted one stays.
        var fromBindings = bindings.Select(
                binding => Guid.TryParse(binding.WorkspaceId, out var wid)
                    && Guid.TryParse(binding.ServerProjectId, out var pid)
                    && wid != Guid.Empty && pid != Guid.Empty
                        ? new Target(wid, pid)
                        : null)
            .OfType<Target>().Where(target => !deleted.Contains(target.WorkspaceId));
        // Server first, then bindings: a project that is both listed and bound keeps its
        // server target.
        var dedup = new List<Target>();
        // DistinctBy keeps the first occurrence. The sort then orders by project id, so the output
        // order comes from IdComparer, not from the source.
        dedup.AddRange(
            fromServer.Concat(fromBindings).DistinctBy(target => target.ProjectId)
                .OrderBy(target => target.ProjectId, WelsabexTextOrder.IdComparer));
        return dedup.AsReadOnly();
    }

    public sealed record Target(Guid WorkspaceId, Guid ProjectId);
}
