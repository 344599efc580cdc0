namespace Welsabex.App.Shell;

/// <summary>
/// A notice shown to the user; <see cref="IsProblem" /> marks one that reports
/// a problem.
/// </summary>
public sealed record BoardNotice(string Message, bool IsProblem);
