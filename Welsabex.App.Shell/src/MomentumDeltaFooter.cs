/*
 * Immutable positional record carrying four display strings, compared by value rather than
 * reference.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumDeltaFooter(
    string Summary,
    string CauseSummary,
    string ToneForegroundKey,
    string AssumptionsAwaitingCallLabel);
