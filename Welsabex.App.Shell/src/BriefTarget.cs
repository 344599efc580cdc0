using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The shared project a Brief, a sprint write or a proposal answer is about: the server's workspace
/// and project ids, taken from the active shared binding.
/// </summary>
public sealed record BriefTarget(Guid WorkspaceId, Guid ProjectId)
{
    /// <summary>The target of a binding, or null when there is none or its ids are not server ids.</summary>
    public static BriefTarget? Of(SharedProjectSync? binding) =>
        binding is not null
        && Guid.TryParse(binding.WorkspaceId, out var workspace)
        && Guid.TryParse(binding.ServerProjectId, out var project)
        && workspace != Guid.Empty && project != Guid.Empty
            ? new BriefTarget(workspace, project)
            : null;
}
