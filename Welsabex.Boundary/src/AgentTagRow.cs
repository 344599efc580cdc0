namespace Welsabex.Boundary;

/// <summary>One agent-run "anchor" sentence to ground (and optionally replace) via #tag,
/// extracted from a task's note.</summary>
public sealed record AgentTagRow(
    string SourceTaskId,
    string SourceTitle,
    string Sentence,
    string Spoken);
