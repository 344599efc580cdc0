/*
 * Models the agent board's body as one of five states: waiting, host fault, loading with a spoken
 * text, a message panel, or a ready board. Callers branch with Match, which calls only the
 * callback for the instance's own case and returns that callback's result.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public abstract record AgentBoardBody
{
    /// <summary>
    /// Private so that only the nested records can derive from it, which keeps Match covering every
    /// possible case.
    /// </summary>
    private AgentBoardBody()
    {
    }

    public sealed record Loading(string Spoken) : AgentBoardBody
    {
        public override T Match<T>(
            Func<T> waiting,
            Func<T> hostFault,
            Func<Loading, T> loading,
            Func<Panel, T> panel,
            Func<Ready, T> ready) => loading(this);
    }

    public sealed record Panel(AgentPanelKind Kind, string Title, string Detail) : AgentBoardBody
    {
        public override T Match<T>(
            Func<T> waiting,
            Func<T> hostFault,
            Func<Loading, T> loading,
            Func<Panel, T> panel,
            Func<Ready, T> ready) => panel(this);
    }

    public sealed record Ready(AgentReadyBoard Board) : AgentBoardBody
    {
        public override T Match<T>(
            Func<T> waiting,
            Func<T> hostFault,
            Func<Loading, T> loading,
            Func<Panel, T> panel,
            Func<Ready, T> ready) => ready(this);

        /// <summary>
        /// These shortcuts read straight through the wrapped board, so callers don't have to walk
        /// Board.Lanes.Done themselves.
        /// </summary>
        public AgentProviderFilter Filter => Board.Filter;

        public AgentDoneWindowChoice DoneWindow => Board.Lanes.Done.DoneWindow;
    }

    private sealed record WaitingBody : AgentBoardBody
    {
        public override T Match<T>(
            Func<T> waiting,
            Func<T> hostFault,
            Func<Loading, T> loading,
            Func<Panel, T> panel,
            Func<Ready, T> ready) => waiting();
    }

    private sealed record HostFaultBody : AgentBoardBody
    {
        public override T Match<T>(
            Func<T> waiting,
            Func<T> hostFault,
            Func<Loading, T> loading,
            Func<Panel, T> panel,
            Func<Ready, T> ready) => hostFault();
    }

    /// <summary>
    /// The two data-free cases are shared single instances, and their callbacks take no argument
    /// because there is nothing to pass.
    /// </summary>
    public static AgentBoardBody Waiting { get; } = new WaitingBody();

    public static AgentBoardBody HostFault { get; } = new HostFaultBody();

    public abstract T Match<T>(
        Func<T> waiting,
        Func<T> hostFault,
        Func<Loading, T> loading,
        Func<Panel, T> panel,
        Func<Ready, T> ready);
}
