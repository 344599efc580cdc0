/*
 * Immutable record pairing title and detail text with one presented list.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumGovernedPresentedSection(
    string Title,
    string Detail,
    MomentumGovernedPresentedList List);
