/*
 * Holds IsEnabled, a static readonly flag set to false at load.
 */
namespace Welsabex.App.Shell;


public static class MomentumGovernedWire
{
    public static readonly bool IsEnabled = false;
}
