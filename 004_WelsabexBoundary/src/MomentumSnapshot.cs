namespace Welsabex.Boundary;

public sealed record MomentumSnapshot
{
    /// <summary>
    /// Both parts are required, so object initializers must set each one.
    /// </summary>
    public required BoardSnapshot Board { get; init; }

    public required MomentumProjection Momentum { get; init; }
}
