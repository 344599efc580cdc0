namespace Welsabex.App.Shell;

// Agent connections, the connect sheet, consent links and agent reporting.
public sealed partial record ShellState
{
    public ConnectionsState Connections { get; init; } = ConnectionsState.Initial;

    public ConsentFlow Consent { get; init; } = ConsentFlow.None.Instance;

    /// <summary>The connections pane after <paramref name="change"/>; the same pane keeps this instance.</summary>
    public ShellState WithConnections(Func<ConnectionsState, ConnectionsState> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        var next = change(Connections);
        return ReferenceEquals(next, Connections) || next == Connections ? this : this with { Connections = next };
    }

    public ShellState WithConsent(ConsentFlow consent) =>
        Consent == consent ? this : this with { Consent = consent };
}
