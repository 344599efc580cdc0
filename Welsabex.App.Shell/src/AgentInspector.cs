/*
 * Models the inspector as either closed or opened on a card, with that card's task detail and an
 * expanded flag. The private constructor limits it to these two cases, and Match calls only the
 * matching callback.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record AgentInspector
{
    private AgentInspector()
    {
    }

    public sealed record Opened(AgentCard Card, AgentTaskDetail Detail, bool Expanded) : AgentInspector
    {
        public override T Match<T>(Func<T> closed, Func<Opened, T> opened) => opened(this);
    }

    private sealed record ClosedInspector : AgentInspector
    {
        public override T Match<T>(Func<T> closed, Func<Opened, T> opened) => closed();
    }

    public static AgentInspector Closed { get; } = new ClosedInspector();

    public abstract T Match<T>(Func<T> closed, Func<Opened, T> opened);
}
