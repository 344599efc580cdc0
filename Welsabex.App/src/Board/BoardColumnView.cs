/*
 * Builds and drives one board column in WinUI code: a header with title, count and a
 * hover-revealed clear button, and a scrolling body that stacks the active card strip, an optional
 * blocked section, an inline create button and a delete drop zone. The constructor builds the
 * control tree once, and each Update call pushes a new presentation snapshot into it and clears
 * any leftover drag highlight. Drag and drop carries a card id as plain text. Drops on the body
 * raise MoveRequested with this column's lane, and drops on the delete zone raise DeleteRequested.
 * Card events from both strips are re-raised through the column's own events, so owners subscribe
 * once per column.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Welsabex.App.Shell;

namespace Welsabex.App.Board;

internal sealed class BoardColumnView
{
    /// <summary>
    /// Keeps the active strip tall enough to stay a visible drop area even when it holds no cards.
    /// </summary>
    private const double ActiveStripMinimumHeight = 178d;
    /// <summary>
    /// Gives the droppable body a usable height when the column has few or no cards.
    /// </summary>
    private const double BodyMinimumHeight = 444d;

    private readonly Border _root;
    private readonly TextBlock _title;
    private readonly TextBlock _count;
    private readonly Button _clear;
    private readonly Grid _header;
    private readonly CardStrip _active = new();
    private readonly CardStrip _blocked = new();
    private readonly StackPanel _blockedSection;
    private readonly TextBlock _blockedCount;
    private readonly StackPanel _create;
    private readonly Button _createButton;
    private readonly Border _deleteZone;
    /// <summary>
    /// Hover and focus flags are combined by ApplyClearVisibility: the clear button is opaque while
    /// either one is set.
    /// </summary>
    private bool _clearHovered;
    private bool _clearFocused;
    /// <summary>
    /// Copied from the last Update; drag-over accepts a move only while this is true.
    /// </summary>
    private bool _acceptsGesture;
    /// <summary>
    /// Cached highlight states let the setters skip reassigning brushes when nothing changed.
    /// </summary>
    private bool _bodyTargeted;
    private bool _deleteTargeted;
    private readonly Border _body;
    /// <summary>
    /// Static, so a single transparent brush is shared by every column's body when it is not
    /// highlighted.
    /// </summary>
    private static readonly SolidColorBrush Untargeted = new(Colors.Transparent);

    internal BoardColumnView(Welsabex.Boundary.WorkLane lane)
    {
        Lane = lane;
        _title = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 88,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInkMeta")
        };
        _count = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        // Starts collapsed; ApplyClearVisibility shows it once an Update offers clear-completed.
        _clear = new Button
        {
            Padding = new Thickness(6, 2, 6, 2),
            Background = Palette.Brush("WelsabexCriticalWash"),
            Foreground = Palette.Brush("WelsabexCritical"),
            BorderThickness = new Thickness(0),
            Visibility = Visibility.Collapsed,
            Content = new TextBlock
            {
                Text = "\uE74D",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 12.5
            }
        };
        AutomationProperties.SetName(_clear, "Clear Done tasks");
        ToolTipService.SetToolTip(_clear, "Clear completed tasks");
        // Carries no payload; the subscriber decides which cards count as completed.
        _clear.Click += (_, _) => ClearRequested?.Invoke();
        // Focus keeps the button opaque, so tabbing to it reveals it just as hovering the header
        // does.
        _clear.GotFocus += (_, _) => SetClearFocused(true);
        _clear.LostFocus += (_, _) => SetClearFocused(false);

        // Three columns: the title takes the remaining width, and the clear button and count size
        // to their content on the right.
        _header = new Grid { ColumnSpacing = 8 };
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_title, 0);
        Grid.SetColumn(_clear, 1);
        Grid.SetColumn(_count, 2);
        _header.Children.Add(_title);
        _header.Children.Add(_clear);
        _header.Children.Add(_count);
        // Hovering anywhere on the header, not only over the button itself, reveals the clear
        // button.
        _header.PointerEntered += (_, _) => SetClearHovered(true);
        _header.PointerExited += (_, _) => SetClearHovered(false);
        // A transparent brush, unlike no brush, makes the empty parts of the header hit-testable,
        // so PointerEntered fires across the whole row.
        _header.Background = new SolidColorBrush(Colors.Transparent);
        _active.Root.MinHeight = ActiveStripMinimumHeight;
        // Both strips forward into the same events, so subscribers cannot tell an active card from
        // a blocked one by the event alone.
        _active.CardSelected += id => CardSelected?.Invoke(id);
        _blocked.CardSelected += id => CardSelected?.Invoke(id);
        _active.CardActivated += id => CardActivated?.Invoke(id);
        _blocked.CardActivated += id => CardActivated?.Invoke(id);
        _active.CapsuleActionInvoked += id => CapsuleActionInvoked?.Invoke(id);
        _blocked.CapsuleActionInvoked += id => CapsuleActionInvoked?.Invoke(id);

        var blockedLabel = new TextBlock
        {
            Text = "BLOCKED",
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 64,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        _blockedCount = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        var blockedTitle = new Grid { ColumnSpacing = 7, Margin = new Thickness(0, 12, 0, 0) };
        blockedTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        blockedTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        blockedTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var blockedIcon = new TextBlock
        {
            Text = "\uE7BA",
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        Grid.SetColumn(blockedIcon, 0);
        Grid.SetColumn(blockedLabel, 1);
        Grid.SetColumn(_blockedCount, 2);
        blockedTitle.Children.Add(blockedIcon);
        blockedTitle.Children.Add(blockedLabel);
        blockedTitle.Children.Add(_blockedCount);

        // Hidden until an Update reports that the column shows a blocked section.
        _blockedSection = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed };
        // Thin faint divider between the active cards and the blocked heading.
        _blockedSection.Children.Add(new Border { Height = 1, Background = Palette.Brush("WelsabexInkFaint"), Opacity = 0.2, Margin = new Thickness(0, 14, 0, 0) });
        _blockedSection.Children.Add(blockedTitle);
        _blockedSection.Children.Add(_blocked.Root);

        _createButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(0, 12, 0, 12),
            Background = new SolidColorBrush(Colors.Transparent),
            Foreground = Palette.Brush("WelsabexInkMeta"),
            BorderBrush = Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new Thickness(1),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "\uE710",
                        FontFamily = new FontFamily("Segoe Fluent Icons"),
                        FontSize = 13.5,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = "Task",
                        FontSize = 13.5,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            }
        };
        // Passes this column's lane so one handler can serve every column.
        _createButton.Click += (_, _) => CreateRequested?.Invoke(Lane);

        _create = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
        _create.Children.Add(_createButton);

        // Accepts drops independently of the body and stays collapsed unless the presentation
        // offers a delete drop zone.
        _deleteZone = new Border
        {
            Padding = new Thickness(0, 18, 0, 18),
            Margin = new Thickness(0, 24, 0, 0),
            CornerRadius = new CornerRadius(16),
            Background = Palette.Brush("WelsabexInset"),
            BorderBrush = Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new Thickness(1),
            AllowDrop = true,
            Visibility = Visibility.Collapsed,
            Child = new StackPanel
            {
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "\uE74D",
                        FontFamily = new FontFamily("Segoe Fluent Icons"),
                        FontSize = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = Palette.Brush("WelsabexInkMeta")
                    },
                    new TextBlock
                    {
                        Text = "Drop to delete",
                        FontSize = 12.5,
                        FontWeight = FontWeights.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = Palette.Brush("WelsabexInkMeta")
                    }
                }
            }
        };
        AutomationProperties.SetName(_deleteZone, "Drop a completed task here to delete it");
        // Leaving the zone only clears its highlight; the next DragOver recomputes it.
        _deleteZone.DragOver += OnDeleteZoneDragOver;
        _deleteZone.Drop += OnDeleteZoneDrop;
        _deleteZone.DragLeave += (_, _) => SetDeleteTargeted(false);

        // Vertical order inside the body: active cards, blocked section, create button, delete
        // zone.
        var tasks = new StackPanel { Spacing = 14 };
        tasks.Children.Add(_active.Root);
        tasks.Children.Add(_blockedSection);
        tasks.Children.Add(_create);
        tasks.Children.Add(_deleteZone);

        // The whole body is a drop target, so a card can be dropped anywhere in the column, not
        // only onto a strip.
        _body = new Border
        {
            Child = tasks,
            MinHeight = BodyMinimumHeight,
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(Colors.Transparent),
            AllowDrop = true
        };
        _body.DragOver += OnBodyDragOver;
        _body.Drop += OnBodyDrop;
        _body.DragLeave += (_, _) => SetBodyTargeted(false);

        // Only vertical scrolling is allowed; the right padding leaves an 18-pixel gutter beside
        // the cards.
        var scroll = new ScrollViewer
        {
            Content = _body,
            Padding = new Thickness(0, 0, 18, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // The header row sizes to its content and the scroller fills the rest of the column's
        // height.
        var content = new Grid { RowSpacing = 12 };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_header, 0);
        Grid.SetRow(scroll, 1);
        content.Children.Add(_header);
        content.Children.Add(scroll);

        _root = new Border
        {
            Width = BoardColumnMetrics.MinWidth,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(24),
            Background = ColumnWash(),
            BorderBrush = new SolidColorBrush(Colors.White) { Opacity = 0.16 },
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = content
        };
    }

    /// <summary>
    /// Builds a new brush from the shared palette brush, so the shared resource is never changed. A
    /// source opacity of 1.0 becomes 0.62, and 0.5 becomes 0.31. The cast throws if the resource is
    /// not a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush ColumnWash()
    {
        var source = (SolidColorBrush)Palette.Brush("WelsabexQuiet");
        return new SolidColorBrush(source.Color) { Opacity = source.Opacity * 0.62 };
    }

    internal Welsabex.Boundary.WorkLane Lane { get; }

    /// <summary>
    /// Assigns the same handler to both strips, so cards leaving the active or the blocked strip go
    /// to one callback with the card id and its element.
    /// </summary>
    internal void OfferLeavingCardsTo(Action<string, FrameworkElement> handler)
    {
        _active.CardLeaving = handler;
        _blocked.CardLeaving = handler;
    }

    internal FrameworkElement Root => _root;

    /// <summary>
    /// Raised after a body drop with the dropped text as the card id and this column's lane as the
    /// destination.
    /// </summary>
    internal event Action<string, Welsabex.Boundary.WorkLane>? MoveRequested;
    internal event Action<Welsabex.Boundary.WorkLane>? CreateRequested;
    internal event Action? ClearRequested;
    internal event Action<string>? DeleteRequested;
    internal event Action<string>? CardSelected;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;

    /// <summary>
    /// Refreshes every piece of column state from a snapshot and throws on a null column. Call it
    /// whenever the data, the selection or the gesture permission changes, since the drag handlers
    /// and the clear button read what it stores.
    /// </summary>
    internal void Update(
        BoardColumnPresentation column,
        string? selectedCardId,
        bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(column);

        _acceptsGesture = acceptsGesture;
        _title.Text = column.Title.ToUpperInvariant();
        _count.Text = column.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // Screen readers hear the unmodified title with a pluralised count: a count of 1 yields "1
        // task", and 0 or 3 yields "0 tasks" or "3 tasks".
        AutomationProperties.SetName(_header, $"{column.Title}, {column.Count} {(column.Count == 1 ? "task" : "tasks")}");
        var createLabel = $"New {column.Title} task";
        AutomationProperties.SetName(_createButton, createLabel);
        ToolTipService.SetToolTip(_createButton, createLabel);
        _active.Update(column.ActiveCards, selectedCardId);
        _blocked.Update(column.BlockedCards, selectedCardId);
        _blockedSection.Visibility = Visible(column.ShowsBlockedSection);
        _blockedCount.Text = column.BlockedCards.Count.ToString(System.Globalization.CultureInfo.CurrentCulture);
        _create.Visibility = Visible(column.SupportsInlineTaskCreation);
        // The create button is enabled regardless of acceptsGesture, while the clear button below
        // follows it.
        _createButton.IsEnabled = true;
        _clear.IsEnabled = acceptsGesture;
        // The offered flag is kept in Tag so hover and focus handlers can reapply visibility later
        // without the snapshot.
        _clear.Tag = column.OffersClearCompleted;
        ApplyClearVisibility();
        _deleteZone.Visibility = Visible(column.OffersDeleteDropZone);
        // Clears any highlight left from a previous drag, since the targeted flags persist across
        // updates.
        SetDeleteTargeted(false);
        SetBodyTargeted(false);
    }

    private void SetClearHovered(bool hovered)
    {
        _clearHovered = hovered;
        ApplyClearVisibility();
    }

    private void SetClearFocused(bool focused)
    {
        _clearFocused = focused;
        ApplyClearVisibility();
    }

    /// <summary>
    /// Visibility comes from the offered flag, and opacity from hover or focus. Before the first
    /// Update, Tag is not a bool, so the button stays collapsed. When offered but neither hovered
    /// nor focused, it is Visible with opacity 0, so it keeps its header slot and the count does
    /// not shift when it appears.
    /// </summary>
    private void ApplyClearVisibility()
    {
        var offered = _clear.Tag is bool value && value;
        _clear.Visibility = Visible(offered);
        _clear.Opacity = _clearHovered || _clearFocused ? 1 : 0;
    }

    /// <summary>
    /// Handled is left unset here, unlike in the delete zone, and the body lights up only when a
    /// move is accepted.
    /// </summary>
    private void OnBodyDragOver(object sender, DragEventArgs args)
    {
        args.AcceptedOperation = AcceptedOperation(args);
        SetBodyTargeted(args.AcceptedOperation == DataPackageOperation.Move);
    }

    private void OnDeleteZoneDragOver(object sender, DragEventArgs args)
    {
        args.AcceptedOperation = AcceptedOperation(args);
        SetDeleteTargeted(args.AcceptedOperation == DataPackageOperation.Move);
        // Marking the event handled stops it bubbling to the body, which contains the delete zone,
        // so only one target is highlighted at a time.
        args.Handled = true;
    }

    /// <summary>
    /// Accepts a move only when gestures are allowed and the package carries text. The text itself
    /// is not read or checked here.
    /// </summary>
    private DataPackageOperation AcceptedOperation(DragEventArgs args)
    {
        if (!_acceptsGesture || !args.DataView.Contains(StandardDataFormats.Text))
        {
            return DataPackageOperation.None;
        }

        return DataPackageOperation.Move;
    }

    /// <summary>
    /// An async void handler, as event handlers require. The highlight is cleared before awaiting
    /// so it disappears immediately.
    /// </summary>
    private async void OnBodyDrop(object sender, DragEventArgs args)
    {
        SetBodyTargeted(false);
        var cardId = await DroppedCardId(args);
        if (cardId is not null)
        {
            MoveRequested?.Invoke(cardId, Lane);
        }
    }

    private async void OnDeleteZoneDrop(object sender, DragEventArgs args)
    {
        SetDeleteTargeted(false);
        // Set before the await, because after the first await the routed event has already
        // continued to the body.
        args.Handled = true;
        var cardId = await DroppedCardId(args);
        if (cardId is not null)
        {
            DeleteRequested?.Invoke(cardId);
        }
    }

    /// <summary>
    /// Returns null when the package has no text, when reading fails or when the text is empty, so
    /// callers only check for null. The deferral keeps the drop operation open while the text is
    /// read asynchronously, and the finally block completes it on every path once it has been
    /// taken.
    /// </summary>
    private static async Task<string?> DroppedCardId(DragEventArgs args)
    {
        if (!args.DataView.Contains(StandardDataFormats.Text))
        {
            return null;
        }

        var deferral = args.GetDeferral();
        try
        {
            var text = await args.DataView.GetTextAsync();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Returns early when the state is unchanged, because DragOver fires repeatedly during a drag
    /// and would otherwise reassign the brush each time.
    /// </summary>
    private void SetBodyTargeted(bool targeted)
    {
        if (_bodyTargeted == targeted)
        {
            return;
        }

        _bodyTargeted = targeted;
        _body.Background = targeted
            ? Palette.Brush("WelsabexAccentWash")
            : Untargeted;
    }

    /// <summary>
    /// Swaps the background and border together between the critical and the neutral palette
    /// entries, skipping the work when the state is unchanged.
    /// </summary>
    private void SetDeleteTargeted(bool targeted)
    {
        if (_deleteTargeted == targeted)
        {
            return;
        }

        _deleteTargeted = targeted;
        _deleteZone.Background = Palette.Brush(targeted ? "WelsabexCriticalWash" : "WelsabexInset");
        _deleteZone.BorderBrush = Palette.Brush(targeted ? "WelsabexCritical" : "WelsabexInkFaint");
    }

    /// <summary>
    /// Maps false to Collapsed rather than Hidden, so a hidden section takes no layout space.
    /// </summary>
    private static Visibility Visible(bool visible) =>
        visible ? Visibility.Visible : Visibility.Collapsed;
}
