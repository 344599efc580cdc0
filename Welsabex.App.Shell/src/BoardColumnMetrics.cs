namespace Welsabex.App.Shell;

/// <summary>
/// How wide the board's lane columns are: together they fill the visible strip, and none is
/// narrower than its resting width, so the strip scrolls sideways only when more lanes exist
/// than fit.
/// </summary>
public static class BoardColumnMetrics
{
    /// <summary>A column's resting width, the width it is built with.</summary>
    public const double MinWidth = 286;

    /// <summary>The gap between two columns (the strip's spacing).</summary>
    public const double Spacing = 16;

    public static double ColumnWidth(double available, int count)
    {
        // Before the first layout pass the strip has no width; the columns keep their resting
        // width until it has one.
        if (count <= 0 || !double.IsFinite(available))
            return MinWidth;
        return Math.Max(MinWidth, (available - Spacing * (count - 1)) / count);
    }
}
