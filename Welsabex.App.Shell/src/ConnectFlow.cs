/*
 * Pairs a connect ticket with its current phase; Start begins a flow for an optional project in
 * the setup-reading phase.
 */
namespace Welsabex.App.Shell;

public sealed record ConnectFlow(ConnectTicket Ticket, ConnectPhase Phase)
{
    public static ConnectFlow Start(Guid? projectId)
        => new(new ConnectTicket(projectId, 0), ConnectPhase.ReadingSetup.Instance);

    public Guid? ProjectId => Ticket.ProjectId;

    /// <summary>
    /// True only for a guidance phase whose wait is Connected; every other phase reads as not
    /// connected.
    /// </summary>
    public bool IsConnected => Phase is ConnectPhase.Guidance { Wait: ConnectWait.Connected };
}
