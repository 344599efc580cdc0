/*
 * Immutable records carry display data: a card pairs a projection with its stalled label, plus
 * legend texts and banner content.
 */
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record MomentumPressureCard(
    MomentumPressureProjection Projection,
    string StalledVisibleLabel);

public sealed record MomentumLegend(
    string Active,
    string Stalled,
    string Done,
    string AccessibilityLabel);

/// <summary>
/// Tone colours are passed as string keys, not as colour values.
/// </summary>
public sealed record MomentumBanner(
    MomentumBannerIcon Icon,
    string Text,
    string ToneForegroundKey,
    string ToneWashKey);
