namespace Welsabex.App.Shell;

/// <summary>
/// One carried create-into-project request awaiting its echo. Holds the
/// requested project id together with the failure presentation to raise
/// when the create is refused.
/// </summary>
public sealed record PendingIntroductionCreate(string ProjectId, FailurePresentation Failure);
