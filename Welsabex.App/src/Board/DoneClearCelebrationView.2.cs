using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Welsabex.App.Inspector;
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using AppShell = Welsabex.App.Shell;
using SharedApi = Welsabex.SharedApi;
using Welsabex.Boundary;

namespace Welsabex.App.Board;

/// <summary>
/// Draws the clear of Done cards. Before a projection lands a controller calls <see cref="Arm"/>,
/// and while the departing cards are still in the tree it <see cref="Collect"/>s where each one is.
/// <see cref="Play"/> moves the collected cards onto this view's own canvas at the place they were
/// measured, fades and shrinks them, and sends up confetti
/// (<see cref="DoneClearCelebration.Pieces"/>) where they stood. When the storyboard completes the
/// canvas is emptied. The canvas is exposed as <see cref="Root"/>.
/// </summary>
internal sealed class DoneClearCelebrationView
{
    /// <summary>
    /// One card the armed view collected: its id, the element itself, and its bounds in canvas
    /// coordinates at the moment it was measured.
    /// </summary>
    private readonly record struct Departing(
        string CardId,
        FrameworkElement Card,
        Rect Where);

    private readonly Canvas _canvas;
    private readonly List<Departing> _leaving = new();
    private DoneClearPriming _priming = DoneClearPriming.Down;
    private Storyboard? _running;

