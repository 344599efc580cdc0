namespace Welsabex.App.HeadsUp;

/// <summary>The FTUE balloon's anchor points on the sample task.</summary>
internal enum HeadsUpTourAnchor
{
    /// <summary>
    /// Each member names one point on the sample task that the balloon can attach to.
    /// </summary>
    Context,
    CreateToUnblock,
    ClearBlocker,
}
