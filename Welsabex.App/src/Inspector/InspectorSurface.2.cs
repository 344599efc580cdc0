using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using OsWindow = global::Microsoft.UI.Windowing.OverlappedPresenter;
using Collections = System.Collections.Generic;
using SharedApi = Welsabex.SharedApi;
using AppShell = Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.Inspector;

/// <summary>
/// The two faces a task can wear: the pane a peek raises, and the stage it grows into.
/// </summary>
internal enum InspectorSurface
{
    /// <summary>
    /// The pane a peek raises.
    /// </summary>
    Pane,
    /// <summary>
    /// The larger stage the pane grows into.
    /// </summary>
    Expanded,
}
