using System;
using System.Drawing;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Introduction;

/// <summary>
/// The in-shell spotlight overlay: a full-window scrim with a rectangular lit
/// window around the target, the accent ring, and the coach card anchored
/// beside it — or, for <see cref="IntroductionSpotlightFrame.None"/>, just the
/// card floating in the content area with no scrim.
/// </summary>
internal sealed class IntroductionSpotlightOverlay
{
    private readonly Canvas _canvas;
    private readonly Border _top = Scrim();
    private readonly Border _bottom = Scrim();
    private readonly Border _left = Scrim();
    private readonly Border _right = Scrim();
    private readonly Border _halo;
    private readonly IntroductionCoachCardView _card = new();
    private IntroductionCoachStep? _step;
    private bool _dimmed;
    private Func<IntroductionCoachTarget, RectangleF?> _resolveTarget = _ => null;
    private Func<IntroductionCoachTarget, FrameworkElement?> _resolveTargetElement = _ => null;

    internal IntroductionSpotlightOverlay()
    {
        // The ring ignores hit tests, and the lit window has no scrim, so the target underneath
        // stays clickable.
        _halo = new Border
        {
            BorderBrush = Palette.Brush("WelsabexAccent"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10),
            Background = null,
            IsHitTestVisible = false,
        };
        _canvas = new Canvas { IsHitTestVisible = true };
        _canvas.Children.Add(_top);
        _canvas.Children.Add(_bottom);
        _canvas.Children.Add(_left);
        _canvas.Children.Add(_right);
        _canvas.Children.Add(_halo);
        // The card is added last so it draws above the scrims and the ring.
        _canvas.Children.Add(_card.Root);

        _canvas.SizeChanged += (_, _) => Reposition();
        _card.Root.KeyDown += (_, args) =>
        {
            // Escape is honoured only while the overlay is shown, because the collapsed card can
            // still hold focus.
            if (args.Key == global::Windows.System.VirtualKey.Escape
                && _canvas.Visibility == Visibility.Visible)
            {
                args.Handled = true;
                // The current step is passed along so the listener can tell which step was
                // dismissed.
                DismissRequested?.Invoke(_step);
            }
        };
        _card.Invoked += action => Invoked?.Invoke(action);
        _card.RestoreRequested += () => RestoreRequested?.Invoke();
        _card.LeaveRequested += () => LeaveRequested?.Invoke();
        _card.DismissRequested += () => DismissRequested?.Invoke(_step);

        Root = _canvas;
        // The overlay starts hidden until Render receives a step.
        Root.Visibility = Visibility.Collapsed;
    }

    internal FrameworkElement Root { get; }

    /// <summary>A card action was chosen.</summary>
    internal event Action<IntroductionCoachAction>? Invoked;

    /// <summary>The card was dismissed for this step (Escape or ✕).</summary>
    internal event Action<IntroductionCoachStep?>? DismissRequested;

    /// <summary>The restore control on an off-page step was chosen.</summary>
    internal event Action? RestoreRequested;

    /// <summary>The leave-the-tour control on an off-page step was chosen.</summary>
    internal event Action? LeaveRequested;

    /// <summary>Resolves a target to the container coordinates of its live
    /// element; <c>null</c> hides the ring and dims the whole content area.</summary>
    internal void UseTargets(Func<IntroductionCoachTarget, RectangleF?>? resolve)
    {
        // A null resolver falls back to one that always returns null, so later calls need no null
        // check.
        _resolveTarget = resolve ?? (_ => null);
    }

    /// <summary>Resolves a target to its live element, so keyboard focus can be
    /// kept out from under the dimmed page while the card is shown.</summary>
    internal void UseTargetElements(Func<IntroductionCoachTarget, FrameworkElement?>? resolve)
    {
        _resolveTargetElement = resolve ?? (_ => null);
    }

    private UIElement? _trapScope;
    private IntroductionCoachVisibility _visibility;

    /// <summary>
    /// Keeps keyboard focus inside the shell content while the coach is up, so
    /// Tab cannot walk into the page under the scrim. A focus change the focus
    /// rule flags is redirected into the coach card, or cancelled when the card
    /// offers nothing to focus.
    /// </summary>
    internal void TrapFocusWithin(UIElement scope)
    {
        _trapScope = scope;
        scope.GettingFocus += OnGettingFocus;
    }

    private void OnGettingFocus(UIElement sender, GettingFocusEventArgs args)
    {
        var candidate = args.NewFocusedElement;
        // With no candidate or no trap scope there is nothing to police, so the focus change goes
        // through untouched.
        if (candidate is null || _trapScope is null)
        {
            return;
        }

        var frame = _resolveTargetElement(_step?.Target);
        // Whether to redirect is left to the focus rule. The arguments are whether the move is
        // directional, and whether the candidate lies inside the trap scope, the card, or the
        // highlighted target.
        if (!IntroductionCoachFocusRule.RedirectsIntoCard(
            _visibility,
            args.Direction != FocusNavigationDirection.None,
            IsSelfOrDescendant(candidate, _trapScope),
            IsSelfOrDescendant(candidate, _card.Root),
            frame is not null && IsSelfOrDescendant(candidate, frame)))
        {
            return;
        }

        var preferred = _card.PreferredFocus();
        // TrySetNewFocusedElement can refuse the card's element. Cancelling then keeps focus where
        // it was rather than letting it reach the dimmed page.
        if (preferred is not null && args.TrySetNewFocusedElement(preferred))
        {
            args.Handled = true;
        }
        else
        {
            args.TryCancel();
        }
    }

