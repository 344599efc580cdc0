namespace Welsabex.App.Shell;

// D-3895: typed confirmation, not a native dialog.
public sealed record TeamLeaveConfirmation(string Title, string Message);
