namespace Welsabex.App.Shell;

/// <summary>
/// Whether the Done-clear celebration may play: armed while the board's holder expects a clear,
/// played once by the render that carries the cleared cards away, and stood down by any render
/// that no longer expects it.
/// </summary>
public sealed record DoneClearPriming(bool IsArmed)
{
    public static DoneClearPriming Down { get; } = new(false);

    public DoneClearPriming Primed(bool expected) => expected ? new(true) : Down;

    public DoneClearPriming StoodDown() => Down;

    /// <summary>
    /// A render with cards collected while armed, and still expected, plays and stands down; one
    /// still waiting for the clear to land (nothing collected) stays armed; an unexpected one
    /// stands down without playing.
    /// </summary>
    public DoneClearRender Rendered(int collected, bool expected) =>
        !expected || !IsArmed ? new(Down, false)
            : collected > 0 ? new(Down, true)
            : new(this, false);
}

public sealed record DoneClearRender(DoneClearPriming Next, bool Plays);

/// <summary>The order the cleared cards leave in: the first few one after another, the rest together.</summary>
public sealed record DoneClearPlan(IReadOnlyList<string> Staggered, IReadOnlyList<string> Tail);

/// <summary>One piece of confetti: its size and ink, where it flies to from the burst's centre, and its turn.</summary>
public sealed record ConfettiPiece(
    double Width,
    double Height,
    ConfettiInk Ink,
    double OffsetX,
    double OffsetY,
    double InitialRotationDegrees,
    double FinalRotationDegrees);

/// <summary>The Done-clear celebration's timing and confetti.</summary>
public static class DoneClearCelebration
{
    /// <summary>How many cards leave one after another before the rest go together.</summary>
    public const int MaxStaggered = 5;

    public static TimeSpan BetweenItems { get; } = TimeSpan.FromMilliseconds(90);

    public static TimeSpan ItemFade { get; } = TimeSpan.FromMilliseconds(320);

    public static TimeSpan PieceFlight { get; } = TimeSpan.FromMilliseconds(900);

    public static DoneClearPlan Plan(IReadOnlyList<string> cardIds)
    {
        ArgumentNullException.ThrowIfNull(cardIds);
        return new DoneClearPlan([.. cardIds.Take(MaxStaggered)], [.. cardIds.Skip(MaxStaggered)]);
    }

    /// <summary>
    /// <paramref name="intensity"/> pieces fanned upwards, the same for the same seed, taking the
    /// inks in turn.
    /// </summary>
    public static IReadOnlyList<ConfettiPiece> Pieces(int intensity, int seed)
    {
        Random random = new(seed);
        var inks = Enum.GetValues<ConfettiInk>();
        List<ConfettiPiece> pieces = new(Math.Max(0, intensity));
        for (var i = 0; i < intensity; i++)
        {
            // Between 20 and 160 degrees above the horizontal, 50 to 140 pixels out.
            var angle = (200 + random.NextDouble() * 140) * Math.PI / 180;
            var distance = 50 + random.NextDouble() * 90;
            var turn = random.NextDouble() * 360;
            var spin = (random.Next(2) == 0 ? -1 : 1) * (180 + random.NextDouble() * 360);
            pieces.Add(new ConfettiPiece(
                6 + random.NextDouble() * 4,
                3 + random.NextDouble() * 3,
                inks[(seed + i) % inks.Length],
                Math.Cos(angle) * distance,
                Math.Sin(angle) * distance,
                turn,
                turn + spin));
        }

        return pieces;
    }
}
