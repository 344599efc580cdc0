/*
 * Two-string record; instances with identical Title and Detail compare equal.
 */
namespace Welsabex.App.Shell;

public sealed record MomentumRibbonHeader(
    string Title,
    string Detail);
