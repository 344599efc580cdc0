namespace Welsabex.App.Shell;

// The pure decision of the Agent board's own refresh: refresh now, or wait — and for how
// long — until the loaded generation's own deadline passes, or never. No I/O and no
// time-provider dependence: the caller supplies `now`, one captured reading.
//
// Why the generation is part of the deadline's identity: a clock-only wait would let a
// reopened window reuse a refresh from before its reopen. Keying the wait on the
// generation means a reopen changes the key by construction. The project is keyed too.
public abstract record AgentRefreshDecision
{
    // Shared instances for the two decisions that carry no data.
    public static AgentRefreshDecision Refresh { get; } = new RefreshNow();
    public static AgentRefreshDecision Never { get; } = new NeverAgain();

    /// <summary>
    /// The private constructor means only the nested records can derive, so Match always lands on
    /// exactly one of its three cases.
    /// </summary>
    private AgentRefreshDecision() { }

    private sealed record RefreshNow : AgentRefreshDecision
    {
        public override T Match<T>(Func<T> refresh, Func<TimeSpan, T> waitFor, Func<T> never) => refresh();
    }

    private sealed record NeverAgain : AgentRefreshDecision
    {
        public override T Match<T>(Func<T> refresh, Func<TimeSpan, T> waitFor, Func<T> never) => never();
    }

    public sealed record WaitFor(TimeSpan Remaining) : AgentRefreshDecision
    {
        public override T Match<T>(Func<T> refresh, Func<TimeSpan, T> waitFor, Func<T> never) => waitFor(Remaining);
    }

    // Refresh or wait.
    //   * a window with nothing loaded, or a generation without a deadline, has no key and
    //     therefore nothing to refresh ⇒ Never;
    //   * the refresh that has already been asked for this exact key (`asked`) is not
    //     asked for again ⇒ Never;
    //   * any other key refreshes once its deadline has passed, and waits out the
    //     remainder until then.
    public static AgentRefreshDecision Next(AppliedAgentBoard applied, DateTimeOffset now, AgentRefreshKey? asked = null)
    {
        ArgumentNullException.ThrowIfNull(applied);

        var key = Key(applied);
        // A null `asked` differs from every key. An equal key has the same generation, project and
        // deadline, so a reopen or a new deadline asks again.
        if (key is { } k && k != asked)
        {
            // The deadline instant itself refreshes, so a WaitFor is never zero or negative.
            // Deadline 10:00:30 at now 10:00:00 waits 30 s.
            return now >= k.RefreshAfter ? Refresh : new WaitFor(k.RefreshAfter - now);
        }

        return Never;
    }

    // The loaded generation's refresh key, or null when there is none: nothing loaded, or
    // a ready state with no deadline.
    public static AgentRefreshKey? Key(AppliedAgentBoard applied)
    {
        ArgumentNullException.ThrowIfNull(applied);

        var board = applied.Current;
        // Both halves are needed: a loaded board supplies the generation, and a ready state with a
        // non-null deadline supplies project and deadline.
        if (board is not null && applied.Ready is { RefreshAfter: { } deadline } ready)
        {
            return new AgentRefreshKey(board.Generation, ready.ProjectId, deadline);
        }

        return null;
    }

    public abstract T Match<T>(Func<T> refresh, Func<TimeSpan, T> waitFor, Func<T> never);
}

// The identity a wait is scheduled under: the server's generation, the project it was
// computed for, and that generation's own deadline.
// Value equality: one board reopened wholesale is a different generation and therefore a
// different key, whichever the deadlines say.
public readonly record struct AgentRefreshKey(long Generation, string ProjectId, DateTimeOffset RefreshAfter);
