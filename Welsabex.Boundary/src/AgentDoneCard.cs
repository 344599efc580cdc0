namespace Welsabex.Boundary;

/// <summary>
/// One evidence-backed Done card in the newest-first 'shipped' feed.
/// The Boundary computes the evidence before the view sees it; the view never
/// builds a link, never compares timestamps, and never reads todo.yaml
/// (Architecture/Anti Corruption Layer).
/// </summary>
public sealed record AgentDoneCard(AgentCard Card, AgentEvidence Evidence);
