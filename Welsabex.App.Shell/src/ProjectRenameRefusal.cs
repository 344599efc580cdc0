namespace Welsabex.App.Shell;

/// <summary>
/// Snapshot of a refused project rename request together with the
/// failure presentation to raise. Keyed by the requested project id.
/// </summary>
public sealed record ProjectRenameRefusal(string ProjectId, FailurePresentation Failure);
