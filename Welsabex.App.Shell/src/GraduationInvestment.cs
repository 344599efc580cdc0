using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Decides whether leaving the introduction may discard work and therefore needs confirmation.</summary>
public static class GraduationInvestment
{
    /// <summary>True for the default intent. Otherwise true when the stage shows work on an unblocking task, a pending unblock
    /// confirmation, or readiness to graduate.</summary>
    public static bool HasMoved(GraduationIntent intent, IntroductionStage stage)
        => intent == default(GraduationIntent)
            || stage?.WorkingOnUnblockingTask is not null
            || stage?.NeedsUnblockConfirmation is not null
            || stage?.ReadyToGraduate is not null;
}
