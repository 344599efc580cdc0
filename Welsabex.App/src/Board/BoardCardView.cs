/*
 * Builds a kanban card's visual tree in code and keeps it in step with a CardPresentation. The
 * constructor assembles the elements, wires pointer, focus and drag handlers, and then calls
 * Update, which can be called again later to rebind the same view to new data. Two flags,
 * selection and teammate ownership, are the only inputs ApplyEmphasis uses to choose the surface
 * and border brushes. The card's context menu is rebuilt only when the brief changes. A left press
 * that ends without a drag focuses the card with the Pointer cause, and focus raises Selected only
 * when CardFocusSelection allows that cause.
 */
using System;
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Welsabex.App.Board;

/// <summary>
/// One card in a kanban column. It shows a title with an optional kind glyph, a summary,
/// a quiet signal row and an ownership capsule when the card has one. A click focuses the
/// card, a double tap activates it, and a drag carries its id to another column.
/// </summary>
internal sealed class BoardCardView
{
    /// <summary>
    /// The element exposed as Root; it receives every pointer, focus and drag event and holds the
    /// context flyout.
    /// </summary>
    private readonly ContentControl _root;
    private readonly Border _surface;
    private readonly TextBlock _title;
    private readonly TextBlock _summary;
    private readonly TextBlock _notShared;
    private readonly FontIcon _kind;
    private readonly StackPanel _signals;
    private readonly StackPanel _responsibility;
    private readonly Grid _capsule;
    private readonly Canvas _hatch;
    private readonly TextBlock _capsuleLabel;
    private readonly TextBlock _creator;
    private readonly Button _capsuleAction;
    private bool _selected;
    /// <summary>
    /// Set in UpdateCapsule and read by ApplyEmphasis to tint the border when nobody has selected
    /// the card.
    /// </summary>
    private bool _teammateOwned;
    /// <summary>
    /// True only between a left-button press and the following release, and cleared early if a drag
    /// starts.
    /// </summary>
    private bool _clickUnderWay;
    /// <summary>
    /// Recorded in GettingFocus and read in GotFocus, which runs after it for the same focus
    /// change.
    /// </summary>
    private CardFocusCause _focusCause;
    /// <summary>
    /// The last brief applied; UpdateBrief compares against it to avoid rebuilding the menu.
    /// </summary>
    private CardBrief? _brief;
    /// <summary>
    /// Horizontal gap, in layout units, between neighbouring hatch lines.
    /// </summary>
    private const double HatchSpacing = 7;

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
            FontStyle = Windows.UI.Text.FontStyle.Italic,
            Foreground = Palette.Brush("WelsabexInkMeta"),
            Visibility = Visibility.Collapsed,
        };
        _kind = new FontIcon
        {
            FontSize = 14,
            Margin = new Thickness(0, 3, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            Visibility = Visibility.Collapsed,
        };
        // The glyph sits in an Auto column, so a collapsed glyph takes no width, and the title
        // wraps in the remaining star column.
        var title = new Grid();
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_title, 1);
        title.Children.Add(_kind);
        title.Children.Add(_title);
        var text = new StackPanel { Spacing = 6 };
        text.Children.Add(title);
        text.Children.Add(_summary);
        text.Children.Add(_notShared);
        var signals = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        _signals = signals;
        _capsuleLabel = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        _capsuleAction = new Button { FontSize = 11, Padding = new Thickness(8, 2, 8, 2), MinWidth = 0, Visibility = Visibility.Collapsed };
        // The label fills the star column and is trimmed with an ellipsis, while the Auto column
        // keeps the Take or Release button at full width.
        _capsule = new Grid();
        _capsule.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _capsule.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _capsuleLabel.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(_capsuleLabel, 0);
        Grid.SetColumn(_capsuleAction, 1);
        _capsule.Children.Add(_capsuleLabel);
        _capsule.Children.Add(_capsuleAction);
        _capsuleLabel.Margin = new Thickness(0, 0, 8, 0);
        _creator = new TextBlock { FontSize = 11, Foreground = Palette.Brush("WelsabexInkMeta"), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
        _responsibility = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed };
        _responsibility.Children.Add(_capsule);
        _responsibility.Children.Add(_creator);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(text);
        content.Children.Add(_responsibility);
        content.Children.Add(signals);
        // The hatch ignores hit testing, so presses reach the card. It redraws on SizeChanged
        // because its line geometry depends on the canvas size.
        _hatch = new Canvas { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
        _hatch.SizeChanged += (_, e) => DrawHatch(e.NewSize);
        // Both children share one grid cell, and the hatch is added first so the content draws
        // over it.
        var surface = new Grid();
        surface.Children.Add(_hatch);
        surface.Children.Add(content);
        _surface = new Border
        {
            Child = surface,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(26),
            BorderThickness = new Thickness(1),
        };
        _root = new ContentControl { Content = _surface, HorizontalContentAlignment = HorizontalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch, CanDrag = true, IsTabStop = true, UseSystemFocusVisuals = true };
        CardId = card.Id;
        _root.CanDrag = card.MayMutate;
        _root.DragStarting += OnDragStarting;
        // These handlers read the CardId property when they fire, so after a rebind they report
        // the new id.
        _capsuleAction.Click += (_, _) => CapsuleActionInvoked?.Invoke(CardId);
        // This is the only place a click is marked as under way, and only for the left button.
        _root.PointerPressed += (_, args) => _clickUnderWay = args.GetCurrentPoint(_root).Properties.IsLeftButtonPressed;
        _root.PointerReleased += OnPointerReleased;
        // Pressed fires on every tap, whether or not the card ends up selected.
        _root.Tapped += (_, _) => Pressed?.Invoke(CardId);
        // Any focus state other than Pointer or Keyboard is treated as Programmatic.
        _root.GettingFocus += (_, args) =>
            _focusCause = args.FocusState switch
            {
                FocusState.Pointer => CardFocusCause.Pointer,
                FocusState.Keyboard => CardFocusCause.Keyboard,
                _ => CardFocusCause.Programmatic,
            };
        _root.GotFocus += (_, _) =>
        {
            // CardFocusSelection.Selects decides which recorded causes turn focus into selection.
            if (CardFocusSelection.Selects(_focusCause))
                Selected?.Invoke(CardId);
        };
        _root.DoubleTapped += (_, _) => Activated?.Invoke(CardId);
        Update(card);
        ApplyEmphasis();
    }

    internal string CardId { get; private set; }

    internal FrameworkElement Root => _root;

    internal event Action<string>? Selected;

    internal event Action<string>? Pressed;

    internal event Action<string>? Activated;

    internal event Action<string>? CapsuleActionInvoked;

    internal event Action<CardBriefChoice>? BriefChosen;

    /// <summary>The kind glyph and the card's context menu, rebuilt only when the
    /// brief itself changed — a pool rebind onto the same card keeps its open menu.</summary>
    private void UpdateBrief(CardBrief? brief)
    {
        // The glyph, tooltip and automation name are refreshed before the equality check, so they
        // follow the brief even when the menu is kept. A null brief or null KindIcon collapses the
        // glyph.
        _kind.Glyph = brief?.KindIcon ?? string.Empty;
        _kind.Visibility = brief?.KindIcon is null ? Visibility.Collapsed : Visibility.Visible;
        ToolTipService.SetToolTip(_kind, brief?.KindTitle);
        AutomationProperties.SetName(_kind, brief?.KindTitle ?? string.Empty);
        // The static Equals returns true when both values are null or when CardBrief's own
        // equality says they match. The outcome depends on how CardBrief defines equality.
        if (Equals(brief, _brief))
            return;
        _brief = brief;
        // When there is no brief, or the brief offers no actions, the menu is removed entirely.
        if (brief is null || !brief.HasActions)
        {
            _root.ContextFlyout = null;
            return;
        }
        var flyout = new MenuFlyout();
        var techDebt = brief.MoveToTechDebt;
        if (techDebt is not null)
        {
            CardTechDebtMenuItems.AddTo(flyout, techDebt, brief.Busy, () =>
                BriefChosen?.Invoke(new CardBriefChoice.MoveToTechDebt(CardId)));
        }
        var sprint = brief.Sprint;
        if (sprint is not null)
        {
            // While the brief is busy, the whole submenu is disabled rather than its individual
            // items.
            var submenu = new MenuFlyoutSubItem { Text = "Sprint", IsEnabled = !brief.Busy };
            foreach (var entry in sprint.Entries)
            {
                // Putting the card id in the group name keeps radio items in different cards'
                // menus from unchecking one another.
                var item = new RadioMenuFlyoutItem { Text = entry.Label, IsChecked = entry.IsCurrent, GroupName = "sprint-" + CardId };
                var filter = entry.Filter;
                item.Click += (_, _) => BriefChosen?.Invoke(new CardBriefChoice.Sprint(CardId, filter));
                submenu.Items.Add(item);
            }
            flyout.Items.Add(submenu);
        }
        // Both a default and an empty ImmutableArray skip the Kind submenu.
        if (!brief.Kinds.IsDefaultOrEmpty)
        {
            var submenu = new MenuFlyoutSubItem { Text = "Kind", IsEnabled = !brief.Busy };
            foreach (var entry in brief.Kinds)
            {
                var item = new RadioMenuFlyoutItem { Text = entry.Title, IsChecked = entry.IsCurrent, GroupName = "kind-" + CardId };
                var choice = entry.Choice;
                var shown = entry.Shown;
                // The choice carries both the entry's Choice and its Shown value along with the
                // card id.
                item.Click += (_, _) => BriefChosen?.Invoke(new CardBriefChoice.Kind(CardId, choice, shown));
                submenu.Items.Add(item);
            }
            flyout.Items.Add(submenu);
        }
        _root.ContextFlyout = flyout;
    }

    internal void Update(CardPresentation card)
    {
        ArgumentNullException.ThrowIfNull(card);
        // Every visible part is rewritten from the card, so one view can be reused for different
        // cards.
        CardId = card.Id;
        _root.CanDrag = card.MayMutate;
        _title.Text = card.Title;
        _summary.Text = card.Summary;
        _summary.Visibility = Visible(card.ShowsSummary);
        _notShared.Visibility = Visible(card.NotSharedYet);
        // Signal cells are rebuilt on each update. Their visibility follows ShowsSignals, not
        // whether the list has entries.
        _signals.Children.Clear();
        _signals.Visibility = Visible(card.ShowsSignals);
        foreach (var signal in card.Signals)
        {
            _signals.Children.Add(BuildSignal(signal));
        }
        UpdateCapsule(card.Collective);
        UpdateBrief(card.Brief);
        AutomationProperties.SetName(_root, card.AccessibleName);
    }

    /// <summary>The ownership capsule: its label and one Take or Release button when
    /// that action is offered; a teammate-owned capsule reads quiet and carries the hatch.</summary>
    private void UpdateCapsule(CollectiveCapsulePresentation? capsule)
    {
        // The creator line is shown whenever CreatorLine is non-null, even if it is an empty
        // string.
        _responsibility.Visibility = Visible(capsule is not null);
        _creator.Text = capsule?.CreatorLine ?? string.Empty;
        _creator.Visibility = Visible(capsule?.CreatorLine is not null);
        // Without a capsule, the label, button and hatch are reset and the teammate flag is
        // cleared, so the border loses its teammate tint.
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
        // A teammate-owned capsule uses the meta ink, and any other capsule uses the accent
        // colour.
        _capsuleLabel.Foreground = Palette.Brush(capsule.IsTeammateOwned ? "WelsabexInkMeta" : "WelsabexAccent");
        _hatch.Visibility = Visible(capsule.IsTeammateOwned);
        _teammateOwned = capsule.IsTeammateOwned;
        ApplyEmphasis();
        // Take wins over Release. For example, a capsule with both MayTake and MayRelease true
        // shows "Take", and one with neither shows no button.
        string? action = capsule switch
        {
            { MayTake: true } => "Take",
            { MayRelease: true } => "Release",
            _ => null,
        };
        _capsuleAction.Content = action ?? string.Empty;
        _capsuleAction.Visibility = Visible(action is not null);
        AutomationProperties.SetName(_capsule, capsule.Label);
    }

    internal void SetSelected(bool selected)
    {
        // Skipping an unchanged value avoids reassigning brushes and the automation status.
        if (_selected == selected)
            return;
        _selected = selected;
        ApplyEmphasis();
    }

    /// <summary>The ownership hatch: faint diagonal lines across the card's
    /// surface, redrawn whenever the hatch changes size.</summary>
    private void DrawHatch(Windows.Foundation.Size size)
    {
        _hatch.Children.Clear();
        // With a zero or negative size the canvas is left empty, since its children were already
        // cleared above.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }
        var lines = new GeometryGroup();
        // Each line runs at 45 degrees from (x, 0) to (x + H, H). Starting at -H lets lines that
        // begin left of the canvas still cross its lower-left area. For width 20 and height 10, x
        // takes the values -10, -3, 4, 11 and 18, giving five lines.
        for (double x = -size.Height; x < size.Width; x += HatchSpacing)
        {
            lines.Children.Add(new LineGeometry
            {
                StartPoint = new Windows.Foundation.Point(x, 0),
                EndPoint = new Windows.Foundation.Point(x + size.Height, size.Height),
            });
        }
        // All the lines share one GeometryGroup, so the hatch is a single Path element.
        _hatch.Children.Add(new Path { Data = lines, Stroke = Chrome.Wash("WelsabexInkFaint", 0.22), StrokeThickness = 1 });
    }

    private void ApplyEmphasis()
    {
        // Selection overrides ownership: a selected card gets the accent border. Otherwise the
        // border is a faint ink wash for teammate-owned cards or white at 0.18 opacity.
        _surface.Background = Palette.Brush(_selected ? "WelsabexCardHover" : "WelsabexCard");
        _surface.BorderBrush = !_selected
            ? (_teammateOwned ? Chrome.Wash("WelsabexInk", 0.16) : new SolidColorBrush(Microsoft.UI.Colors.White) { Opacity = 0.18 })
            : Chrome.Wash("WelsabexAccent", 0.35);
        // ItemStatus lets assistive technology announce the selected state, and it is empty when
        // the card is not selected.
        AutomationProperties.SetItemStatus(_root, _selected ? "Selected" : string.Empty);
    }

    private static FrameworkElement BuildSignal(CardSignalPresentation signal)
    {
        // The glyph and the detail are each optional and both take their colour from the signal's
        // tone. The label still provides the tooltip and automation name when neither is shown.
        var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Padding = new Thickness(5) };
        if (signal.ShowsGlyph)
        {
            cell.Children.Add(new TextBlock
            {
                Text = signal.Glyph,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.Brush(Welsabex.App.Shell.SignalTonePalette.Foreground(signal.Tone)),
            });
        }
        if (signal.ShowsDetail)
        {
            cell.Children.Add(new TextBlock
            {
                Text = signal.Detail,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Palette.Brush(Welsabex.App.Shell.SignalTonePalette.Foreground(signal.Tone)),
            });
        }
        ToolTipService.SetToolTip(cell, signal.Label);
        AutomationProperties.SetName(cell, signal.Label);
        return cell;
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs args)
    {
        // Focus is requested only when a left press ends without a drag; the Pointer state makes
        // GettingFocus record the Pointer cause.
        if (_clickUnderWay)
        {
            _clickUnderWay = false;
            _root.Focus(FocusState.Pointer);
        }
    }

    private void OnDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        // The drag recognizer owns the press from here; the click it replaces never comes.
        _clickUnderWay = false;
        // The drop target receives the card id as plain text and a requested Move operation.
        args.Data.SetText(CardId);
        args.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
    }

    /// <summary>
    /// Collapsed is used instead of hidden, so hidden parts take no layout space.
    /// </summary>
    private static Visibility Visible(bool visible) =>
        visible ? Visibility.Visible : Visibility.Collapsed;
}
