namespace Welsabex.App.Shell;

/// <summary>Plain words for the shell to show when connecting cannot go ahead.</summary>
public sealed record ConnectProblem(string Message, AgentReportingOff? ReportingOff = null);
