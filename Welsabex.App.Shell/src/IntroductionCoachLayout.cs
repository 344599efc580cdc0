using System.Drawing;

namespace Welsabex.App.Shell;

/// <summary>
/// Where the introduction spotlight's lit window and coach card go in the content area, in
/// container coordinates. The card sits beside its target, on the first side with room (right,
/// left, below, above), and is always kept inside the container's margin.
/// </summary>
public static class IntroductionCoachLayout
{
    /// <summary>The card's distance from the container's edges.</summary>
    public const float Margin = 24;

    /// <summary>The gap between the lit window and the card.</summary>
    public const float Gap = 16;

    /// <summary>The air the lit window leaves around its target.</summary>
    public const float AirGap = 6;

    /// <summary>
    /// The lit window around <paramref name="target"/>: the target with its air gap, which may
    /// overhang the container. Null when there is no target or none of it is in the container.
    /// </summary>
    public static RectangleF? VisibleSpotlightFrame(RectangleF? target, SizeF container)
    {
        if (target is not { Width: > 0, Height: > 0 } found)
            return null;
        var frame = RectangleF.Inflate(found, AirGap, AirGap);
        return frame.IntersectsWith(new RectangleF(PointF.Empty, container)) ? frame : null;
    }

    public static double MaxCardHeight(SizeF container) => Math.Max(0, container.Height - 2 * Margin);

    /// <summary>The card's top-left corner: beside the lit window, or centred without one.</summary>
    public static PointF CardOrigin(SizeF container, SizeF card, RectangleF? target)
    {
        if (target is not { } lit)
            return Inside(container, card, (container.Width - card.Width) / 2, (container.Height - card.Height) / 2);

        if (lit.Right + Gap + card.Width <= container.Width - Margin)
            return Inside(container, card, lit.Right + Gap, lit.Top);
        if (lit.Left - Gap - card.Width >= Margin)
            return Inside(container, card, lit.Left - Gap - card.Width, lit.Top);
        if (lit.Bottom + Gap + card.Height <= container.Height - Margin)
            return Inside(container, card, lit.Left, lit.Bottom + Gap);
        if (lit.Top - Gap - card.Height >= Margin)
            return Inside(container, card, lit.Left, lit.Top - Gap - card.Height);
        // No side has room: the bottom-right corner, over the page rather than off it.
        return Inside(container, card, container.Width, container.Height);
    }

    /// <summary>The restore control's corner: the container's top right.</summary>
    public static PointF RestoreControlOrigin(SizeF container, float cardWidth) =>
        new(Math.Max(Margin, container.Width - Margin - cardWidth), Margin);

    private static PointF Inside(SizeF container, SizeF card, float x, float y) =>
        new(Clamp(x, Margin, container.Width - Margin - card.Width), Clamp(y, Margin, container.Height - Margin - card.Height));

    /// <summary>A card larger than the room left starts at the low edge.</summary>
    private static float Clamp(float value, float low, float high) => Math.Max(low, Math.Min(value, high));
}
