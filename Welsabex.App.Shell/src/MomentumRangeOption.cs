/*
 * Immutable record pairing a MomentumTimeRange with its display title and a selection flag.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record MomentumRangeOption(
    MomentumTimeRange Range,
    string Title,
    bool IsSelected);
