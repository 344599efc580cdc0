/*
 * Builds an overlay sheet that hosts a task detail view, with an action notice mounted inside it,
 * in a fixed-width grid. Render stores the answer callback and pushes the presentation into both
 * views. A close request from the detail answers through that callback with a cancelled answer.
 */
using Welsabex.App.Overlay;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Agents;

internal sealed class AgentTaskSheetView : IOverlaySheet<AgentTaskSheetPresentation> {
    private const double Width = 474;
    private readonly Grid _root;
    private Action<OverlayAnswer>? _answer;

    internal AgentTaskSheetView(AgentBoardInk ink) {
        Detail = new(ink, AgentDetailHost.Sheet);
        // _answer is set only by Render, so a close request before the first Render answers
        // nothing.
        Detail.CloseRequested += () => _answer?.Invoke(OverlayAnswer.Cancelled.Instance);
        Notice = new(ink, "AgentActionNotice");
        Notice.Root.Margin = new(0, 16, 0, 0);
        Detail.MountNotice(Notice.Root);
        Detail.ActionLeftWithFocus += Notice.FocusDismiss;
        // After the notice is dismissed, focus returns to the detail's close control, reporting
        // false when there is none.
        Notice.FocusAfterDismiss = how => Detail.Close?.Focus(how) ?? false;
        _root = new Grid { Width = Width, MinHeight = 450, MaxHeight = 760 };
        _root.Children.Add(Detail.Root);
    }

    internal AgentTaskDetailView Detail { get; }
    internal AgentActionNoticeView Notice { get; }

    public FrameworkElement Root => _root;
    public Control? InitialFocus => Detail.Close;

    public void Render(AgentTaskSheetPresentation presentation, Action<OverlayAnswer>? answer) {
        ArgumentNullException.ThrowIfNull(presentation);
        _answer = answer;
        // The accessible name falls back to a fixed message when the presentation carries no
        // detail.
        AutomationProperties.SetName(_root, presentation.Detail?.Title ?? "This task is no longer available.");
        Notice.Update(presentation.Notice);
        Detail.Update(presentation.Detail);
        Detail.UpdateAction(presentation.Action);
    }
}
