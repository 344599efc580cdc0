namespace Welsabex.App.Shell;

using System.Diagnostics.Contracts;

using Welsabex.Boundary;


/// <summary>The two-part voice — a sync-freshness line, possibly wearing a remedy — with a silent arm.
/// <para>The arms of <see cref="SyncFreshness"/> are read through two questions (<c>RemedyFor</c>, <c>From</c>): a <c>Since</c> mark becomes a binned "Updated …" line; <c>NeverSynced</c> and <c>MergeFailed</c> become a <c>Problem</c> carrying their own message, or silence when there is no message (a blank <c>MergeFailed</c> shows <see cref="SignInNeeded"/> with the sign-in remedy); a defect is silence.</para>
/// <para>The displayed wording lives here, stated plain, so swapping a word stays an edit in one place.</para>
/// <para>The methods compare <c>now</c> against the snapshot time carried in the state, never consulting a clock; the <c>(freshness, now)</c> presentation is deterministic.</para></summary>
public abstract record SyncFreshnessPresentation
{
    /// <summary>Folds the presentation: an <see cref="Updated"/> line, a <see cref="Problem"/> with its remedy, or <see cref="Silent"/>.</summary>
    [Pure]
    public abstract T Match<T>(Func<string, T> updated, Func<string, SyncRemedy, T> problem, Func<T> silent);

    /// <summary>The line shown for the sign-in remedy when the failure carries no reason of its own.</summary>
    public const string SignInNeeded = "Sync is paused. Sign in again to reconnect.";

    /// <summary>The board-chrome sync-freshness voice: a <c>null</c> freshness is <see cref="Silent"/>, and so is an <see cref="Updated"/> line — the board shows problems only; everything else is the <see cref="From"/> presentation.</summary>
    [Pure]
    public static SyncFreshnessPresentation ForBoard(SyncFreshness? freshness, DateTimeOffset now) =>
        freshness is null ? Silent.Instance : From(freshness, now) is Updated ? Silent.Instance : From(freshness, now);

    /// <summary>The shell's remedy for a freshness: sign in again when the merge failed; wait and try again otherwise.</summary>
    [Pure]
    public static SyncRemedy RemedyFor(SyncFreshness freshness)
    {
        // A null freshness throws here instead of reading as silence; only ForBoard turns null
        // into Silent.
        ArgumentNullException.ThrowIfNull(freshness);

        // Only a failed merge asks for sign-in. Every other arm maps to WaitAndRetry, including
        // Since and both defects, even though From shows no remedy for them.
        return freshness.Match<SyncRemedy>(
            since: _ => SyncRemedy.WaitAndRetry,
            offlineRetrying: _ => SyncRemedy.WaitAndRetry,
            authorizationRejected: _ => SyncRemedy.SignIn,
            idle: _ => SyncRemedy.WaitAndRetry,
            unreadable: (_, _) => SyncRemedy.WaitAndRetry);
    }

    /// <summary>The presentation of one sync freshness: a <c>Since</c> mark is a binned line and never wears advice; <c>NeverSynced</c> and <c>MergeFailed</c> carry their own message with the <see cref="RemedyFor"/> remedy; a defect is silence. The <paramref name="now"/> parameter makes the presentation deterministic.</summary>
    [Pure]
    public static SyncFreshnessPresentation From(SyncFreshness freshness, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(freshness);

        // The remedy comes from the whole freshness, not the message, so NeverSynced always gets
        // WaitAndRetry and MergeFailed always gets SignIn.
        return freshness.Match<SyncFreshnessPresentation>(
            since: since => Since(since, now),
            offlineRetrying: message => Words(message, RemedyFor(freshness)),
            authorizationRejected: message => Words(message, RemedyFor(freshness)),
            idle: _ => Silent.Instance,
            unreadable: (_, _) => Silent.Instance);
    }

    /// <summary>
    /// The private constructor limits derivation to the three nested records, so Match always lands
    /// in exactly one of its three functions.
    /// </summary>
    private SyncFreshnessPresentation()
    {
    }

