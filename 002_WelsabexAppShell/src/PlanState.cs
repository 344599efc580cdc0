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

/// <summary>One column of the plan comparison: the tier's name, price, subtitle, features and footnote.</summary>
public sealed record PlanTierContent(string Name, string PriceLine, string Subtitle, IReadOnlyList<string> Features, string? Footnote);

/// <summary>The Plan pane's fixed words: the two tiers compared and the checkout-watch line.</summary>
public static class PlanCopy
{
    public static PlanTierContent Free { get; } = new(
        "Free",
        "£0",
        "For trying Welsabex with a small team.",
        ["Shared projects and the task board", "Heads Up", "The Brief and sprints"],
        null);

    public static PlanTierContent Team { get; } = new(
        "Team",
        "£69 a month",
        "For teams that run their work through Welsabex.",
        ["Everything in Free", "Momentum: tasks blocking you, tasks you're blocking, team pressure", "Agents reporting their work"],
        "Billed per team, a month at a time.");

    /// <summary>How often the pane looks for the payment while a checkout is open.</summary>
    public static string PollCadenceLine(TimeSpan cadence) =>
        $"Checking every {Math.Max(1, (int)Math.Round(cadence.TotalSeconds))} seconds.";
}

/// <summary>The plan chip's words and whether it is the accented one.</summary>
public static class PlanChips
{
    public static string Title(WelsabexPlan plan) => plan == WelsabexPlan.Team ? "Team" : "Free";

    public static bool IsAccented(WelsabexPlan plan) => plan == WelsabexPlan.Team;
}
