using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The Plan and Teams data as last fetched: the viewer's teams and each project's plan row.</summary>
public sealed record PlanState
{
    public static PlanState Empty { get; } = new();

    /// <summary>How often a browser checkout is polled for.</summary>
    public static readonly TimeSpan PollCadence = TimeSpan.FromSeconds(5);

    /// <summary>How long a browser checkout is polled for before giving up.</summary>
    public static readonly TimeSpan PollLimit = TimeSpan.FromMinutes(10);

    public IReadOnlyList<BillingTeam> Teams { get; init; } = [];

    public IReadOnlyList<BillingOwnerPlanRow> Rows { get; init; } = [];

    public bool IsRefreshing { get; init; }

    public bool HasLoaded { get; init; }

    public string? Error { get; init; }

    /// <summary>Counts fetches, so an answer from an older one is dropped.</summary>
    public int FetchAttempt { get; init; }

    public BillingPollState Poll { get; init; } = BillingPollState.Idle.Instance;

    /// <summary>The listed team with that id, or null.</summary>
    public BillingTeam? Team(Guid teamId) => Teams.FirstOrDefault(team => team.Id == teamId);
}

/// <summary>Whether a browser checkout is being watched for, and for which team.</summary>
public abstract record BillingPollState
{
    private BillingPollState() { }

    public sealed record Idle : BillingPollState
    {
        public static Idle Instance { get; } = new();

        public override T Match<T>(Func<Idle, T> idle, Func<Polling, T> polling, Func<TimedOut, T> timedOut) => idle(this);
    }

    public sealed record Polling(Guid TeamId, DateTimeOffset Since) : BillingPollState
    {
        public override T Match<T>(Func<Idle, T> idle, Func<Polling, T> polling, Func<TimedOut, T> timedOut) => polling(this);
    }

    public sealed record TimedOut(Guid TeamId) : BillingPollState
    {
        public override T Match<T>(Func<Idle, T> idle, Func<Polling, T> polling, Func<TimedOut, T> timedOut) => timedOut(this);
    }

    public abstract T Match<T>(Func<Idle, T> idle, Func<Polling, T> polling, Func<TimedOut, T> timedOut);
}

/// <summary>What each purchase state offers.</summary>
public static class BillingPlanStates
{
    /// <summary>Paid time is running out, or already in grace.</summary>
    public static bool IsExpiring(this BillingPlanState state) =>
        state is BillingPlanState.TeamPaidExpiringSoon or BillingPlanState.TeamGrace;

    /// <summary>A team project can buy time in every state; a personal one cannot.</summary>
    public static bool OffersPurchase(this BillingPlanState state) => state != BillingPlanState.PersonalFree;

    /// <summary>Months can be banked only on time already paid for.</summary>
    public static bool OffersMonthsBankExtras(this BillingPlanState state) =>
        state is BillingPlanState.TeamPaid or BillingPlanState.TeamPaidExpiringSoon or BillingPlanState.TeamGrace;
}

public sealed partial record BillingOwnerPlanRow
{
    /// <summary>A project owned by a team, rather than a personal one.</summary>
    public bool IsTeam => State != BillingPlanState.PersonalFree;
}

/// <summary>The Plan settings panel.</summary>
public sealed record PlanPanelPresentation(
    IReadOnlyList<BillingOwnerPlanRow> Rows,
    BillingPollState PollState,
    TimeSpan PollCadence,
    bool IsRefreshing,
    string? Notice)
{
    public static PlanPanelPresentation For(ShellState state, DateTimeOffset now, TimeZoneInfo timeZone)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(timeZone);
        var plan = state.Plan;
        var poll = plan.Poll is BillingPollState.Polling polling && now - polling.Since >= PlanState.PollLimit
            ? new BillingPollState.TimedOut(polling.TeamId)
            : plan.Poll;
        return new PlanPanelPresentation(plan.Rows, poll, PlanState.PollCadence, plan.IsRefreshing, plan.Error);
    }
}
