/*
 * Immutable record pairing a Title with Detail text; equal only when both strings match.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumEmptyState(
    string Title,
    string Detail);
