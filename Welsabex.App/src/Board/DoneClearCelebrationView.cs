/*
 * Lifts cleared cards out of the board onto an overlay canvas and animates their exit with
 * confetti. Arm and StandDown move the priming state, Collect records each card with its position
 * in canvas coordinates while armed, and Play asks the priming whether this render plays. If it
 * does, the plan's staggered cards fly out one after another, each with its own burst, and the
 * tail cards fly out together under one shared burst. All of this shares the collected list, the
 * priming value and the storyboard in charge, and Reset stops that storyboard and empties the
 * canvas.
 */
using Welsabex.App.Shell;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace Welsabex.App.Board;

/// The Done-clear spectacle's stage: an overlay canvas that carries the clearing
/// cards off alone and then celebrates. Hit-transparent, so the spectacle never
/// intercepts an input, and emptied once the animation has run.
internal sealed class DoneClearCelebrationView
{
    private readonly Canvas _canvas = new() { IsHitTestVisible = false };
    /// <summary>
    /// Cards collected since the last Play or StandDown, each with its rectangle in canvas
    /// coordinates; Play empties it on every path.
    /// </summary>
    private readonly List<Departing> _leaving = [];
    /// <summary>
    /// The storyboard that currently owns the canvas; its Completed handler compares against this
    /// field.
    /// </summary>
    private Storyboard? _running;
    private DoneClearPriming _priming = DoneClearPriming.Down;

    internal DoneClearCelebrationView()
    {
        AutomationProperties.SetAccessibilityView(_canvas, AccessibilityView.Raw);
        // The clip follows the canvas size, so confetti flying past the edges is cut off there; a
        // resize to 800 by 600 clips to the rectangle 0,0,800,600.
        _canvas.SizeChanged += (_, args) => _canvas.Clip = new RectangleGeometry
        {
            Rect = new Rect(0, 0, args.NewSize.Width, args.NewSize.Height),
        };
    }

    internal FrameworkElement Root => _canvas;

    /// Whether a cleared card may still be collected for the flight.
    internal bool IsArmed => _priming.IsArmed;

    /// <summary>
    /// This only advances the priming value; no cards or visuals are touched.
    /// </summary>
    internal void Arm(bool expected) => _priming = _priming.Primed(expected);

    /// Whatever the arm is counting has stopped: what was primed will not come.
    internal void StandDown()
    {
        _priming = _priming.StoodDown();
        _leaving.Clear();
        // Reset also stops any storyboard that is still running, so standing down mid-show clears
        // the stage at once.
        Reset();
    }

    /// Hold a card that is leaving under the cleared flag, reading where the
    /// card falls on the stage. A card whose geometry cannot be read is simply
    /// not collected; the flight never renders it.
    internal void Collect(string cardId, FrameworkElement card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // A card that has not been laid out has zero size and is skipped, and nothing at all is
        // collected while unarmed.
        if (!IsArmed || card.ActualWidth <= 0 || card.ActualHeight <= 0)
        {
            return;
        }

        try
        {
            // The card's top-left corner is mapped into canvas space; Adopt later places the card
            // at exactly this rectangle.
            var origin = card.TransformToVisual(_canvas).TransformPoint(new Point(0, 0));
            _leaving.Add(new Departing(
                cardId, card, new Rect(origin.X, origin.Y, card.ActualWidth, card.ActualHeight)));
        }
        catch (ArgumentException)
        {
            // Not part of one visual tree right now: no flight for it.
        }
    }

    /// Play this render's verdict.
    internal void Play(bool expected)
    {
        // The priming's next state is kept even when this render does not play.
        var render = _priming.Rendered(_leaving.Count, expected);
        _priming = render.Next;
        if (!render.Plays)
        {
            // Dropping the collected cards keeps them from carrying over into a later Play.
            _leaving.Clear();
            return;
        }

        // The previous storyboard is stopped and its cards and confetti removed before the new one
        // is built.
        Reset();
        var plan = DoneClearCelebration.Plan(_leaving.Select(departing => departing.CardId).ToList());
        var story = new Storyboard();
        var begin = TimeSpan.Zero;
        // Each staggered card gets the next seed, and the tail burst takes the one after: three
        // staggered cards use 0, 1 and 2, and the tail uses 3.
        var burst = 0;

        foreach (var cardId in plan.Staggered)
        {
            // A planned id with no collected card is skipped without advancing the start time.
            if (Adopt(cardId) is not { } departing)
            {
                continue;
            }

            Fly(story, departing, begin);
            Burst(story, Centre(departing.Where), 18, burst++, begin);
            // With this gap, the third staggered card starts at twice BetweenItems.
            begin += DoneClearCelebration.BetweenItems;
        }

        // Every tail card starts at the same time, one gap after the last staggered card.
        if (plan.Tail.Count > 0)
        {
            var landings = new List<Rect>(plan.Tail.Count);
            foreach (var cardId in plan.Tail)
            {
                if (Adopt(cardId) is not { } departing)
                {
                    continue;
                }

                Fly(story, departing, begin);
                landings.Add(departing.Where);
            }

            if (landings.Count > 0)
            {
                // The shared burst sits centred over the tail's horizontal span at the highest top
                // edge: rectangles spanning 10 to 210 and 300 to 500, with tops 40 and 60, give
                // the point (255, 40).
                Burst(story,
                    new Point(
                        (landings.Min(rect => rect.Left) + landings.Max(rect => rect.Right)) / 2,
                        landings.Min(rect => rect.Top)),
                    12, burst, begin);
            }
        }

        _leaving.Clear();
        // With no card adopted, no visuals were added, so nothing needs to run.
        if (story.Children.Count == 0)
        {
            return;
        }

        _running = story;
        story.Completed += (_, _) =>
        {
            // Only the storyboard still in charge clears itself: a new
            // verdict that replaced it has already reset the stage.
            if (ReferenceEquals(_running, story))
            {
                Reset();
            }
        };
        // Begin comes after the Completed handler is attached, so the handler is in place before
        // the run.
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
        // Only the first entry with this id is adopted.
        var index = _leaving.FindIndex(departing => departing.CardId == cardId);
        if (index < 0)
        {
            return null;
        }

        var departing = _leaving[index];
        var card = departing.Card;
        // Fixing the measured size keeps the card at its board dimensions once it sits on the
        // canvas.
        card.Width = departing.Where.Width;
        card.Height = departing.Where.Height;
        Canvas.SetLeft(card, departing.Where.Left);
        Canvas.SetTop(card, departing.Where.Top);
        _canvas.Children.Add(card);
        return departing;
    }

