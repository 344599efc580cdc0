/*
 * Models a feature wall's action path as a closed hierarchy of three records, and callers branch
 * on it through Match rather than type checks.
 */
namespace Welsabex.App.Shell;

/// <summary>
/// An own feature wall's action path.
/// CLOSED set: a purchase control, a nudge carrying its line, or nothing.
/// </summary>
public abstract record PlanWallEnding
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so these three cases stay the
    /// whole set and Match stays exhaustive.
    /// </summary>
    private PlanWallEnding()
    {
    }

    public sealed record PurchaseControl : PlanWallEnding
    {
        /// <summary>
        /// Carries no data, so one shared instance serves every use.
        /// </summary>
        public static readonly PurchaseControl Instance = new();

        public override T Match<T>(
            Func<PurchaseControl, T> purchaseControl,
            Func<NudgeLine, T> nudgeLine,
            Func<Nothing, T> nothing) => purchaseControl(this);
    }

    public sealed record NudgeLine(string Line) : PlanWallEnding
    {
        public override T Match<T>(
            Func<PurchaseControl, T> purchaseControl,
            Func<NudgeLine, T> nudgeLine,
            Func<Nothing, T> nothing) => nudgeLine(this);
    }

    public sealed record Nothing : PlanWallEnding
    {
        public static readonly Nothing Instance = new();

        public override T Match<T>(
            Func<PurchaseControl, T> purchaseControl,
            Func<NudgeLine, T> nudgeLine,
            Func<Nothing, T> nothing) => nothing(this);
    }

    /// <summary>
    /// Callers supply all three handlers, and each case's override invokes only its own.
    /// </summary>
    public abstract T Match<T>(
        Func<PurchaseControl, T> purchaseControl,
        Func<NudgeLine, T> nudgeLine,
        Func<Nothing, T> nothing);
}
