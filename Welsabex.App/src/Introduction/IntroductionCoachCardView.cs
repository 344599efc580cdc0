/*
 * Builds a floating dark coach card entirely in code and repaints it for each walkthrough step.
 * The constructor creates the element tree once and leaves Root collapsed. Render then changes
 * only visibility, sizes and text: it hides the card, shrinks it to a single restore button, or
 * shows a full plain or stage card, with RenderCard filling the optional eyebrow, numbered rows,
 * note and timing. Render stores the step's primary action, back action and secondary mode in
 * fields, which the button click handlers read later. Clicks leave the card only through the four
 * events, so callers subscribe to them and then call Render.
 */
using System;
using System.Globalization;
using System.Linq;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using WColor = global::Windows.UI.Color;
using WSize = global::Windows.Foundation.Size;

namespace Welsabex.App.Introduction;

// The walkthrough's floating card. A sibling overlay over the Introduction page's live workspace:
// a dark "window" card holding a small branch-projection mark, an eyebrow, a heading, a body line,
// a numbered step list, a note, and a footer of primary / secondary. The stage cards wear larger
// dimensions than the plain steps.
internal sealed class IntroductionCoachCardView
{
    /// <summary>
    /// Width and height of every drawn glyph. The cross and branch coordinates lie inside 0–16, so
    /// Drawn's Stretch.None shows them unscaled and centred in this box.
    /// </summary>
    private const double GlyphBox = 16;

    private readonly TextBlock _eyebrow;
    private readonly TextBlock _heading;
    private readonly TextBlock _detail;
    private readonly StackPanel _cardSteps;
    private readonly Border _cardStepsGroup;
    private readonly TextBlock _note;
    private readonly TextBlock _timing;
    private readonly Button _primary;
    private readonly TextBlock _primaryLabel;
    private readonly Button _secondary;
    private readonly Button _restore;
    private readonly Button _dismiss;
    private readonly StackPanel _body;
    private readonly Border _iconTile;
    private readonly Border _card;

    /// <summary>
    /// Render sets these on every visible step and nulls them when hiding. The click handlers read
    /// them at click time.
    /// </summary>
    private IntroductionCoachAction? _primaryAction;
    private IntroductionCoachAction? _backAction;
    // When set, the secondary control leaves the tour instead of returning a frame.
    private bool _secondaryLeavesTour;

    // Ink and cream, which the card renders regardless of the app theme: the card is a
    // self-contained dark window floating in front of the workspace.
    private static readonly WColor InsetColor = ColorHelper.FromArgb(255, 255, 253, 249);

    /// <summary>
    /// Builds the whole tree once. Later renders never add or remove elements here, apart from the
    /// card's step rows, which RenderCard rebuilds.
    /// </summary>
    internal IntroductionCoachCardView()
    {
        _eyebrow = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            CharacterSpacing = 80,
            Foreground = Inset(0.66),
        };