    /// <summary>
    /// A blank message silences only the WaitAndRetry case. A blank failed merge must still tell
    /// the user to sign in, so it shows SignInNeeded instead.
    /// </summary>
    private static SyncFreshnessPresentation Words(string message, SyncRemedy remedy) =>
        string.IsNullOrWhiteSpace(message)
            ? (remedy is SyncRemedy.SignIn
                ? new Problem(CoreMessage: SignInNeeded, Remedy: remedy)
                : Silent.Instance)
            : new Problem(CoreMessage: message, Remedy: remedy);

    private static SyncFreshnessPresentation Since(DateTimeOffset since, DateTimeOffset now)
    {
        // DateTimeOffset subtraction compares instants, so different offsets on since and now do
        // not shift the gap.
        var gap = now - since;

        // A future mark within the two-minute skew tolerance counts as now; beyond the tolerance the mark is a
        // clock error and the line stays silent — the machine never says it is fresher than its own clock.
        if (gap < TimeSpan.Zero)
        {
            // Duration is the absolute gap and the bound is inclusive: 1m59s ahead reads "just
            // now", while exactly 2m ahead is silent.
            return gap.Duration() >= TimeSpan.FromMinutes(2)
                ? Silent.Instance
                : new Updated(Label: "Updated just now");
        }

        // The binned labels: under a minute → "just now"; under an hour → whole minutes; under a day → whole
        // hours; otherwise whole days. No pluralization or unit optionality.
        const int oneMinute = 1;
        const int oneHour = 60;
        // The thresholds are in minutes: 24 × 60 = 1440 minutes is one day.
        const int oneDay = 24 * 60;

        // Each bin truncates toward zero and excludes its upper bound: 59m59s gives "59m ago", 60m
        // gives "1h ago", 23h59m gives "23h ago", 1440m gives "1d ago".
        return new Updated(Label: gap.TotalMinutes < oneMinute
            ? "Updated just now"
            : gap.TotalMinutes < oneHour
                ? $"Updated {(int)gap.TotalMinutes}m ago"
                : gap.TotalMinutes < oneDay
                    ? $"Updated {(int)gap.TotalHours}h ago"
                    : $"Updated {(int)gap.TotalDays}d ago");
    }

    /// <summary>The sync-freshness line of a mark that arrived.</summary>
    public sealed record Updated : SyncFreshnessPresentation
    {
        /// <summary>The sync-freshness line.</summary>
        public string Label { get; init; }

        /// <summary>Creates the line.</summary>
        public Updated(string Label) : base()
        {
            this.Label = Label;
        }

        /// <summary>Deconstructs the line.</summary>
        public void Deconstruct(out string Label)
        {
            // This is written by hand because the explicit constructor replaces positional record
            // parameters, and it keeps patterns such as Updated(var label) working.
            Label = this.Label;
        }

        /// <inheritdoc/>
        public override T Match<T>(Func<string, T> updated, Func<string, SyncRemedy, T> problem, Func<T> silent) =>
            updated(Label);
    }

    /// <summary>The core sync-freshness line plus the shell's remedy.</summary>
    public sealed record Problem : SyncFreshnessPresentation
    {
        /// <summary>The sync-freshness line.</summary>
        public string CoreMessage { get; init; }

        /// <summary>The shell's remedy for this problem, by <see cref="RemedyFor"/>.</summary>
        public SyncRemedy Remedy { get; init; }

        /// <summary>Creates the visible problem.</summary>
        public Problem(string CoreMessage, SyncRemedy Remedy) : base()
        {
            this.CoreMessage = CoreMessage;
            this.Remedy = Remedy;
        }

        /// <summary>Deconstructs the problem.</summary>
        public void Deconstruct(out string CoreMessage, out SyncRemedy Remedy)
        {
            CoreMessage = this.CoreMessage;
            Remedy = this.Remedy;
        }

        /// <inheritdoc/>
        public override T Match<T>(Func<string, T> updated, Func<string, SyncRemedy, T> problem, Func<T> silent) =>
            problem(CoreMessage, Remedy);
    }

    /// <summary>Silence: no line and no advice.</summary>
    public sealed record Silent : SyncFreshnessPresentation
    {
        /// <summary>The single silent presentation.</summary>
        public static Silent Instance { get; } = new Silent();

        /// <inheritdoc/>
        public override T Match<T>(Func<string, T> updated, Func<string, SyncRemedy, T> problem, Func<T> silent) =>
            silent();
    }
}
