/*
 * Builds one board card as a WinUI element tree from a CardPresentation and keeps that tree in
 * step with later presentations of the same card. The constructor assembles a text stack, a
 * responsibility block holding the capsule row and creator line, and a signal row, all laid over a
 * hatch canvas. It then wires input to three events that each carry the card id and fills the card
 * through Update. UpdateCapsule handles the optional collective capsule. ApplyEmphasis recomputes
 * background, border and automation status from the two flags _selected and _teammateOwned, so any
 * change to either flag must be followed by a call to it.
 */
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.UI.Text;

namespace Welsabex.App.Board;

/// <summary>
/// A thought as the board draws it: a card with its capsule and its projected signals. The view presents
/// what presentation ruled and dispatches what the operator did.
/// </summary>
internal sealed class BoardCardView
{
    /// <summary>
    /// Horizontal step, in layout units, between neighbouring diagonal lines of the hatch;
    /// DrawHatch advances x by this amount.
    /// </summary>
    private const double HatchSpacing = 7d;

    private readonly ContentControl _root;
    private readonly Border _surface;
    private readonly TextBlock _title;
    private readonly TextBlock _summary;
    private readonly TextBlock _notShared;
    private readonly StackPanel _signals;
    private readonly Grid _capsule;
    private readonly Canvas _hatch;
    private readonly TextBlock _capsuleLabel;
    private readonly TextBlock _creator;
    private readonly StackPanel _responsibility;
    private readonly Button _capsuleAction;
    /// <summary>
    /// ApplyEmphasis reads only this flag and _teammateOwned. SetSelected alone changes this one,
    /// and UpdateCapsule alone changes _teammateOwned.
    /// </summary>
    private bool _selected;
    private bool _teammateOwned;

