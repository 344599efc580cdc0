namespace Welsabex.App.Shell;

// A Turn On's latest resolution: the generation at which it settled, and
// its error message, if any.
public sealed record ReportingTurnOnSettled(int AtGeneration, string? Message);