    private static bool IsSelfOrDescendant(DependencyObject candidate, DependencyObject ancestor)
    {
        // This walks the visual tree upward, so containment follows visual parents, not logical
        // ownership.
        for (var node = candidate; node is not null; node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, ancestor)) { return true; }
        }

        return false;
    }

    internal void Render(IntroductionCoachStep? step, IntroductionCoachVisibility visibility)
    {
        _step = step;
        _card.Render(step, visibility);
        // A null step forces None, so the focus rule stops redirecting once the card is gone, even
        // if the caller passed a dimming visibility.
        _visibility = step is null ? IntroductionCoachVisibility.Hidden : visibility;

        if (visibility == IntroductionCoachVisibility.Hidden || step is null)
        {
            Root.Visibility = Visibility.Collapsed;
            return;
        }

        // Only dimming visibilities get a scrim; otherwise the card floats with the page left
        // usable.
        _dimmed = IntroductionCoachVisibilityRule.Dims(visibility);
        // Focus follows the visuals: while the page is dimmed under the scrim,
        // Tab cycles within the card instead of walking out into the page.
        _card.Root.TabFocusNavigation = _dimmed
            ? Microsoft.UI.Xaml.Input.KeyboardNavigationMode.Cycle
            : Microsoft.UI.Xaml.Input.KeyboardNavigationMode.Local;
        Root.Visibility = Visibility.Visible;
        Reposition();
        // Controls inside may have just activated and resized over the same
        // frame; settle the position once more after layout lands.
        _canvas.DispatcherQueue?.TryEnqueue(DispatcherQueuePriority.Low, Reposition);
    }

    private void Reposition()
    {
        // SizeChanged and the queued pass can both arrive after the overlay was collapsed; both
        // are ignored then.
        if (Root.Visibility != Visibility.Visible)
        {
            return;
        }

        var container = new SizeF(
            (float)_canvas.ActualWidth,
            (float)_canvas.ActualHeight);
        // Before the first layout pass the canvas has no size, and positioning against zero would
        // pin everything at the origin.
        if (container.Width <= 0 || container.Height <= 0)
        {
            return;
        }

        // The target is only resolved while dimmed; an undimmed card ignores the target and sits
        // at the restore-control position instead.
        var target = _dimmed
            ? IntroductionCoachLayout.VisibleSpotlightFrame(
                _resolveTarget(_step?.Target), container)
            : null;

        if (_dimmed)
        {
            LayOutScrim(container, target);
        }
        else
        {
            Collapse(_top, _bottom, _left, _right);
            _halo.Visibility = Visibility.Collapsed;
        }

        var cardMax = IntroductionCoachLayout.MaxCardHeight(container);
        _card.Root.MaxHeight = cardMax;
        // Measuring against the capped height makes DesiredSize respect MaxHeight, so the card
        // origin is computed for the size it will actually take.
        _card.Root.Measure(new Windows.Foundation.Size(container.Width, cardMax));
        var cardSize = new SizeF(
            (float)_card.Root.DesiredSize.Width,
            (float)_card.Root.DesiredSize.Height);
        var origin = _dimmed
            ? IntroductionCoachLayout.CardOrigin(container, cardSize, target)
            : IntroductionCoachLayout.RestoreControlOrigin(container, cardSize.Width);
        Canvas.SetLeft(_card.Root, origin.X);
        Canvas.SetTop(_card.Root, origin.Y);
    }

    private void LayOutScrim(SizeF container, RectangleF? lit)
    {
        if (lit is not { } window)
        {
            // Off-page (or unresolved) steps dim the whole content area.
            _top.Visibility = Visibility.Visible;
            Place(_top, 0, 0, container.Width, container.Height);
            Collapse(_bottom, _left, _right);
            _halo.Visibility = Visibility.Collapsed;
            return;
        }

        _top.Visibility = Visibility.Visible;
        _bottom.Visibility = Visibility.Visible;
        _left.Visibility = Visibility.Visible;
        _right.Visibility = Visibility.Visible;
        // An air-gap margin can overhang the container (a clipped first item);
        // the edge scrims clamp to the container so no degenerate size is set.
        Place(_top, 0, 0, container.Width, window.Top);
        // The four scrims frame the lit window without overlapping. For an 800x600 container and a
        // window from (50,100) to (300,200): top is 800x100, bottom is 800x400 at y=200, left is
        // 50x100, and right is 500x100 at x=300.
        Place(_bottom, 0, window.Bottom, container.Width, container.Height - window.Bottom);
        // Left and right span only the window's height, so the corners belong to the top and
        // bottom strips and are not painted twice.
        Place(_left, 0, window.Top, window.Left, window.Height);
        Place(_right, window.Right, window.Top, container.Width - window.Right, window.Height);
        _halo.Visibility = Visibility.Visible;
        Place(_halo, window.Left, window.Top, window.Width, window.Height);
    }

    private static void Place(FrameworkElement element, double x, double y, double width, double height)
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        // Negative extents would throw when assigned, so they clamp to zero and the strip simply
        // vanishes.
        element.Width = Math.Max(0, width);
        element.Height = Math.Max(0, height);
    }

    private static void Collapse(params FrameworkElement[] elements)
    {
        foreach (var element in elements)
        {
            element.Visibility = Visibility.Collapsed;
        }
    }

    private static Border Scrim()
        => new() { Background = new SolidColorBrush(Colors.Black) { Opacity = 0.55 }, IsHitTestVisible = true };
}
