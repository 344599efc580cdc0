/*
 * Models a plan card's control as one of three cases: nothing, a buy action for a team with a
 * label, or a refresh. Callers branch on the case through Match.
 */
using System;

namespace Welsabex.App.Shell;

public abstract record PlanCardControl
{
    /// <summary>
    /// Only the nested records can call this private constructor, so no other type can derive and
    /// the set of cases stays closed.
    /// </summary>
    private PlanCardControl()
    {
    }

    public sealed record None : PlanCardControl
    {
        public static readonly None Instance = new();

        public None()
        {
        }

        public override T Match<T>(
            Func<None, T> none,
            Func<Buy, T> buy,
            Func<Refresh, T> refresh) => none(this);
    }

    public sealed record Buy(Guid TeamId, string Label) : PlanCardControl
    {
        public override T Match<T>(
            Func<None, T> none,
            Func<Buy, T> buy,
            Func<Refresh, T> refresh) => buy(this);
    }

    public sealed record Refresh : PlanCardControl
    {
        public static readonly Refresh Instance = new();

        public override T Match<T>(
            Func<None, T> none,
            Func<Buy, T> buy,
            Func<Refresh, T> refresh) => refresh(this);
    }

    /// <summary>
    /// Each case overrides this to invoke only its own delegate.
    /// </summary>
    public abstract T Match<T>(
        Func<None, T> none,
        Func<Buy, T> buy,
        Func<Refresh, T> refresh);
}
