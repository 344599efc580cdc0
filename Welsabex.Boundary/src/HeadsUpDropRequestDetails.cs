namespace Welsabex.Boundary;

/// <summary>The task and agent a drop request names, and why the drop was asked for.</summary>
public sealed record HeadsUpDropRequestDetails(string TaskTitle, string AgentLabel, HeadsUpDropRequestReason? Reason);
