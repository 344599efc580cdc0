namespace Welsabex.App.Shell;

// Typed confirmation, not a native dialog.
public sealed record TeamLeaveConfirmation(string Title, string Message);
