using System;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace Welsabex.App.Agents;

/// <summary>
/// Lays its visible children out in one row. Other children take their desired width, and Primary and Secondary
/// share the width that is left. Measuring and arranging both live here so they read the same shares.
/// </summary>
internal sealed class AgentLinePanel : Panel
{
    /// <summary>The widths Primary and Secondary were given at the last measure.</summary>
    private double _primaryWidth;
    private double _secondaryWidth;

    internal FrameworkElement Primary { get; init; } = null!;

    internal FrameworkElement Secondary { get; init; } = null!;

    /// <summary>The gap between neighbouring children, so the width it measures is the width it arranges in.</summary>
    internal double Spacing { get; init; } = 5;

    protected override Size MeasureOverride(Size availableSize)
    {
        List<UIElement> visible = Visible();
        double headWidth = 0.0;
        double primaryMeasured = 0, secondaryMeasured = 0;
        double high = 0.0;
        foreach (UIElement child in visible)
        {
            // Infinite width gives each child its natural width, which feeds the share below.
            child.Measure(new Size(double.PositiveInfinity, availableSize.Height));
            high = Math.Max(high, child.DesiredSize.Height);
            if (child == Primary)
            {
                primaryMeasured = child.DesiredSize.Width;
            }
            else if (child == Secondary)
            {
                secondaryMeasured = child.DesiredSize.Width;
            }
            else
            {
                headWidth += child.DesiredSize.Width;
            }
        }
        // The number of gaps is one less than the number of visible children, with none for zero
        // or one. For example, four visible children at Spacing 5 give 15.
        double gaps = Math.Max(0, visible.Count - 1) * Spacing;
        // With unbounded width there is nothing to share, so Primary and Secondary keep their
        // natural widths.
        if (!double.IsInfinity(availableSize.Width))
        {
            // Primary and Secondary share what the other children and the gaps leave.
            (double primary, double secondary) = AgentBoardChrome.Share(
                availableSize.Width - headWidth - gaps, primaryMeasured, secondaryMeasured);
            // Stored so ArrangeOverride places them at exactly these widths.
            _primaryWidth = primary;
            _secondaryWidth = secondary;
        }
        else
        {
            _primaryWidth = primaryMeasured;
            _secondaryWidth = secondaryMeasured;
        }

        // Primary is measured again at its shared width, so its desired height reflects that
        // width. The visibility check matches the filter in Visible.
        if (Primary?.Visibility == Visibility.Visible)
        {
            Primary.Measure(new Size(_primaryWidth, availableSize.Height));
            high = Math.Max(high, Primary.DesiredSize.Height);
        }
        if (Secondary?.Visibility == Visibility.Visible)
        {
            Secondary.Measure(new Size(_secondaryWidth, availableSize.Height));
            high = Math.Max(high, Secondary.DesiredSize.Height);
        }
        // The desired height is that of the tallest visible child.
        return new Size(headWidth + gaps + _primaryWidth + _secondaryWidth, high);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0.0;
        foreach (UIElement child in Visible())
        {
            // Primary and Secondary use the stored shares. Every other child uses its natural
            // width.
            double width = child == Primary ? _primaryWidth
                : child == Secondary ? _secondaryWidth : child.DesiredSize.Width;
            // Each child is centred vertically. The top is clamped at 0 when a child is taller
            // than the row.
            double top = Math.Max(0, (finalSize.Height - child.DesiredSize.Height) / 2);
            child.Arrange(new Windows.Foundation.Rect(x, top, width, child.DesiredSize.Height));
            x += width + Spacing;
        }
        return finalSize;
    }

    private List<UIElement> Visible() => Children.Where(child => child.Visibility == Visibility.Visible).ToList();
}
