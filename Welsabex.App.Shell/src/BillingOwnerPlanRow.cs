using System.Globalization;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// One project row on the billing page's plan section, with the purchase state
/// the server computed decoded to a typed case rather than left to string
/// compares.
/// </summary>
public sealed partial record BillingOwnerPlanRow
{
    public required string Id { get; init; }

    /// <summary>The project's team; the value a buy control carries.</summary>
    public Guid? TeamId { get; init; }

    /// <summary>
    /// This leads the spoken summary. For example, a watched row titled "Docs" with ProjectCount 3
    /// reads "Docs. Finish paying in your browser. This will update when the payment lands. Covers
    /// 3 projects."
    /// </summary>
    public required string Title { get; init; }

    /// <summary>The plan the project is on.</summary>
    public required WelsabexPlan Plan { get; init; }

    /// <summary>Projects the team is billed for, null where unknown.</summary>
    public required int? ProjectCount { get; init; }

    /// <summary>
    /// This is three-valued. The nudge needs an explicit false, so an unknown viewer sees no nudge.
    /// The owner checks need an explicit true, so unknown counts as not an owner.
    /// </summary>
    public bool? ViewerIsOwner { get; init; }

    /// <summary>The server's one-line description of the state, for the row's secondary text.</summary>
    public required string Detail { get; init; }

    /// <summary>
    /// This is shown only as the trailing line of a settled card that offers no plan change, and
    /// only after the unavailable line and the nudge are both null.
    /// </summary>
    public string? Restriction { get; init; }

    /// <summary>
    /// This drives expiry, purchase offers and months-bank extras. TeamFree alone also gates the
    /// tier comparison, and with it the priced buy label.
    /// </summary>
    public required BillingPlanState State { get; init; }

    public int MonthsRemaining { get; init; }

    public DateTimeOffset? PaidUntil { get; init; }

    public DateTimeOffset? GraceUntil { get; init; }

    public DateTimeOffset? CreditUntil { get; init; }

    /// <summary>The server's billing endpoint.</summary>
    public Uri BillingUrl { get; init; }

    /// <summary>True when the viewer may act on the project's billing.</summary>
    public bool CanManageBilling { get; init; }

    /// <summary>
    /// The server's one line about when paid access ends. Null when the
    /// server does not say, so no date is invented on the client.
    /// </summary>
    public string? ExpiryMetaLine { get; init; }

    /// <summary>The server's label for what the buy button buys.</summary>
    public required string BuyYearLabel { get; init; }

    /// <summary>True when the state says paid time is lapsing.</summary>
    public bool IsExpiring => State.IsExpiring();

    /// <summary>
    /// This card's phase while its browser checkout is possibly awaiting the
    /// endpoint: Watching when <paramref name="poll"/> tracks this card's
    /// project, GaveUp when it timed out on it, Settled otherwise. The one
    /// place the per-card wording derives from the page's poll state.
    /// </summary>
    public CardPollPhase PollPhase(BillingPollState poll)
    {
        // A null poll throws here, before the team check, so even a row with no team rejects it.
        ArgumentNullException.ThrowIfNull(poll);
        // A row without a team can never match the poll, which tracks a team id. It stays Settled
        // in every poll state, and its primary control is always None, because Buy needs a team
        // id.
        if (TeamId is not { } teamId)
            return CardPollPhase.Settled;

        // Only the team the poll tracks changes phase. Every other row keeps the server's wording
        // and controls, so one pending checkout never alters a neighbouring card, even when both
        // rows carry the same team.
        return poll.Match(
            idle: _ => CardPollPhase.Settled,
            polling: state => state.TeamId == teamId ? CardPollPhase.Watching : CardPollPhase.Settled,
            timedOut: state => state.TeamId == teamId ? CardPollPhase.GaveUp : CardPollPhase.Settled);
    }

    /// <summary>
    /// The card's description line for the candidate's poll phase. Watching
    /// and GaveUp are fixed wording; the Settled line is the server's
    /// <see cref="Detail"/>.
    /// </summary>
    public string CardDetail(BillingPollState poll) => PollPhase(poll) switch
    {
        CardPollPhase.Watching => "Finish paying in your browser. This will update when the payment lands.",
        CardPollPhase.GaveUp => "Not seen a payment yet. If you have finished in the browser, refresh.",
        CardPollPhase.Settled => Detail,
    };

