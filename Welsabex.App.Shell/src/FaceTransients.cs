using System.Collections.Generic;
using System.Collections.Immutable;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The brief face at an instant, assembled for each redraw: its own sprint surface, the picker echo beside it, the open drawer's rows, the machines, the brief read, and the surface's UI state.</summary>
public sealed record SurfaceBrief(SprintSurface Board, SprintPickEcho Picker, ImmutableArray<TechDebtRow>? Drawer, IReadOnlyList<AgentMachineChip> Machines, BriefRead Brief, BoardSurfaceUi Ui);

/// <summary>An overlay the face has shown.</summary>
public sealed class ShownOverlay
{
    /// <summary>
    /// Internal, so only this assembly can issue the token; outside code cannot claim an overlay
    /// was shown.
    /// </summary>
    internal ShownOverlay(ShellOverlay value)
    {
        Value = value;
    }

    /// <summary>The overlay this token proves was drawn.</summary>
    public ShellOverlay Value { get; }
}