    /// <summary>
    /// For the rectangle (10, 20, 100, 40), this gives (60, 40).
    /// </summary>
    private static Point Centre(Rect where) => new(where.Left + where.Width / 2, where.Top + where.Height / 2);

    /// Thrown away alone: the card shrinks a little as it fades, from where it
    /// lay.
    private static void Fly(Storyboard story, Departing departing, TimeSpan begin)
    {
        var card = departing.Card;
        // Scaling about the card's middle makes it shrink toward its centre rather than toward its
        // top-left corner.
        var transform = new CompositeTransform
        {
            CenterX = departing.Where.Width / 2,
            CenterY = departing.Where.Height / 2,
        };
        card.RenderTransform = transform;

        var duration = DoneClearCelebration.ItemFade;
        // The fade and the shrink to 88% share one start and duration, so they finish together.
        story.Children.Add(Animate(card, "Opacity", 1, 0, begin, duration, EasingMode.EaseInOut));
        story.Children.Add(Animate(transform, "ScaleX", 1, 0.88, begin, duration, EasingMode.EaseInOut));
        story.Children.Add(Animate(transform, "ScaleY", 1, 0.88, begin, duration, EasingMode.EaseInOut));
    }

    private void Burst(
        Storyboard story, Point origin, int intensity, int seed, TimeSpan begin)
    {
        var flight = DoneClearCelebration.PieceFlight;
        foreach (var piece in DoneClearCelebration.Pieces(intensity, seed))
        {
            // Setting the start angle here shows the piece at that angle even before its animation
            // begins.
            var transform = new CompositeTransform { Rotation = piece.InitialRotationDegrees };
            var shape = new Rectangle
            {
                Width = piece.Width,
                Height = piece.Height,
                RadiusX = 1.8,
                RadiusY = 1.8,
                Fill = Ink(piece.Ink),
                RenderTransform = transform,
            };
            // The offsets centre the piece on the burst origin; the translations below move it
            // away from that point.
            Canvas.SetLeft(shape, origin.X - piece.Width / 2);
            Canvas.SetTop(shape, origin.Y - piece.Height / 2);
            _canvas.Children.Add(shape);

            story.Children.Add(Animate(transform, "TranslateX", 0, piece.OffsetX, begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(transform, "TranslateY", 0, piece.OffsetY, begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(
                transform, "Rotation", piece.InitialRotationDegrees, piece.FinalRotationDegrees,
                begin, flight, EasingMode.EaseOut));
            story.Children.Add(Animate(shape, "Opacity", 1, 0, begin, flight, EasingMode.EaseOut));
        }
    }

    /// <summary>
    /// Builds one cubic-eased DoubleAnimation that finds its target property by name.
    /// </summary>
    private static Timeline Animate(
        DependencyObject target, string property, double from, double to, TimeSpan begin, TimeSpan duration, EasingMode easing)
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

    /// <summary>
    /// Four inks come from palette resources, and two are fixed colours.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Ink(ConfettiInk ink) => ink switch
    {
        ConfettiInk.Ember => Palette.Brush("WelsabexPositive"),
        ConfettiInk.Gloss => Palette.Brush("WelsabexAccent"),
        ConfettiInk.Lime => Palette.Brush("WelsabexWarning"),
        ConfettiInk.Cyan => Palette.Brush("WelsabexInfo"),
        ConfettiInk.Magenta => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 209, 92, 97)),
        ConfettiInk.Amber => new SolidColorBrush(Windows.UI.Color.FromArgb(255, 245, 194, 71)),
    };

    /// <summary>
    /// Where holds the canvas-space rectangle read in Collect.
    /// </summary>
    private readonly record struct Departing(string CardId, FrameworkElement Card, Rect Where);
}
