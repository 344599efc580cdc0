using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// A binding walk that stopped part-way: the project, the stage at which it
/// stopped, and the error that stopped it.
/// </summary>
public sealed record BindingWalkFailure(
    string ProjectId,
    BindingWalkStage Stage,
    BoundaryError Error);
