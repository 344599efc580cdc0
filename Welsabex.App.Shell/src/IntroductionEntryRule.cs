using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Decides when the introduction hands over to the work queue.</summary>
public static class IntroductionEntryRule
{
    /// <summary>Whether the work queue should be opened. This is true when the introduction's stage needs or works on an unblocking task.</summary>
    public static bool ShouldOpenWork(IntroductionProjection? introduction)
        => introduction?.Stage is { NeedsUnblockingTask: not null } or { WorkingOnUnblockingTask: not null };
}
