using System;

namespace Welsabex.Boundary;

/// <summary>An <i>Agent</i> run Welsabex is about to start: its id, the prompt, and
/// what Welsabex does with the request itself (<see cref="Action"/>).</summary>
public sealed record AgentRequest(string Id, string Prompt, AgentRequestAction Action);

/// <summary>
/// What Welsabex does with an <i>Agent</i> request: <see cref="HeadsUp"/> refers to a
/// row to speak before the work is handed off; <see cref="Unavailable"/> reports
/// why the reader is currently silent.
/// </summary>
public abstract record AgentRequestAction
{
    /// <summary>
    /// Private so only the nested records can derive; HeadsUp and Unavailable stay the only cases,
    /// which Match relies on.
    /// </summary>
    private AgentRequestAction()
    {
    }

    /// <summary>
    /// Each case calls exactly one delegate, with its own string, and never the other.
    /// </summary>
    public abstract T Match<T>(Func<string, T> headsUp, Func<string, T> unavailable);

    /// <summary>The row to speak before starting the run.</summary>
    public sealed record HeadsUp(string RowId) : AgentRequestAction
    {
        public override T Match<T>(Func<string, T> headsUp, Func<string, T> unavailable) => headsUp(RowId);
    }

    /// <summary>This reader is currently silent; the reason says why.</summary>
    public sealed record Unavailable(string Reason) : AgentRequestAction
    {
        public override T Match<T>(Func<string, T> headsUp, Func<string, T> unavailable) => unavailable(Reason);
    }
}