    internal BoardCardView(CardPresentation card)
    {
        ArgumentNullException.ThrowIfNull(card);

        _title = new TextBlock
        {
            FontSize = 16.5,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _summary = new TextBlock
        {
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 3,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        _notShared = new TextBlock
        {
            Text = "Not shared yet",
            FontSize = 11,
            FontStyle = FontStyle.Italic,
            Foreground = Palette.Brush("WelsabexInkMeta"),
            Visibility = Visibility.Collapsed,
        };

        var text = new StackPanel { Spacing = 6 };
        text.Children.Add(_title);
        text.Children.Add(_summary);
        text.Children.Add(_notShared);

        _signals = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };

        _capsuleLabel = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        _capsuleAction = new Button
        {
            FontSize = 11,
            Padding = new Thickness(8, 2, 8, 2),
            MinWidth = 0,
            Visibility = Visibility.Collapsed,
        };
        // The star column lets the label take the leftover width and trim with an ellipsis, while
        // the auto column keeps the action button at its natural width on the right.
        _capsule = new Grid();
        _capsule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _capsule.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _capsuleLabel.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(_capsuleLabel, 0);
        Grid.SetColumn(_capsuleAction, 1);
        _capsule.Children.Add(_capsuleLabel);
        _capsule.Children.Add(_capsuleAction);
        _capsuleLabel.Margin = new Thickness(0, 0, 8, 0);

        _creator = new TextBlock
        {
            FontSize = 11,
            Foreground = Palette.Brush("WelsabexInkMeta"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };
        _responsibility = new StackPanel
        {
            Spacing = 12,
            Visibility = Visibility.Collapsed,
        };
        _responsibility.Children.Add(_capsule);
        _responsibility.Children.Add(_creator);

        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(text);
        body.Children.Add(_responsibility);
        body.Children.Add(_signals);

        // The canvas is added to the face grid before the body, so it draws beneath the text. With
        // hit testing off, taps reach the card. It is redrawn on every size change, so the lines
        // track the current face size.
        _hatch = new Canvas { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        _hatch.SizeChanged += (_, e) => DrawHatch(e.NewSize);
        var face = new Grid();
        face.Children.Add(_hatch);
        face.Children.Add(body);

        _surface = new Border
        {
            Child = face,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(26),
            BorderThickness = new Thickness(1),
        };

        // The CanDrag value set here is replaced by card.MayMutate just below and again on every
        // Update.
        _root = new ContentControl
        {
            Content = _surface,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CanDrag = true,
            IsTabStop = true,
            UseSystemFocusVisuals = true,
        };

        CardId = card.Id;
        _root.CanDrag = card.MayMutate;
        _root.DragStarting += OnDragStarting;
        // Each handler reads CardId when it fires, not when it is wired, so an Update that changes
        // the id redirects every event without rewiring.
        _capsuleAction.Click += (_, _) => CapsuleActionInvoked?.Invoke(CardId);
        _root.Tapped += (_, _) => Selected?.Invoke(CardId);
        // Both Tapped and GotFocus raise Selected, so a subscriber may receive the same id more
        // than once from one interaction.
        _root.GotFocus += (_, _) => Selected?.Invoke(CardId);
        _root.DoubleTapped += (_, _) => Activated?.Invoke(CardId);

        Update(card);
        ApplyEmphasis();
    }

    internal string CardId { get; private set; }

    internal FrameworkElement Root => _root;

    internal event Action<string>? Selected;

    internal event Action<string>? Activated;

    /// <summary>Claiming or releasing a thought, as presentation's exact abilities decided it.</summary>
    internal event Action<string>? CapsuleActionInvoked;

    /// <summary>Re-present the card from a later projection; an update of the same thought is not a new card.</summary>
    internal void Update(CardPresentation card)
    {
        ArgumentNullException.ThrowIfNull(card);
        CardId = card.Id;
        _root.CanDrag = card.MayMutate;
        _title.Text = card.Title;
        _summary.Text = card.Summary;
        _summary.Visibility = Visible(card.ShowsSummary);
        _notShared.Visibility = Visible(card.NotSharedYet);
        // Signal pills are rebuilt from scratch on each Update, in the order of card.Signals. No
        // pill object survives between updates.
        _signals.Children.Clear();
        _signals.Visibility = Visible(card.ShowsSignals);
        foreach (CardSignalPresentation signal in card.Signals)
        {
            _signals.Children.Add(BuildSignal(signal));
        }

        UpdateCapsule(card.Collective);
        AutomationProperties.SetName(_root, card.AccessibleName);
    }

    private void UpdateCapsule(CollectiveCapsulePresentation? capsule)
    {
        _responsibility.Visibility = Visible(capsule is not null);
        _creator.Text = capsule?.CreatorLine ?? string.Empty;
        // Visibility depends on null alone: a null CreatorLine collapses the line, but an empty
        // string leaves it visible and blank.
        _creator.Visibility = Visible(capsule?.CreatorLine is not null);
        // With no capsule, the label and action are cleared, the hatch is hidden and the teammate
        // flag is reset. ApplyEmphasis then drops the teammate border tint.
        if (capsule is null)
        {
            _capsuleLabel.Text = string.Empty;
            _capsuleAction.Content = string.Empty;
            _capsuleAction.Visibility = Visibility.Collapsed;
            _hatch.Visibility = Visibility.Collapsed;
            _teammateOwned = false;
            ApplyEmphasis();
            return;
        }

        _capsuleLabel.Text = capsule.Label;
        _capsuleLabel.Foreground = Palette.Brush(capsule.IsTeammateOwned ? "WelsabexInkMeta" : "WelsabexAccent");
        _hatch.Visibility = Visible(capsule.IsTeammateOwned);
        _teammateOwned = capsule.IsTeammateOwned;
        ApplyEmphasis();

        // Take outranks Release: if both MayTake and MayRelease hold, the button reads "Take". If
        // neither holds, the button collapses. The click event carries only the id, not the word
        // that was shown.
        string? action = capsule is { MayTake: true } ? "Take" : capsule is { MayRelease: true } ? "Release" : null;
        _capsuleAction.Content = action ?? string.Empty;
        _capsuleAction.Visibility = Visible(action is not null);
        AutomationProperties.SetName(_capsule, capsule.Label);
    }

    internal void SetSelected(bool selected)
    {
        // Returning early on an unchanged value avoids rebuilding the brushes and the automation
        // status.
        if (_selected == selected)
        {
            return;
        }

        _selected = selected;
        ApplyEmphasis();
    }

    /// <summary>The hatched wash standing in for a teammate's claim, its reach equal to its chrome.</summary>
    private void DrawHatch(Windows.Foundation.Size size)
    {
        _hatch.Children.Clear();
        // A zero or negative size, as when the canvas is collapsed or not yet measured, leaves it
        // empty.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        var geometry = new GeometryGroup();
        // Each line runs at 45 degrees from (x, 0) to (x + height, height). Starting x at -height
        // makes the first line end at the bottom-left corner. For a 100 by 20 face, x runs -20,
        // -13, … 99, giving 18 lines.
        for (double x = -size.Height; x < size.Width; x += HatchSpacing)
        {
            geometry.Children.Add(new LineGeometry
            {
                StartPoint = new Windows.Foundation.Point(x, 0),
                EndPoint = new Windows.Foundation.Point(x + size.Height, size.Height),
            });
        }

        // All lines share one Path, so the hatch is a single child of the canvas.
        _hatch.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = geometry, Stroke = Chrome.Wash("WelsabexInkFaint", 0.22), StrokeThickness = 1 });
    }

    private void ApplyEmphasis()
    {
        _surface.Background = Palette.Brush(_selected ? "WelsabexCardHover" : "WelsabexCard");
        // Selection outranks ownership: a selected card gets the accent border even when a
        // teammate owns it. A card that is neither gets white at 0.18 opacity.
        _surface.BorderBrush = _selected
            ? Chrome.Wash("WelsabexAccent", 0.35)
            : _teammateOwned ? Chrome.Wash("WelsabexInk", 0.16) : new SolidColorBrush(Colors.White) { Opacity = 0.18 };
        // Assistive technology sees "Selected" only while the card is selected; otherwise the
        // status is empty.
        AutomationProperties.SetItemStatus(_root, _selected ? "Selected" : string.Empty);
    }

    /// <summary>One signal's mark, never the attention's own wording — its label names the meaning.</summary>
    private static FrameworkElement BuildSignal(CardSignalPresentation signal)
    {
        // Glyph and detail are each optional. With both off, the pill stays as an empty padded box
        // that still carries the Label tooltip and automation name.
        var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(5) };
        if (signal.ShowsGlyph)
        {
            pill.Children.Add(new TextBlock
            {
                Text = signal.Glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.Brush(SignalTonePalette.Foreground(signal.Tone)),
            });
        }

        if (signal.ShowsDetail)
        {
            pill.Children.Add(new TextBlock
            {
                Text = signal.Detail,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.Brush(SignalTonePalette.Foreground(signal.Tone)),
            });
        }

        ToolTipService.SetToolTip(pill, signal.Label);
        AutomationProperties.SetName(pill, signal.Label);
        return pill;
    }

    private void OnDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // The drag payload is only the card id as plain text, offered as a move, so a drop target
        // must read the text to find the card.
        args.Data.SetText(CardId);
        args.Data.RequestedOperation = DataPackageOperation.Move;
    }

    /// <summary>
    /// Collapsed, unlike hidden, also frees the element's layout space, so hidden rows leave no gap
    /// in the stack panels.
    /// </summary>
    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