    internal DoneClearCelebrationView()
    {
        // The overlay never takes input, so clicks fall through to the board beneath while cards
        // and confetti fly.
        _canvas = new Canvas { IsHitTestVisible = false };
        // Raw keeps the overlay's transient shapes out of the automation tree that screen readers
        // walk.
        AutomationProperties.SetAccessibilityView(_canvas, AccessibilityView.Raw);
        // Confetti pieces can fly past the edges; clipping to the current size keeps them inside
        // the overlay and follows every resize.
        _canvas.SizeChanged += (_, a) => _canvas.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, a.NewSize.Width, a.NewSize.Height),
        };
    }

    /// <summary>
    /// The canvas the celebration is drawn into.
    /// </summary>
    internal FrameworkElement Root => _canvas;

    /// <summary>
    /// True while a clear is expected and has not been played yet.
    /// </summary>
    internal bool IsArmed => _priming.IsArmed;

    /// <summary>
    /// Notes what the holder of the board is about to do, before it does it.
    /// </summary>
    internal void Arm(bool expected) => _priming = _priming.Primed(expected);

    /// <summary>
    /// Stands the celebration down, drops what was collected and clears the canvas.
    /// </summary>
    internal void StandDown()
    {
        _priming = _priming.StoodDown();
        _leaving.Clear();
        Reset();
    }

    /// <summary>
    /// Records a card about to leave, and where it is, while it is still in the tree.
    /// </summary>
    internal void Collect(string cardId, FrameworkElement card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Nothing is collected unless armed, and a card with no measured size has no place to fly
        // from.
        if (!IsArmed || card.ActualWidth <= 0 || card.ActualHeight <= 0) return;
        try
        {
            // The position is taken now because once the projection lands the card leaves the tree
            // and can no longer be measured.
            var place = card.TransformToVisual(_canvas)
                .TransformPoint(new Point(0, 0));
            _leaving.Add(new Departing(
                cardId,
                card,
                new Rect(place.X, place.Y, card.ActualWidth, card.ActualHeight)));
        }
        catch (ArgumentException)
        {
            // The card has no way to the celebration's canvas any more — there is nothing to fly.
        }
    }

    /// <summary>
    /// Called after the board changed, with whether the change was expected: plays what was
    /// collected, if anything, and clears the collection.
    /// </summary>
    internal void Play(bool expected)
    {
        // The priming decides whether to play from what was armed, how many cards were collected
        // and whether this change was expected; its next state is kept either way.
        var render = _priming.Rendered(_leaving.Count, expected);
        _priming = render.Next;
        if (!render.Plays)
        {
            // A clear that does not play still drops its collection so stale cards never leak into
            // a later play.
            _leaving.Clear();
            return;
        }
        // Any previous storyboard is stopped and its leftovers removed before the new one fills
        // the canvas.
        Reset();
        var plan = DoneClearCelebration.Plan(_leaving.Select(departing => departing.CardId).ToArray());
        var story = new Storyboard();
        var clock = TimeSpan.Zero;
        var index = 0;
        foreach (var id in plan.Staggered)
        {
            // A staggered id with no collected card is skipped without advancing the clock or the
            // seed.
            if (Adopt(id) is not { } departing) continue;
            Fly(story, departing, clock);
            Burst(story, Centre(departing.Where), intensity: 18, seed: index++, clock);
            // Each staggered card starts one BetweenItems later than the last; with three cards
            // the third begins at twice that gap.
            clock += DoneClearCelebration.BetweenItems;
        }
        // Tail cards all start together at the clock the stagger reached and share one smaller
        // burst.
        if (plan.Tail.Count > 0)
        {
            var all = new List<Rect>(plan.Tail.Count);
            foreach (var id in plan.Tail)
            {
                if (Adopt(id) is not { } departing) continue;
                Fly(story, departing, clock);
                all.Add(departing.Where);
            }
            if (all.Count > 0)
                Burst(
                    story,
                    new Point((all.Min(rect => rect.Left) + all.Max(rect => rect.Right)) / 2,
                              all.Min(rect => rect.Top)),
                    intensity: 12,
                    seed: index,
                    clock);
        }
        _leaving.Clear();
        // With nothing adopted the storyboard is empty, so it is never begun and never recorded as
        // running.
        if (story.Children.Count == 0) return;
        _running = story;
        story.Completed += (_, _) =>
        {
            // Only the storyboard still current may clear the canvas; a completion from one
            // superseded by a newer Play must leave the newer drawing alone.
            if (ReferenceEquals(_running, story)) Reset();
        };
        story.Begin();
    }

    private void Reset()
    {
        _running?.Stop();
        _running = null;
        _canvas.Children.Clear();
    }

    private Departing? Adopt(string cardId)
    {
        var index = _leaving.FindIndex(departing => departing.CardId == cardId);
        if (index < 0) return null;
        var departing = _leaving[index];
        var card = departing.Card;
        // The card is pinned to its measured size so it keeps its shape outside the layout that
        // sized it.
        card.Width = departing.Where.Width;
        card.Height = departing.Where.Height;
        Canvas.SetLeft(card, departing.Where.Left);
        Canvas.SetTop(card, departing.Where.Top);
        // The card element itself moves onto the canvas, placed where it was measured.
        _canvas.Children.Add(card);
        return departing;
    }

    private static Point Centre(Rect where)
        => new(where.Left + where.Width / 2, where.Top + where.Height / 2);

    private static void Fly(Storyboard story, Departing departing, TimeSpan begin)
    {
        var card = departing.Card;
        // Centring the transform on the card makes the shrink to 0.88 close in on its middle
        // rather than its top-left corner.
        var transform = new CompositeTransform
        {
            CenterX = departing.Where.Width / 2,
            CenterY = departing.Where.Height / 2,
        };
        card.RenderTransform = transform;
        var fade = DoneClearCelebration.ItemFade;
        story.Children.Add(Animate(card, nameof(UIElement.Opacity), 1, 0, begin, fade, EasingMode.EaseInOut));
        story.Children.Add(Animate(transform, nameof(CompositeTransform.ScaleX), 1, .88, begin, fade, EasingMode.EaseInOut));
        story.Children.Add(Animate(transform, nameof(CompositeTransform.ScaleY), 1, .88, begin, fade, EasingMode.EaseInOut));
    }

    private void Burst(
        Storyboard story,
        Point origin,
        int intensity,
        int seed,
        TimeSpan begin)
    {
        var flight = DoneClearCelebration.PieceFlight;
        foreach (var piece in DoneClearCelebration.Pieces(intensity, seed))
        {
            var transform = new CompositeTransform
            {
                Rotation = piece.InitialRotationDegrees,
            };
            var visual = new Rectangle
            {
                Width = piece.Width,
                Height = piece.Height,
                RadiusX = 1.8,
                RadiusY = 1.8,
                Fill = Ink(piece.Ink),
                RenderTransform = transform,
            };
            // Each piece is centred on the origin before translating, so its offsets are measured
            // from that point.
            Canvas.SetLeft(visual, origin.X - piece.Width / 2);
            Canvas.SetTop(visual, origin.Y - piece.Height / 2);
            _canvas.Children.Add(visual);
            story.Children.Add(Animate(transform, nameof(CompositeTransform.TranslateX), 0, piece.OffsetX, begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(transform, nameof(CompositeTransform.TranslateY), 0, piece.OffsetY, begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(transform, nameof(CompositeTransform.Rotation), piece.InitialRotationDegrees, piece.FinalRotationDegrees, begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(visual, nameof(UIElement.Opacity), 1, 0, begin, flight, EasingMode.EaseOut));
        }
    }

    private static Timeline Animate(
        DependencyObject target,
        string property,
        double from,
        double to,
        TimeSpan begin,
        TimeSpan duration,
        EasingMode easing)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = begin,
            Duration = new Duration(duration),
            EasingFunction = new CubicEase { EasingMode = easing },
        };
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        return animation;
    }

    private static Brush Ink(ConfettiInk ink) => ink switch
    {
        ConfettiInk.Positive => Palette.Brush("WelsabexPositive"),
        ConfettiInk.Accent => Palette.Brush("WelsabexAccent"),
        ConfettiInk.Warning => Palette.Brush("WelsabexWarning"),
        ConfettiInk.Info => Palette.Brush("WelsabexInfo"),
        ConfettiInk.Rose => new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 0xD1, 0x5C, 0x61)),
        ConfettiInk.Amber => new SolidColorBrush(
            Windows.UI.Color.FromArgb(255, 0xF5, 0xC2, 0x47)),
    };
}
