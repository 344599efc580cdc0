/*
 * Holds fixed user-facing messages explaining why workspace momentum signals are unavailable, or
 * why local signals replace them.
 */
namespace Welsabex.App.Shell;

public static class MomentumSignalsCopy
{
    public const string RequiresSharedProject = "Workspace momentum signals require a shared project.";
    public const string RequiresSignedIn = "Workspace momentum signals require a signed-in online session.";
    public const string ResponseCouldNotBeUsed = "The workspace signals response could not be used. Local signals are shown instead.";
}
