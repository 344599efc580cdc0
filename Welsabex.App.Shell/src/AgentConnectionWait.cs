using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What the agent sheet closed with: a message to show, and whether the flow is to be read again.
/// </summary>
public sealed record AgentSheetOutcome(string? Message, bool Reload)
{
    /// <summary>The outcome of turning reporting on: a reload when it worked, the message when it did not.</summary>
    public static AgentSheetOutcome TurnOn(string? message) => new(message, message is null);
}

/// <summary>
/// Deciding the next step when connecting an app to a shared project, as a change of state.
/// </summary>
/// <remarks>
/// Pure: an event and the flow before it give the flow after it, with no page, no clock and no room behind it.
/// The browser only runs what comes back and feeds the result in.
/// </remarks>
public static class AgentConnectionWait
{
    /// <summary>Said tied to the check-status control, which is what it refreshes.</summary>
    public const string CheckStatusTitle = "Check status";

    /// <summary>
    /// What the browser needs to do to turn in the flow's current phase.
    /// Pure and exhaustive on <see cref="ConnectPhase"/>.
    /// </summary>
    public static ConnectNeed Need(ConnectFlow flow)
    {
        ArgumentNullException.ThrowIfNull(flow);
        return flow.Phase switch
        {
            ConnectPhase.ReadingSetup => ConnectNeed.Setup.Instance,
            ConnectPhase.Snapshotting => ConnectNeed.KnownConnections.Instance,
            // Waiting, approved or not, listens for a connection that was not already recorded when waiting began.
            ConnectPhase.Guidance { Wait: ConnectWait.Waiting, Known: var known } => new ConnectNeed.Wait(known),
            // Connected or timed out: there is nothing to listen for until the member checks again.
            ConnectPhase.Guidance { Wait: ConnectWait.Connected or ConnectWait.TimedOut } => ConnectNeed.Nothing.Instance,
            ConnectPhase.Failed or ConnectPhase.ReportingOff => ConnectNeed.Nothing.Instance,
            _ => throw new ArgumentOutOfRangeException(nameof(flow), flow.Phase, "Not a phase this build knows.")
        };
    }

    /// <summary>
    /// The next flow.
    /// Exhaustive on <see cref="ConnectPhase"/> and <see cref="ConnectEvent"/>.
    /// </summary>
    public static ConnectFlow Step(ConnectFlow flow, ConnectEvent @event)
    {
        // Keeps the ticket and swaps only the phase, so answers already in flight for the same
        // ticket still count after the move.
        ConnectFlow With(ConnectPhase phase) => flow with { Phase = phase };

        // Checked before anything reads the flow; the local With above only runs after these
        // checks.
        ArgumentNullException.ThrowIfNull(flow);
        ArgumentNullException.ThrowIfNull(@event);
        // Every answer carries the ticket it was asked with, and only one equal to this ticket
        // moves the flow. A restart from generation 2 gives a ticket of generation 3 on the
        // requested project and starts again from reading setup, dropping the old setup and known
        // connections.
        var ticket = flow.Ticket;

        // A restart is taken in every phase; the new generation makes every answer to the old ticket stale.
        if (@event is ConnectEvent.Restart { ProjectId: var project })
            return new ConnectFlow(new ConnectTicket(project, ticket.Generation + 1), ConnectPhase.ReadingSetup.Instance);

        // An event the phase does not expect, or one with a stale ticket, returns the flow
        // unchanged. Failed, reporting-off and connected phases answer only a restart. Check
        // status is taken without a ticket check and raises the generation, so a wait that ran as
        // generation 4 runs again as 5, and a late end of the generation-4 wait is ignored.
        return flow.Phase switch
        {
            ConnectPhase.ReadingSetup => @event switch
            {
                ConnectEvent.ProjectUnavailable e when e.Ticket == ticket => With(new ConnectPhase.Failed(
                    "Open a shared project to connect an app. Connections are per project.")),
                ConnectEvent.SetupLoaded e when e.Ticket == ticket => With(new ConnectPhase.Snapshotting(e.Setup)),
                ConnectEvent.SetupFailed e when e.Ticket == ticket =>
                    With(e.Problem.ReportingOff is { } off
                        ? new ConnectPhase.ReportingOff(off) : new ConnectPhase.Failed(e.Problem.Message)),
                _ => flow
            },

            ConnectPhase.Snapshotting { Setup: var setup } => @event switch
            {
                ConnectEvent.ProjectUnavailable e when e.Ticket == ticket => With(new ConnectPhase.Failed(
                    "Open a shared project to connect an app. Connections are per project.")),
                // Connections that could not be read must not count as the ones known before the wait, so the page
                // says so instead.
                ConnectEvent.ConnectionsRead e when e.Ticket == ticket =>
                    With(e.LoadState is ConnectionsLoadState.Loaded
                        ? new ConnectPhase.Guidance(setup, e.Ids, new ConnectWait.Waiting(Approved: false))
                        : (ConnectPhase)new ConnectPhase.Failed(
                            "Can't reach Welsabex right now. Your connections are unchanged — try again.")),
                _ => flow
            },

            // A tap from the timed-out state waits again, keeping whether the connection was already approved.
            ConnectPhase.Guidance { Wait: ConnectWait.TimedOut { Approved: var approved } } timedOut =>
                @event is ConnectEvent.CheckStatus
                    ? new ConnectFlow(
                        ticket with { Generation = ticket.Generation + 1 },
                        timedOut with { Wait = new ConnectWait.Waiting(approved) })
                    : flow,

            ConnectPhase.Guidance { Wait: ConnectWait.Waiting } guidance => @event switch
            {
                ConnectEvent.ProjectUnavailable e when e.Ticket == ticket => With(new ConnectPhase.Failed(
                    "Open a shared project to connect an app. Connections are per project.")),

                ConnectEvent.WaitEnded e when e.Ticket == ticket => e.Outcome switch
                {
                    ConnectWaitOutcome.Connected { Connection: var connection } =>
                        With(guidance with { Wait = new ConnectWait.Connected(connection.Label) }),
                    ConnectWaitOutcome.ApprovedAwaitingFirstRequest =>
                        With(guidance with { Wait = new ConnectWait.TimedOut(true) }),
                    ConnectWaitOutcome.NothingYet =>
                        With(guidance with { Wait = new ConnectWait.TimedOut(false) }),
                    // A wait the page cancelled itself changes nothing; one the server stopped needs a sign-in.
                    ConnectWaitOutcome.Stopped => e.Cancelled
                        ? flow
                        : With(new ConnectPhase.Failed("Sign in to Welsabex Buzz to manage app connections.")),
                    _ => throw new ArgumentOutOfRangeException(nameof(@event), e.Outcome, "Not a wait outcome this build knows.")
                },

                _ => flow
            },

            _ => flow
        };
    }

