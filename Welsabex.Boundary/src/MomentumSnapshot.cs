namespace Welsabex.Boundary;

public sealed record MomentumSnapshot
{
    /// <summary>
    /// The board is required. Exactly one of the legacy <see cref="Momentum"/> section and the
    /// <see cref="Governed"/> one is set.
    /// </summary>
    public required BoardSnapshot Board { get; init; }

    public MomentumProjection? Momentum { get; init; }

    public MomentumGovernedProjection? Governed { get; init; }
}