        _heading = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Inset(1.0),
        };

        _detail = new TextBlock
        {
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            Foreground = Inset(0.84),
        };

        _cardSteps = new StackPanel { Spacing = 0 };
        _cardStepsGroup = new Border { Child = _cardSteps, CornerRadius = new CornerRadius(14), Background = Inset(0.06) };

        _note = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17,
            Foreground = Inset(0.6),
        };
        _timing = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Foreground = Inset(0.55) };

        _primary = Chrome.PrimaryButton();
        Chrome.RepaintButton(_primary, Inset(1), Palette.Brush("WelsabexInk"));
        _primary.HorizontalAlignment = HorizontalAlignment.Left;
        _primaryLabel = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _primary.Content = _primaryLabel;
        // The lambda reads _primaryAction when the click happens, so it passes whatever the latest
        // Render stored, not a value captured at construction.
        _primary.Click += (_, _) => Invoked?.Invoke(_primaryAction!);

        _secondary = QuietOnDark("Back");
        // One button serves two roles. _secondaryLeavesTour, set by the last Render, decides
        // whether it raises LeaveRequested or passes the stored back action to Invoked.
        _secondary.Click += (_, _) =>
        {
            if (_secondaryLeavesTour) LeaveRequested?.Invoke();
            else Invoked?.Invoke(_backAction!);
        };

        _restore = QuietOnDark("Show Start Here guide");
        _restore.Click += (_, _) => RestoreRequested?.Invoke();

        // The content is a drawing, not text, so GlyphOnDark gives it an automation name and a
        // tooltip.
        _dismiss = GlyphOnDark(CrossMark(), "Hide Start Here guide", "Hide the guide — you can bring it back from the top right");
        _dismiss.Click += (_, _) => DismissRequested?.Invoke();

        // The primary button takes the star column and can stretch or wrap. Timing and the
        // secondary button size to their content at the right.
        var footer = new Grid { ColumnSpacing = 12 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_primary, 0);
        Grid.SetColumn(_timing, 1);
        Grid.SetColumn(_secondary, 2);
        footer.Children.Add(_primary);
        footer.Children.Add(_timing);
        footer.Children.Add(_secondary);

        _iconTile = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(12),
            Background = Inset(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = BranchMark(),
        };

        var copy = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(_eyebrow);
        copy.Children.Add(_heading);

        // Icon tile on the left, eyebrow and heading filling the middle, dismiss glyph pinned to
        // the right.
        var header = new Grid { ColumnSpacing = 13 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_iconTile, 0);
        Grid.SetColumn(copy, 1);
        Grid.SetColumn(_dismiss, 2);
        header.Children.Add(_iconTile);
        header.Children.Add(copy);
        header.Children.Add(_dismiss);

        // The order children are added sets the card's top-to-bottom order. _restore comes last
        // and is the only part left visible in the RestoreControl mode.
        _body = new StackPanel { Spacing = 18 };
        _body.Children.Add(header);
        _body.Children.Add(_detail);
        _body.Children.Add(_cardStepsGroup);
        _body.Children.Add(_note);
        _body.Children.Add(footer);
        _body.Children.Add(_restore);

        _card = new Border
        {
            Background = new SolidColorBrush(((SolidColorBrush)Palette.Brush("WelsabexInk")).Color) { Opacity = 0.97 },
            BorderBrush = Inset(0.25),
            BorderThickness = new Thickness(1),
            Child = new ScrollViewer
            {
                Content = _body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollMode = ScrollMode.Auto,
            },
        };
        Root = _card;
        // The card stays hidden until a Render call with a step and a non-Hidden visibility.
        Root.Visibility = Visibility.Collapsed;
    }

    internal FrameworkElement Root { get; }

    // The control focus moves to on entry: the first visible one, starting with the dismiss control.
    internal DependencyObject? PreferredFocus()
    {
        foreach (var control in new[] { _dismiss, _primary, _secondary, _restore })
        {
            if (control.Visibility == Visibility.Visible) return control;
        }
        return null;
    }

    internal event Action<IntroductionCoachAction>? Invoked;
    internal event Action? RestoreRequested;
    internal event Action? LeaveRequested;
    internal event Action? DismissRequested;

    /// <summary>
    /// Three outcomes. Hidden or a null step collapses the whole card. RestoreControl shows just
    /// the restore button. Anything else shows the full card, sized as a stage or a plain step.
    /// </summary>
    internal void Render(IntroductionCoachStep? step, IntroductionCoachVisibility visibility)
    {
        // Only Root is collapsed here, and child visibilities keep their old values. Every later
        // visible Render resets them. The stored actions are cleared so a click cannot reuse a
        // previous step's action.
        if (visibility == IntroductionCoachVisibility.Hidden || step is null)
        {
            Root.Visibility = Visibility.Collapsed;
            _primaryAction = null;
            _backAction = null;
            _secondaryLeavesTour = false;
            return;
        }

        Root.Visibility = Visibility.Visible;
        // In the compact mode the loop below collapses everything except _restore. The two footer
        // buttons are collapsed separately because they are not in the loop.
        bool collapsed = visibility == IntroductionCoachVisibility.RestoreControl;
        _restore.Visibility = collapsed ? Visibility.Visible : Visibility.Collapsed;
        foreach (UIElement element in new UIElement[]
        {
            _iconTile, _eyebrow, _heading, _detail, _cardStepsGroup, _note, _timing, _dismiss,
        })
        {
            element.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        }

        if (collapsed)
        {
            _primary.Visibility = Visibility.Collapsed;
            _secondary.Visibility = Visibility.Collapsed;
            _secondaryLeavesTour = false;
            // NaN restores automatic width, so the card shrinks to fit the restore button instead
            // of keeping the last fixed width.
            _card.Width = double.NaN;
            _card.Padding = new Thickness(8);
            _card.CornerRadius = new CornerRadius(20);
            return;
        }

        // A step with a Card counts as a stage. For example, a stage gives width 520, padding 24,
        // corner 22, icon 38 and heading 22. A plain step gives 360, 20, 20, 34 and 19.
        bool stage = step.Card is not null;
        _card.Width = stage ? (double)520 : (double)360;
        _card.CornerRadius = new CornerRadius(stage ? 22 : 20);
        _card.Padding = new Thickness(stage ? 24 : 20);
        _iconTile.Width = stage ? 38 : 34;
        _iconTile.Height = stage ? 38 : 34;
        _iconTile.CornerRadius = new CornerRadius(stage ? 12 : 11);
        _iconTile.VerticalAlignment = stage ? VerticalAlignment.Top : VerticalAlignment.Center;
        _heading.FontSize = stage ? (double)22 : (double)19;
        _body.Spacing = stage ? (double)18 : (double)16;

        _heading.Text = step.Heading;
        _detail.Text = step.Detail;
        // Overrides the Visible that the loop above just set, so an empty or null detail leaves no
        // gap in the body.
        _detail.Visibility = string.IsNullOrEmpty(step.Detail) ? Visibility.Collapsed : Visibility.Visible;

        _primaryAction = step.PrimaryAction;
        _backAction = step.BackAction;
        // Each step names its secondary control: either it returns a frame or it leaves the tour.
        IntroductionCoachSecondary secondary = IntroductionCoachSecondary.For(step);
        _secondaryLeavesTour = secondary.LeavesTour;
        // A null Title hides the button entirely. The empty-string content only avoids showing
        // stale text.
        _secondary.Content = secondary.Title ?? string.Empty;
        _secondary.Visibility = secondary.Title is null ? Visibility.Collapsed : Visibility.Visible;
        AutomationProperties.SetHelpText(_secondary, secondary.LeavesTour
            ? "Ends the demo and sets up your first project"
            : "Returns to the previous step of the guide");

        // The button shows only when both a non-empty title and an action exist. A title without
        // an action, or an action without a title, hides it.
        bool primaryAvailable = !string.IsNullOrEmpty(step.PrimaryTitle) && step.PrimaryAction is not null;
        _primaryLabel.Text = step.PrimaryTitle ?? string.Empty;
        _primary.Visibility = primaryAvailable ? Visibility.Visible : Visibility.Collapsed;

        // Must run after the loop, because it overrides the Visible set there for the eyebrow,
        // step group, note and timing.
        RenderCard(step.Card);
    }

    private void RenderCard(IntroductionCoachCard? card)
    {
        // Clears the rows on every render so rows from the previous step never accumulate. A plain
        // step is left with no rows.
        _cardSteps.Children.Clear();
        if (card is null)
        {
            _eyebrow.Visibility = Visibility.Collapsed;
            _cardStepsGroup.Visibility = Visibility.Collapsed;
            _note.Visibility = Visibility.Collapsed;
            _timing.Visibility = Visibility.Collapsed;
            return;
        }

        _eyebrow.Text = card.Eyebrow;
        _eyebrow.Visibility = string.IsNullOrEmpty(card.Eyebrow) ? Visibility.Collapsed : Visibility.Visible;

        // A separator goes before every row except the first, so n steps yield 2n − 1 children.
        // For example, 3 steps give row, line, row, line, row.
        for (int index = 0; index < card.Steps.Count; index += 1)
        {
            if (index > 0)
            {
                _cardSteps.Children.Add(new Border { Height = 1, Background = Inset(0.12) });
            }
            _cardSteps.Children.Add(StepRow(card.Steps[index]));
        }
        _cardStepsGroup.Visibility = card.Steps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        _note.Text = card.Note;
        _note.Visibility = string.IsNullOrEmpty(card.Note) ? Visibility.Collapsed : Visibility.Visible;

        // Null timing becomes empty text. Either way, the next line collapses the element.
        _timing.Text = card.Timing ?? string.Empty;
        _timing.Visibility = string.IsNullOrEmpty(card.Timing) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Each call makes a new brush, so every element owns its own cream brush and opacity, and none
    /// of them share one.
    /// </summary>
    private static SolidColorBrush Inset(double opacity)
        => new SolidColorBrush(InsetColor) { Opacity = opacity };

    /// <summary>
    /// A text button with no border or fill for the dark card. RepaintButton receives a transparent
    /// background, a 0.72 cream foreground and a faint 0.1 cream third brush.
    /// </summary>
    private static Button QuietOnDark(string content)
    {
        var button = new Button
        {
            Content = content,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(8, 6, 8, 6),
            BorderThickness = new Thickness(0),
            Background = Chrome.Transparent,
            Foreground = Inset(0.72),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Chrome.RepaintButton(button, Chrome.Transparent, Inset(0.72), Inset(0.1));
        return button;
    }

    /// <summary>
    /// Like QuietOnDark, but the content is a drawing. The automation name and the tooltip supply
    /// the text that screen readers and hover would otherwise lack.
    /// </summary>
    private static Button GlyphOnDark(UIElement glyph, string name, string tip)
    {
        var button = new Button
        {
            Content = glyph,
            Padding = new Thickness(6),
            BorderThickness = new Thickness(0),
            Background = Chrome.Transparent,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Chrome.RepaintButton(button, Chrome.Transparent, Inset(0.72), Inset(0.1));
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    /// <summary>
    /// Two separate open figures form the diagonals. They are inset 3.5 from each edge of the
    /// 16-unit box and drawn in 0.72 cream at thickness 1.7.
    /// </summary>
    private static FrameworkElement CrossMark()
    {
        var geometry = new PathGeometry();
        geometry.Figures.Add(Stroke((3.5, 3.5), (12.5, 12.5)));
        geometry.Figures.Add(Stroke((12.5, 3.5), (3.5, 12.5)));
        return Drawn(geometry, Inset(0.72), 1.7);
    }

    private static FrameworkElement Drawn(Geometry geometry, Brush stroke, double thickness)
    {
        return new Path
        {
            Data = geometry,
            Stroke = stroke,
            StrokeThickness = thickness,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.None,
            Width = GlyphBox,
            Height = GlyphBox,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Four open strokes. One is a stem at x = 5 from y = 12 up to 3. One is a branch leaving it at
    /// y = 7, running to x = 11 and rising to 3. Two are small chevrons capping each top end. They
    /// are drawn in the ink brush, which contrasts with the cream icon tile.
    /// </summary>
    private static FrameworkElement BranchMark()
    {
        var geometry = new PathGeometry();
        geometry.Figures.Add(Stroke((5.0, 12.0), (5.0, 3.0)));
        geometry.Figures.Add(Stroke((5.0, 7.0), (11.0, 7.0), (11.0, 3.0)));
        geometry.Figures.Add(Stroke((2.8, 5.2), (5.0, 3.0), (7.2, 5.2)));
        geometry.Figures.Add(Stroke((8.8, 5.2), (11.0, 3.0), (13.2, 5.2)));
        return Drawn(geometry, Palette.Brush("WelsabexInk"), 1.6);
    }

    /// <summary>
    /// The first point becomes StartPoint and the rest form one polyline. The figure is open and
    /// unfilled, so only the stroke shows. An empty array throws on points[0]. A single point
    /// yields a segment with no points.
    /// </summary>
    private static PathFigure Stroke(params (double X, double Y)[] points)
    {
        var figure = new PathFigure
        {
            StartPoint = new Point(points[0].X, points[0].Y),
            IsClosed = false,
            IsFilled = false,
        };
        var line = new PolyLineSegment();
        foreach ((double x, double y) in points.Skip(1)) line.Points.Add(new Point(x, y));
        figure.Segments.Add(line);
        return figure;
    }

    /// <summary>
    /// Builds one numbered row: a badge column sized to its 18-unit badge, and a star column for
    /// the wrapping title and detail.
    /// </summary>
    private static Grid StepRow(IntroductionCoachCardStep step)
    {
        var row = new Grid
        {
            ColumnSpacing = 11,
            Padding = new Thickness(13, 11, 13, 11),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var badge = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(6),
            Background = Inset(0.14),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0),
            Child = new TextBlock
            {
                Text = step.Number.ToString(CultureInfo.CurrentCulture),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = Inset(0.86),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Grid.SetColumn(badge, 0);
        row.Children.Add(badge);

        var copy = new StackPanel { Spacing = 2 };
        copy.Children.Add(new TextBlock
        {
            Text = step.Title,
            FontSize = 12.8,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Inset(1.0),
        });
        copy.Children.Add(new TextBlock
        {
            Text = step.Detail,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 17,
            Foreground = Inset(0.66),
        });
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);

        return row;
    }
}