    /// <summary>
    /// The restart called for once the agent sheet closes: on the active project when the member made one the flow is
    /// not on, on the flow's own project when the outcome asks for a reload, or nothing when neither is called for.
    /// </summary>
    public static ConnectEvent.Restart? Restart(AgentSheetOutcome outcome, bool madeProject, Guid? activeProjectId, ConnectFlow flow)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        ArgumentNullException.ThrowIfNull(flow);
        // A project made on a different project than the flow's wins over a reload; when it
        // matches the flow's project, only Reload decides. When no project is active but the flow
        // has one, the restart carries no project.
        return madeProject && activeProjectId != flow.ProjectId
            ? new ConnectEvent.Restart(activeProjectId) : outcome.Reload ? new ConnectEvent.Restart(flow.ProjectId) : null;
    }

    /// <summary>The status line shown for a wait, in the words of the app's connection type.</summary>
    public static string Line(ConnectWait wait, AgentConnectionClientKind kind)
    {
        ArgumentNullException.ThrowIfNull(wait);
        // Looked up for every wait, though the connected line uses the connection's label instead.
        var title = AgentConnectionKinds.Title(kind);
        // The approved Waiting and TimedOut arms must stay above their general arms, which would
        // otherwise catch every wait of that kind and leave the approved wording unreachable.
        return wait switch
        {
            ConnectWait.Waiting { Approved: true } => $"Approved — waiting for {title}'s first request…",
            ConnectWait.Waiting => $"Waiting for {title} to connect…",
            ConnectWait.Connected { Label: var label } => $"{label} is connected.",
            ConnectWait.TimedOut { Approved: true } =>
                $"Approved, but {title} hasn't used the connection yet. Use it once, then check again.",
            ConnectWait.TimedOut => $"No new connection yet. Finish the steps in {title}, then check again.",
            _ => throw new ArgumentOutOfRangeException(nameof(wait), wait, "Not a wait this build knows.")
        };
    }
}

/// <summary>
/// What turning on agent reporting on its own is shown as.
/// </summary>
public static class AgentConnectSheetPresentation
{
    /// <summary>Its title, for an app connection type the project has not turned on agent reporting for.</summary>
    public const string TurnOnTitle = "Turn on agent reporting";

    /// <summary>Its title when the member has no project to turn it on for.</summary>
    public const string CreateProjectTitle = "Create a project for agents";

    /// <summary>The placeholder shown where a new project's name is to be typed.</summary>
    public const string NewProjectPlaceholder = "New project name";

    /// <summary>
    /// The project a created card is made for: the requested one, else the open one.
    /// </summary>
    public static Guid? ProjectId(Guid? requested, Guid? open) => requested ?? open;

    /// <summary>
    /// The sheet's own headline: the connection type it is about, and the project when there is a name for it.
    /// </summary>
    public static string Title(AgentConnectionClientKind kind, string projectName) =>
        string.IsNullOrEmpty(projectName)
            ? $"Connect {AgentConnectionKinds.Title(kind)}"
            : $"Connect {AgentConnectionKinds.Title(kind)} to “{projectName}”";

    /// <summary>
    /// What the sheet's dismiss option is said as: "Done" once something has connected, "Close" before.
    /// </summary>
    public static string DismissTitle(bool isConnected) => isConnected ? "Done" : "Close";

    /// <summary>The name a new project gets from what was typed.</summary>
    public static string NewProjectName(string typed) => WelsabexText.Trimmed(typed);

    /// <summary>Whether a project can be made from what was typed, while nothing else is in progress.</summary>
    public static bool CanCreateProject(string typed, bool isWorking) =>
        !isWorking && NewProjectName(typed).Length > 0;
}
