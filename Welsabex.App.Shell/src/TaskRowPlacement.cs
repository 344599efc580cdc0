using System;
using System.Collections.Immutable;
using System.Linq;

namespace Welsabex.App.Shell;

/// <summary>
/// A wrapped task row: where each group sits and how many lines the row takes. Groups sit on
/// one line when everything fits and wrap otherwise; the status message shares the first line
/// when it fits there and takes a line of its own when it doesn't.
/// </summary>
public sealed record TaskRowPlacement(
    ImmutableArray<TaskRowSlot> Left,
    ImmutableArray<TaskRowSlot> Machines,
    ImmutableArray<TaskRowSlot> Right,
    int Lines,
    TaskRowSlot? Message = null);

public static class TaskRowLayout
{
    /// <summary>
    /// The air between two groups sharing a line.
    /// </summary>
    public const double GroupSpacing = 24;
    public const double ChipSpacing = 8;

    /// <summary>
    /// Places the groups within <paramref name="available" />, then the message, if it has a
    /// width, beside the first line's left groups or on a line of its own.
    /// </summary>
    public static TaskRowPlacement Place(
        ImmutableArray<double> left,
        ImmutableArray<double> machines,
        ImmutableArray<double> right,
        double available,
        double message = 0)
    {
        var controls = PlaceControls(left, machines, right, available);

        if (message <= 0)
            return controls;

        // Beside the left groups on the first line when it ends before the first machine or
        // right slot on that line; otherwise on a new line below everything else.
        var groupsBeside = FirstLineEnd(left, controls.Left);
        if (groupsBeside > 0)
            groupsBeside += GroupSpacing;

        var lineRoom = controls.Machines.Concat(controls.Right)
            .Where(slot => slot.Line == 0)
            .Select(slot => slot.X)
            .DefaultIfEmpty(available + GroupSpacing)
            .Min();

        // For example, left ends at 100, giving 124; a 200-wide message needs 124 + 200 + 24 =
        // 348, which fits before a right slot at 400.
        return groupsBeside + message + GroupSpacing <= lineRoom
            ? controls with { Message = new TaskRowSlot(groupsBeside, 0), Lines = Math.Max(controls.Lines, 1) }
            : controls with { Message = new TaskRowSlot(0, controls.Lines), Lines = controls.Lines + 1 };
    }

    /// <summary>
    /// Expects slots to line up with widths by index.
    /// </summary>
    private static double FirstLineEnd(ImmutableArray<double> widths, ImmutableArray<TaskRowSlot> slots)
    {
        var end = 0.0;
        for (var index = 0; index < widths.Length; index++)
            if (slots[index].Line == 0)
                end = Math.Max(end, slots[index].X + widths[index]);

        return end;
    }

    private static TaskRowPlacement PlaceControls(
        ImmutableArray<double> left,
        ImmutableArray<double> machines,
        ImmutableArray<double> right,
        double available)
    {
        var leftWidth = Width(left, GroupSpacing);
        var machineWidth = Width(machines, ChipSpacing);
        var rightWidth = Width(right, GroupSpacing);

        // Everything on one line; the machines sit just before the right group.
        if (Together(Together(leftWidth, machineWidth), rightWidth) <= available)
        {
            // The right edge for the machines, one GroupSpacing short of the right group when both
            // exist.
            var centre = available - rightWidth - (rightWidth > 0 && machineWidth > 0 ? GroupSpacing : 0);
            return new TaskRowPlacement(
                Run(left, GroupSpacing, 0),
                Run(machines, ChipSpacing, centre - machineWidth),
                Run(right, GroupSpacing, available - rightWidth),
                Lines: left.Length + machines.Length + right.Length > 0 ? 1 : 0);
        }

        // Left and right still share the first line; only the machines wrap onto the lines below.
        if (Together(leftWidth, rightWidth) <= available)
        {
            var rowLine = left.Length + right.Length > 0 ? 1 : 0;
            var (moved, movedLines) = Flow(machines, ChipSpacing, rowLine, available);
            return new TaskRowPlacement(
                Run(left, GroupSpacing, 0),
                moved,
                Run(right, GroupSpacing, available - rightWidth),
                movedLines);
        }

        var (direction, lastLine) = Flow(left, GroupSpacing, 0, available);

        // A right group that fits on one line is right-aligned on the line after the left groups;
        // otherwise it wraps like them.
        var (choice, controlLine) = rightWidth <= available
            ? (Run(right, GroupSpacing, available - rightWidth, lastLine),
               lastLine + (right.IsEmpty ? 0 : 1))
            : Flow(right, GroupSpacing, lastLine, available);
        var (moving, movedEnd) = Flow(machines, ChipSpacing, controlLine, available);

        return new TaskRowPlacement(direction, moving, choice, movedEnd);
    }

    /// <summary>
    /// Spacing is added only when both sides have width.
    /// </summary>
    private static double Together(double first, double second) =>
        first + second + (first > 0 && second > 0 ? GroupSpacing : 0);

    /// <summary>
    /// For example, [40, 60] with spacing 8 is 108; empty is 0.
    /// </summary>
    private static double Width(ImmutableArray<double> widths, double spacing) =>
        widths.IsEmpty ? 0 : widths.Sum() + spacing * (widths.Length - 1);

    private static ImmutableArray<TaskRowSlot> Run(ImmutableArray<double> widths, double spacing, double x, int line = 0)
    {
        var slots = ImmutableArray.CreateBuilder<TaskRowSlot>(widths.Length);

        foreach (var width in widths)
        {
            slots.Add(new TaskRowSlot(x, line));
            x += width + spacing;
        }

        return slots.MoveToImmutable();
    }

    private static (ImmutableArray<TaskRowSlot>, int) Flow(
        ImmutableArray<double> widths,
        double spacing,
        int line,
        double available)
    {
        // An empty group adds no lines and leaves the line count unchanged.
        if (widths.IsEmpty)
            return ([], line);

        var slots = ImmutableArray.CreateBuilder<TaskRowSlot>(widths.Length);
        var x = 0.0;

        foreach (var width in widths)
        {
            // Wraps only after something is already on the line, so an item wider than available
            // still gets a line of its own.
            if (x > 0 && x + width > available)
            {
                line++;
                x = 0;
            }

            slots.Add(new TaskRowSlot(x, line));
            x += width + spacing;
        }

        // The count of lines used so far, one past the last line index.
        return (slots.MoveToImmutable(), line + 1);
    }
}
