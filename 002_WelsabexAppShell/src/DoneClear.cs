namespace Welsabex.App.Shell;

/// <summary>
/// Whether the Done column's next clear plays the celebration: armed when the person asked for the
/// clear, played by the render that removes the cards, and stood down after.
/// </summary>
public readonly record struct DoneClearPriming(bool IsArmed, bool Expected)
{
    /// <summary>Nothing armed.</summary>
    public static DoneClearPriming Down => default;

    /// <summary>Armed by the clear; <paramref name="expected"/> says the board is known to answer it.</summary>
    public DoneClearPriming Primed(bool expected) => new(true, expected);

    public DoneClearPriming StoodDown() => Down;

    /// <summary>
    /// A render removing <paramref name="leaving"/> done cards: it plays when armed and the clear was
    /// expected, and it spends the priming. A render that removes nothing keeps it.
    /// </summary>
    public (DoneClearPriming Next, bool Plays) Rendered(int leaving, bool expected) =>
        leaving <= 0 ? (this, false) : (Down, IsArmed && (Expected || expected));
}

/// <summary>One confetti piece of a burst: its size, ink, how far it flies and how it turns.</summary>
public sealed record ConfettiPiece(
    double Width,
    double Height,
    ConfettiInk Ink,
    double OffsetX,
    double OffsetY,
    double InitialRotationDegrees,
    double FinalRotationDegrees);

/// <summary>The Done clear's celebration: which cards fly one by one, and the confetti of each burst.</summary>
public static class DoneClearCelebration
{
    /// <summary>At most this many cards leave one after another; the rest leave together.</summary>
    public const int MostStaggered = 5;

    public static readonly TimeSpan BetweenItems = TimeSpan.FromMilliseconds(70);

    public static readonly TimeSpan ItemFade = TimeSpan.FromMilliseconds(280);

    public static readonly TimeSpan PieceFlight = TimeSpan.FromMilliseconds(900);

    /// <summary>The cards that leave one by one, in order, and those that leave together after them.</summary>
    public static (IReadOnlyList<string> Staggered, IReadOnlyList<string> Tail) Plan(IReadOnlyList<string> cardIds)
    {
        ArgumentNullException.ThrowIfNull(cardIds);
        return ([.. cardIds.Take(MostStaggered)], [.. cardIds.Skip(MostStaggered)]);
    }

    /// <summary>
    /// <paramref name="intensity"/> pieces thrown out in a ring from one point; the same seed always
    /// gives the same burst.
    /// </summary>
    public static IReadOnlyList<ConfettiPiece> Pieces(int intensity, int seed)
    {
        var random = new Random(seed);
        var inks = Enum.GetValues<ConfettiInk>();
        var pieces = new List<ConfettiPiece>(Math.Max(0, intensity));
        for (var index = 0; index < intensity; index++)
        {
            var angle = (index + random.NextDouble() * 0.6) / intensity * 2 * Math.PI;
            var distance = 40 + random.NextDouble() * 70;
            var turn = random.NextDouble() * 360;
            pieces.Add(new ConfettiPiece(
                Width: 6 + random.NextDouble() * 4,
                Height: 3 + random.NextDouble() * 3,
                Ink: inks[index % inks.Length],
                OffsetX: Math.Cos(angle) * distance,
                OffsetY: Math.Sin(angle) * distance - 20,
                InitialRotationDegrees: turn,
                FinalRotationDegrees: turn + (random.Next(2) == 0 ? -1 : 1) * (180 + random.NextDouble() * 360)));
        }

        return pieces;
    }
}
