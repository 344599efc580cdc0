namespace Welsabex.Boundary;

/// <summary>
/// A bounded operation as returned: on first contact, and separately for one acknowledged
/// custody — never a set to choose from. (18.9.36 res. 2.)
/// Readable surface only: a host-supplied interpretation, refusable if unreadable
/// (17.13, 17.14.8). It never carries a selectable action.
/// </summary>
/// <param name="Outcome">Presence-gate adjudication.</param>
/// <param name="Message">Presence-gate message; cold-local same-party advisory, admitting only no-op narration.</param>
/// <param name="Presentation">Interpreter-bounded objective, obstruction, and optional proposed action.</param>
/// <param name="Control">Abandon and clear.</param>
public sealed record AgentOperation(
    AgentOperationOutcome Outcome,
    string Message,
    AgentOperationPresentation Presentation,
    AgentOperationControl Control);
