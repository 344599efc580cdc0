/*
 * Turns a billing team's company link, plus whether the viewer owns the team, into one of four
 * display cases. For picks the case, and callers branch on it through Match, which calls only the
 * delegate for the actual case. Linked teams give owners an unlink offer and everyone else a plain
 * fact line. An unreadable link gives every viewer a fact line built without a company name. Any
 * other link value gives owners a link offer and hides the section from everyone else.
 */
using System;

using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// Outcome is a sealed data union, tag read by the caller.
public abstract record TeamCompanyLinkPresentation
{
    /// <summary>
    /// The private constructor means only the nested records can derive, so Match's four delegates
    /// cover every case.
    /// </summary>
    private TeamCompanyLinkPresentation()
    {
    }

    public sealed record Hidden : TeamCompanyLinkPresentation
    {
        /// <summary>
        /// Hidden and OfferLink carry no data, so one shared instance of each is enough.
        /// </summary>
        public static readonly Hidden Instance = new();

        public override T Match<T>(
            Func<Hidden, T> hidden,
            Func<Fact, T> fact,
            Func<OfferLink, T> offerLink,
            Func<OfferUnlink, T> offerUnlink) => hidden(this);
    }

    public sealed record Fact(string Line) : TeamCompanyLinkPresentation
    {
        public override T Match<T>(
            Func<Hidden, T> hidden,
            Func<Fact, T> fact,
            Func<OfferLink, T> offerLink,
            Func<OfferUnlink, T> offerUnlink) => fact(this);
    }

    public sealed record OfferLink : TeamCompanyLinkPresentation
    {
        public static readonly OfferLink Instance = new();

        public override T Match<T>(
            Func<Hidden, T> hidden,
            Func<Fact, T> fact,
            Func<OfferLink, T> offerLink,
            Func<OfferUnlink, T> offerUnlink) => offerLink(this);
    }

    public sealed record OfferUnlink(string Line)
        : TeamCompanyLinkPresentation
    {
        public override T Match<T>(
            Func<Hidden, T> hidden,
            Func<Fact, T> fact,
            Func<OfferLink, T> offerLink,
            Func<OfferUnlink, T> offerUnlink) => offerUnlink(this);
    }

    public abstract T Match<T>(
        Func<Hidden, T> hidden,
        Func<Fact, T> fact,
        Func<OfferLink, T> offerLink,
        Func<OfferUnlink, T> offerUnlink);

    public static TeamCompanyLinkPresentation For(BillingTeam team)
    {
        ArgumentNullException.ThrowIfNull(team);

        switch (team.CompanyLink)
        {
            case TeamCompanyLink.Linked linked:
                return team.ViewerIsOwner
                    ? new OfferUnlink(
                        TeamsCopy.LinkedLine(linked.CompanyName))
                    : new Fact(
                        TeamsCopy.LinkedLine(linked.CompanyName));

            // Ownership is not checked here, so owners also get no unlink offer when the link
            // can't be read.
            case TeamCompanyLink.Unreadable:
                return new Fact(TeamsCopy.LinkedLine(null));

            // This branch covers any other CompanyLink value, including null.
            default:
                return team.ViewerIsOwner
                    ? OfferLink.Instance
                    : Hidden.Instance;
        }
    }
}
