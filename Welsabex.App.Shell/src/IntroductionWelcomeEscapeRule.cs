/*
 * Chooses how the welcome screen escapes after an exit: a null exit or an opened project puts it
 * away, while needing a new project leaves.
 */
namespace Welsabex.App.Shell;

public static class IntroductionWelcomeEscapeRule
{
    public static IntroductionWelcomeEscape Resolve(
        IntroductionExit exit) {
        if (exit is null) return IntroductionWelcomeEscape.PutAway;

        return exit.Match(
            openProject: _ => IntroductionWelcomeEscape.PutAway,
            needsNewProject: () => IntroductionWelcomeEscape.Leave);
    }
}
