using System.Drawing;
using Microsoft.UI.Xaml;
using Welsabex.App.HeadsUp;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App;

// The introduction tour's spotlight: where each coach target stands in the window.
internal sealed partial class MainWindow
{
    private void JoinIntroduction()
    {
        _spotlight.UseTargetElements(TargetElement);
        _spotlight.UseTargets(TargetFrame);
        _spotlight.TrapFocusWithin(_root);
        _spotlight.Invoked += action => _ = _presenter.InvokeCoachActionAsync(action);
        _spotlight.DismissRequested += _presenter.DismissCoach;
        _spotlight.RestoreRequested += _presenter.RestoreCoach;
        _spotlight.LeaveRequested += () => _ = _presenter.LeaveIntroductionAsync();
    }

    private void RenderIntroduction(ShellState state) => _spotlight.Render(state.CoachStep, state.CoachVisibility);

    /// <summary>
    /// The live element a coach step points at: the sidebar's rows, the board, the inspector (the task's story
    /// and the creator's fields) and the Heads Up anchors on the sample task. The project switcher and
    /// "nothing" name no element, so their steps dim the whole window.
    /// </summary>
    private FrameworkElement? TargetElement(IntroductionCoachTarget target) => target switch
    {
        { WorkNavigation: not null } => _sidebar.RowFor(NavigationSection.Work),
        { HeadsUpNavigation: not null } => _sidebar.RowFor(NavigationSection.HeadsUp),
        { BoardLanes: not null } => _board.Root,
        { StoryPanel: not null } => _inspector.Root,
        { TaskCreatorTitleField: not null } => _inspector.CreatorTitleAnchor,
        { TaskCreatorRelationships: not null } => _inspector.CreatorRelationshipsAnchor,
        { TaskCreatorSubmitControl: not null } => _inspector.CreatorSubmitAnchor,
        { RequestContext.Value: var itemId } => _headsUp.TourAnchorFor(itemId, HeadsUpTourAnchor.Context),
        { RequestActions.Value: var itemId } => _headsUp.TourAnchorFor(itemId, HeadsUpTourAnchor.CreateToUnblock),
        { ClearBlockerControl.Value: var itemId } => _headsUp.TourAnchorFor(itemId, HeadsUpTourAnchor.ClearBlocker),
        _ => null,
    };

    /// <summary>The target's bounds in the spotlight's coordinates, or null while it is not on screen.</summary>
    private RectangleF? TargetFrame(IntroductionCoachTarget target)
    {
        if (TargetElement(target) is not { XamlRoot: not null, Visibility: Visibility.Visible } element
            || element.ActualWidth <= 0 || element.ActualHeight <= 0)
        {
            return null;
        }

        var bounds = element.TransformToVisual(_spotlight.Root)
            .TransformBounds(new Windows.Foundation.Rect(0, 0, element.ActualWidth, element.ActualHeight));
        return new RectangleF((float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height);
    }
}
