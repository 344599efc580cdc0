/*
 * Pairs a board snapshot with its momentum pressure projection; both required.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

public sealed record MomentumPressureSnapshot
{
    public required BoardSnapshot Board { get; init; }
    public required MomentumPressureProjection Pressure { get; init; }
}
