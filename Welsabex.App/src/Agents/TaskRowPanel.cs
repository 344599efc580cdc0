/*
 * Lays out a task row as left children, an optional message, machine chips and right children,
 * wrapping them onto lines. Measure and arrange both take only the visible children and pass their
 * desired widths to TaskRowLayout.Place. Each line is then sized to its tallest child, and the
 * lines are stacked with a fixed gap. Each child is centered vertically within its line.
 */
using System.Collections.Immutable;
using System.Linq;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Welsabex.App.Agents;

internal sealed class TaskRowPanel : Panel {
    private const double LineSpacing = 8;
    /// <summary>
    /// The left and right groups are fixed at construction; the message and chips are inserted
    /// between them in Children.
    /// </summary>
    private readonly FrameworkElement[] _left, _right;
    private FrameworkElement? _message;
    private readonly List<FrameworkElement> _machines = [];

    internal TaskRowPanel(FrameworkElement[] left, FrameworkElement[] right) {
        _left = left;
        _right = right;
        foreach (var child in left.Concat(right)) Children.Add(child);
    }

    internal void SetMessage(FrameworkElement message) {
        _message = message;
        // Inserting at the left group's length puts the message directly after the left children.
        Children.Insert(_left.Length, message);
        InvalidateMeasure();
    }

    internal void SetMachines(IEnumerable<FrameworkElement> chips) {
        foreach (var old in _machines) Children.Remove(old);
        _machines.Clear();
        _machines.AddRange(chips);
        // Chips go after the left children and after the message if one is set, keeping Children
        // ordered left, message, machines, right; with 3 left children and a message, the first
        // chip lands at index 4.
        for (var i = 0; i < _machines.Count; i++) Children.Insert(_left.Length + (_message == null ? 0 : 1) + i, _machines[i]);
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size availableSize) {
        // Every child, hidden ones included, is measured with unbounded space, so its DesiredSize
        // is its natural size, which Place then works from.
        foreach (UIElement child in Children) child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var (left, machines, right) = Visible();
        // With unbounded width, the row asks for each visible child's width plus 24; the message
        // width is not part of that sum.
        var width = double.IsInfinity(availableSize.Width)
            ? left.Concat(machines).Concat(right).Sum(child => child.DesiredSize.Width + 24)
            : availableSize.Width;
        var heights = Place((left, machines, right), width, MessageWidth).Heights;
        // The height is the sum of the line heights plus 8 between lines, so lines of 20 and 30
        // give 58.
        return new(width, heights.Sum() + LineSpacing * Math.Max(0, heights.Length - 1));
    }

    protected override Size ArrangeOverride(Size finalSize) {
        var (left, machines, right) = Visible();
        var (placement, lineHeights) = Place((left, machines, right), finalSize.Width, MessageWidth);
        var tops = new double[lineHeights.Length];
        // Each top is the previous top plus that line's height and the gap; tops[0] stays 0.
        for (var i = 1; i < tops.Length; i++) tops[i] = tops[i - 1] + lineHeights[i - 1] + LineSpacing;
        Arrange(left, placement.Left, tops, lineHeights);
        Arrange(machines, placement.Machines, tops, lineHeights);
        Arrange(right, placement.Right, tops, lineHeights);
        // The message is centered in its slot's line; without a slot it is arranged into an empty
        // rect at the origin.
        if (_message is { } message) message.Arrange(placement.Message is { } slot ? new(new(slot.X, tops[slot.Line] + (lineHeights[slot.Line] - message.DesiredSize.Height) / 2), message.DesiredSize) : new Rect(0, 0, 0, 0));
        return new(finalSize.Width, lineHeights.Sum() + LineSpacing * Math.Max(0, lineHeights.Length - 1));
    }

    private double MessageWidth => _message?.Visibility == Visibility.Visible ? _message.DesiredSize.Width : 0;

    /// Only the visible children of each group take part in the layout.
    private (List<FrameworkElement> Left, List<FrameworkElement> Machines, List<FrameworkElement> Right) Visible() {
        static List<FrameworkElement> Of(IEnumerable<FrameworkElement> children) => [.. children.Where(child => child.Visibility == Visibility.Visible)];
        return (Of(_left), Of(_machines), Of(_right));
    }

    /// Asks the shared model, handing it desired widths and nothing from the tree.
    private (TaskRowPlacement Placement, double[] Heights) Place(
        (List<FrameworkElement> Left, List<FrameworkElement> Machines, List<FrameworkElement> Right) groups,
        double width, double message) {
        var placement = TaskRowLayout.Place(Widths(groups.Left), Widths(groups.Machines), Widths(groups.Right), width, message);
        // Heights start at zero, so a line holding no child stays 0 tall.
        var heights = new double[placement.Lines];
        Heights(groups.Left, placement.Left, heights);
        Heights(groups.Machines, placement.Machines, heights);
        Heights(groups.Right, placement.Right, heights);
        // The message's height counts towards its line only when the layout gave it a slot.
        if (_message != null && placement.Message is { } slot) heights[slot.Line] = Math.Max(heights[slot.Line], _message.DesiredSize.Height);
        return (placement, heights);
    }

    private static void Arrange(IReadOnlyList<FrameworkElement> children, ImmutableArray<TaskRowSlot> slots, double[] tops, double[] lineHeights) {
        for (var i = 0; i < children.Count; i++) {
            var size = children[i].DesiredSize;
            // Slots pair with children by index, so the layout must return one slot per width, in
            // the order the widths were passed.
            var slot = slots[i];
            children[i].Arrange(new(new(slot.X, tops[slot.Line] + (lineHeights[slot.Line] - size.Height) / 2), size));
        }
    }

    /// Each child's desired width, in the exact order it was handed over.
    internal static ImmutableArray<double> Widths(List<FrameworkElement> children)
        => [.. children.Select(child => child.DesiredSize.Width)];

    /// Each line is as tall as its tallest child.
    private static void Heights(List<FrameworkElement> children, ImmutableArray<TaskRowSlot> slots, double[] heights) {
        for (var i = 0; i < children.Count; i++) heights[slots[i].Line] = Math.Max(heights[slots[i].Line], children[i].DesiredSize.Height);
    }
}
