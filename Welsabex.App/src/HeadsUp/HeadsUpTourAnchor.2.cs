/*
 * Declares a three-valued enum and nothing else; the members take the default values 0, 1 and 2 in
 * declaration order.
 */
using Timer = System.Timers.Timer;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using WinRT.Interop;
using SharedApi = Welsabex.SharedApi;
using AppShell = Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.HeadsUp;

/// <summary>
/// What the heads-up tour is pointing at.
/// </summary>
internal enum HeadsUpTourAnchor
{
    /// <summary>
    /// Context comes first, so it is value 0 and is what default(HeadsUpTourAnchor) gives.
    /// </summary>
    Context,
    CreateToUnblock,
    ClearBlocker,
}
