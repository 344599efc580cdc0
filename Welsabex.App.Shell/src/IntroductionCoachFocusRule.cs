namespace Welsabex.App.Shell;

/// <summary>
/// While the coach is shown (<see cref="IntroductionCoachVisibility.Coach"/>) it dims the page,
/// and keyboard focus stays off the page under the scrim: a directional move (Tab, arrows) onto
/// an element of the dimmed content goes to the coach card instead. The card itself and the lit
/// target stay reachable; focus set by the app, or outside the content, is left alone.
/// </summary>
public static class IntroductionCoachFocusRule
{
    public static bool RedirectsIntoCard(
        IntroductionCoachVisibility visibility,
        bool directional,
        bool insideScope,
        bool insideCard,
        bool insideTarget) =>
        visibility == IntroductionCoachVisibility.Coach && directional && insideScope && !insideCard && !insideTarget;
}
