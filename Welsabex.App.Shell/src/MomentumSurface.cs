using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// Priorities' Momentum surface: content, or a wall carrying the plan-neutral affordance.
/// CLOSED set by shape: armed plus no eligible plan is the only wall.
/// </summary>
public abstract record MomentumSurface
{
    /// <summary>
    /// Private constructor closes the set to Content and Wall.
    /// </summary>
    private MomentumSurface()
    {
    }

    public sealed record Content : MomentumSurface
    {
        public static readonly Content Instance = new();

        public override T Match<T>(
            Func<Content, T> content,
            Func<Wall, T> wall) => content(this);
    }

    public sealed record Wall(UpgradeAffordance Affordance) : MomentumSurface
    {
        public override T Match<T>(
            Func<Content, T> content,
            Func<Wall, T> wall) => wall(this);
    }

    public abstract T Match<T>(
        Func<Content, T> content,
        Func<Wall, T> wall);

    public bool IsWalled => this is Wall;

    /// <summary>
    /// Null exactly when the surface is Content.
    /// </summary>
    public UpgradeAffordance? WallAffordance => this is Wall w ? w.Affordance : null;
}

/// <summary>Resolves Momentum's surface from entitlement truth and implementation arming.</summary>
public static class MomentumGate
{
    /// <summary>
    /// Kill switch for the Momentum wall. OFF while the Momentum nudge is disarmed; when armed,
    /// no eligible plan walls Momentum with the plan-neutral affordance.
    /// </summary>
    public static readonly bool IsArmed = false;

    /// <summary>
    /// These texts are fixed; only the wall message varies with the container.
    /// </summary>
    public const string WallActionTitle = "See Team";
    public const string BehindTheWallLine =
        "Team adds Momentum: tasks blocking you, tasks you're blocking, and team pressure.";
    public const string HeldBackClause = "Momentum needs the Team plan";

    public static MomentumSurface Surface(UpgradeAffordance affordance, bool armed)
    {
        // Checked before arming, so a null affordance throws even when unarmed.
        ArgumentNullException.ThrowIfNull(affordance);
        // Unarmed always yields Content. When armed, only the none case escapes the wall, and
        // purchase and nudge both wall with the affordance value.
        return !armed
            ? MomentumSurface.Content.Instance
            : affordance.Match<MomentumSurface>(
                none: _ => MomentumSurface.Content.Instance,
                purchase: value => new MomentumSurface.Wall(value),
                nudge: value => new MomentumSurface.Wall(value));
    }

    public static string WallMessage(PlanContainer container) =>
        ContainerUpsell.GateMessage(HeldBackClause, container);

    private static (PlanContainer Container, MomentumSurface Surface) Resolve(ShellState state, bool armed)
    {
        ArgumentNullException.ThrowIfNull(state);
        // The container is resolved once, so WallFor's message and surface describe the same
        // project.
        var container = PlanContainer.ForActiveProject(state);
        var affordance = ContainerUpsell.Affordance(container);
        return (container, Surface(affordance, armed));
    }

    public static MomentumSurface SurfaceForActiveProject(ShellState state, bool armed) =>
        Resolve(state, armed).Surface;

    /// <summary>
    /// Momentum's own-feature wall for the ACTIVE container. The wall MESSAGE is the held-back
    /// clause for that container (WallMessage). A BEHIND-THE-WALL LINE is carried separately from
    /// the ending. The ending is the wall affordance's own data. No wall yields null.
    /// </summary>
    public static MomentumWall? WallFor(ShellState state, bool armed)
    {
        var (container, surface) = Resolve(state, armed);
        var affordance = surface.WallAffordance;
        // A Content surface has no affordance, so no wall is returned.
        return affordance == null
            ? null
            : new MomentumWall(WallMessage(container), BehindTheWallLine, WallActionTitle, affordance.WallEnding);
    }
}

public sealed record MomentumWall(
    string Message,
    string BehindTheWallLine,
    string ActionTitle,
    PlanWallEnding Ending);
