/*
 * Immutable record holding a title and detail text, compared by value.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumGovernedPresentedGatedSurface(
    string Title,
    string Detail);
