/*
 * Same shape as MomentumRibbonHeader, but a distinct record type, so the two never compare equal.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumSectionHeader(
    string Title,
    string Detail);
