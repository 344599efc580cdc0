using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>Decides how the current introduction coach step is presented.</summary>
public static class IntroductionCoachVisibilityRule
{
    /// <summary>Whether a control is drawn dimmed behind the coach. This is true only while the coach is shown.</summary>
    public static bool Dims(IntroductionCoachVisibility visibility) => visibility == IntroductionCoachVisibility.Coach;

    /// <summary>Hides the coach when there is no step, when the project switcher or project sheet is open, or when an unblock confirmation
    /// is pending. Restores the control when the step is the dismissed one, and otherwise shows the coach.</summary>
    public static IntroductionCoachVisibility Resolve(
        IntroductionCoachStep? step,
        IntroductionCoachStep? dismissedStep,
        bool isProjectSwitcherVisible,
        bool isProjectSheetVisible,
        bool hasPendingUnblockConfirmation)
        => step is null || isProjectSwitcherVisible || isProjectSheetVisible || hasPendingUnblockConfirmation
            ? IntroductionCoachVisibility.Hidden
            : step == dismissedStep
                ? IntroductionCoachVisibility.RestoreControl
                : IntroductionCoachVisibility.Coach;
}