    /// <summary>
    /// The card's expiry line in the candidate's poll phase: withheld unless
    /// the card is settled. Null also covers the server not saying.
    /// </summary>
    public string? CardExpiryMetaLine(BillingPollState poll) =>
        PollPhase(poll) == CardPollPhase.Settled ? ExpiryMetaLine : null;

    /// <summary>
    /// Whether the card's small tier comparison shows: only on a settled
    /// card that offers it, never on a pending one.
    /// </summary>
    public bool ShowsTierComparison(BillingPollState poll) =>
        OffersTierComparison && PollPhase(poll) == CardPollPhase.Settled;

    /// <summary>
    /// Whether the card's months-bank extras show: only on a settled card
    /// that offers them, never on a pending one.
    /// </summary>
    public bool ShowsMonthsBankExtras(BillingPollState poll) =>
        OffersMonthsBankExtras && PollPhase(poll) == CardPollPhase.Settled;

    /// <summary>
    /// Whether the card's poll-cadence note is shown: only while the
    /// card is being watched.
    /// </summary>
    public bool ShowsPollCadence(BillingPollState poll) =>
        PollPhase(poll) == CardPollPhase.Watching;

    /// <summary>
    /// The card's last line in the candidate's poll phase: none unless
    /// settled; while settled, the unavailable line, then, where no plan
    /// change is offered, the non-owner nudge, then the server's restriction.
    /// </summary>
    public string? CardTrailingLine(BillingPollState poll) =>
        PollPhase(poll) == CardPollPhase.Settled
            ? BillingUnavailableLine ?? (OffersPlanChange ? null : NudgeLine ?? Restriction)
            : null;

    /// <summary>The card's single primary control in the candidate's poll phase.</summary>
    public PlanCardControl CardPrimaryControl(BillingPollState poll) => PollPhase(poll) switch
    {
        CardPollPhase.GaveUp => PlanCardControl.Refresh.Instance,
        CardPollPhase.Watching => PlanCardControl.None.Instance,
        CardPollPhase.Settled => !OffersPlanChange || TeamId is not { } teamId
            ? PlanCardControl.None.Instance
            : new PlanCardControl.Buy(teamId, OffersTierComparison ? "Buy a month, £69" : "Buy a month"),
    };

    /// <summary>One row's spoken summary in the candidate's poll phase.</summary>
    public string CardAccessibleName(BillingPollState poll) =>
        CoverageLine is { } coverage
            ? $"{Title}. {CardDetail(poll)} {coverage}"
            : $"{Title}. {CardDetail(poll)}";

    /// <summary>
    /// True for a team project whose state offers a purchase, where the
    /// viewer may manage billing and a billing URL is present.
    /// </summary>
    public bool OffersBillingControls =>
        IsTeam &&
        State.OffersPurchase() &&
        CanManageBilling &&
        BillingUrl is not null;

    /// <summary>
    /// True when billing controls are offered and the state offers the
    /// months-bank extras.
    /// </summary>
    public bool OffersMonthsBankExtras =>
        OffersBillingControls && State.OffersMonthsBankExtras();

    /// <summary>
    /// The line shown instead of buy controls on a team project whose state
    /// offers a purchase, when the viewer owns it or may manage billing but
    /// no controls are offered. Null otherwise.
    /// </summary>
    public string? BillingUnavailableLine =>
        !IsTeam || !State.OffersPurchase() || (ViewerIsOwner != true && !CanManageBilling)
            ? null
            : OffersBillingControls
                ? null
                : "Billing is not available yet.";

    /// <summary>
    /// True when the project sits on a free team tier and the viewer either
    /// may manage its billing or owns it.
    /// </summary>
    public bool OffersTierComparison =>
        IsTeam && State == BillingPlanState.TeamFree && (CanManageBilling || ViewerIsOwner == true);

    /// <summary>
    /// One line on how many projects the plan covers. Null when the server
    /// did not say.
    /// </summary>
    public string? CoverageLine =>
        ProjectCount is not { } count
            ? null
            : $"Covers {count.ToString(CultureInfo.InvariantCulture)} {(count == 1 ? "project" : "projects")}.";

    /// <summary>Buy controls are offered.</summary>
    public bool OffersPlanChange => OffersBillingControls;

    /// <summary>
    /// The note on a free team project whose viewer the server has said is
    /// not an owner. Null otherwise.
    /// </summary>
    public string? NudgeLine =>
        IsTeam && Plan == WelsabexPlan.Free && ViewerIsOwner == false
            ? $"Ask an owner of {Title} to upgrade — only they can change the plan."
            : null;
}
