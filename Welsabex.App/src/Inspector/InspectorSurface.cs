/*
 * Names the two forms the inspector takes: Pane and Expanded.
 */
namespace Welsabex.App.Inspector;

internal enum InspectorSurface
{
    Pane,
    Expanded,
}
