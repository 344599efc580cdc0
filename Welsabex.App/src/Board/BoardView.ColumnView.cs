/*
 * Builds and drives one board lane's column: a header with title, count and a clear button shown
 * on hover, above a scrolling body that holds the active card strip, an optional blocked section,
 * an inline create button and an optional delete drop zone. The constructor builds the whole
 * element tree once. Update then refreshes text, card strips and visibility from a column
 * presentation, and records whether drag gestures are accepted. Card events from both strips are
 * passed on unchanged, and text drag payloads dropped on the body or the delete zone become move
 * or delete requests. Hover, focus and drop-target flags are kept in fields so visuals change only
 * when a flag flips.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Welsabex.App.Shell;
using Welsabex.Boundary;

namespace Welsabex.App.Board;
/// <summary>
/// The owner reaches the visuals through Root and talks to the column only through Update,
/// OfferLeavingCardsTo and the events below.
/// </summary>
internal sealed class BoardColumnView
{
    /// <summary>
    /// Applied as MinHeight to the active strip and the body, so even an empty lane keeps a
    /// sizeable surface that can take a drop.
    /// </summary>
    private const double ActiveStripMinimumHeight = 178;
    private const double BodyMinimumHeight = 444;
    private readonly Border _root;
    private readonly TextBlock _title;
    private readonly TextBlock _count;
    private readonly Button _clear;
    private readonly Grid _header;
    private readonly Border _body;
    private readonly CardStrip _active = new();
    private readonly StackPanel _blockedSection;
    private readonly CardStrip _blocked = new();
    private readonly TextBlock _blockedCount;
    private readonly StackPanel _create;
    private readonly Button _createButton;
    private readonly Border _deleteZone;
    /// <summary>
    /// Hover and focus are tracked separately and combined in ApplyClearVisibility, so leaving the
    /// header does not hide a button that still has keyboard focus.
    /// </summary>
    private bool _clearHovered;
    private bool _clearFocused;
    /// <summary>
    /// Set by each Update and read by AcceptedOperation during drags, so drops are refused until
    /// the first Update passes true.
    /// </summary>
    private bool _acceptsGesture;
    /// <summary>
    /// Cached targeting state lets SetBodyTargeted and SetDeleteTargeted skip brush work when the
    /// state has not changed.
    /// </summary>
    private bool _bodyTargeted;
    private bool _deleteTargeted;
    /// <summary>
    /// A single static transparent brush is shared by every column's body for its untargeted state.
    /// </summary>
    private static readonly SolidColorBrush Untargeted = new(Microsoft.UI.Colors.Transparent);

    internal BoardColumnView(WorkLane lane)
    {
        Lane = lane;
        _title = new()
        {
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 88,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = LaneInk()
        };
        _count = new()
        {
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = LaneInk()
        };
        // Starts collapsed. Afterwards its Visibility follows whether clearing is offered, and its
        // Opacity follows hover and focus.
        _clear = new()
        {
            Content = new TextBlock { Text = "\uE74D", FontFamily = new("Segoe Fluent Icons"), FontSize = 12.5 },
            Padding = new(6, 2, 6, 2),
            Background = Palette.Brush("WelsabexCriticalWash"),
            Foreground = Palette.Brush("WelsabexCritical"),
            BorderThickness = new(0),
            Visibility = Visibility.Collapsed
        };
        // These are placeholders using false until the first Update supplies the column's
        // ClearsAllSprints value.
        AutomationProperties.SetName(_clear, BoardWords.ClearDoneName(false));
        ToolTipService.SetToolTip(_clear, BoardWords.ClearDoneTooltip(false));
        // No payload is sent. The owner decides which cards a clear removes.
        _clear.Click += (_, _) => ClearRequested?.Invoke();
        _clear.GotFocus += (_, _) => SetClearFocused(true);
        _clear.LostFocus += (_, _) => SetClearFocused(false);

        _header = new()
        {
            ColumnSpacing = 8
        };
        _header.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star)
        });
        _header.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto
        });
        _header.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto
        });
        Grid.SetColumn(_title, 0);
        Grid.SetColumn(_clear, 1);
        Grid.SetColumn(_count, 2);
        _header.Children.Add(_title);
        _header.Children.Add(_clear);
        _header.Children.Add(_count);
        // Hover is tracked on the whole header, so pointing anywhere in it reveals the clear
        // button, not only over the button itself.
        _header.PointerEntered += (_, _) => SetClearHovered(true);
        _header.PointerExited += (_, _) => SetClearHovered(false);
        // A transparent brush, unlike a null background, makes the empty parts of the grid
        // hit-testable, so PointerEntered and PointerExited fire across the full header.
        _header.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        _active.Root.MinHeight = ActiveStripMinimumHeight;
        // Both strips forward to the same events, so listeners cannot tell whether a card sits in
        // the active or the blocked strip.
        _active.CardSelected += id => CardSelected?.Invoke(id);
        _blocked.CardSelected += id => CardSelected?.Invoke(id);
        _active.CardPressed += id => CardPressed?.Invoke(id);
        _blocked.CardPressed += id => CardPressed?.Invoke(id);
        _active.CardActivated += id => CardActivated?.Invoke(id);
        _blocked.CardActivated += id => CardActivated?.Invoke(id);
        _active.CapsuleActionInvoked += id => CapsuleActionInvoked?.Invoke(id);
        _blocked.CapsuleActionInvoked += id => CapsuleActionInvoked?.Invoke(id);
        _active.BriefChosen += choice => BriefChosen?.Invoke(choice);
        _blocked.BriefChosen += choice => BriefChosen?.Invoke(choice);
        _blockedCount = new()
        {
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        var blockedHeader = new Grid
        {
            Margin = new(0, 12, 0, 0),
            ColumnSpacing = 7
        };
        blockedHeader.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto
        });
        blockedHeader.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star)
        });
        blockedHeader.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto
        });
        var blockedIcon = new TextBlock
        {
            Text = "\uE7BA",
            FontFamily = new("Segoe Fluent Icons"),
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        var blockedLabel = new TextBlock
        {
            Text = "BLOCKED",
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            CharacterSpacing = 64,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Palette.Brush("WelsabexCritical")
        };
        Grid.SetColumn(blockedIcon, 0);
        Grid.SetColumn(blockedLabel, 1);
        Grid.SetColumn(_blockedCount, 2);
        blockedHeader.Children.Add(blockedIcon);
        blockedHeader.Children.Add(blockedLabel);
        blockedHeader.Children.Add(_blockedCount);
        // Hidden until Update reports ShowsBlockedSection.
        _blockedSection = new()
        {
            Spacing = 10,
            Visibility = Visibility.Collapsed
        };
        _blockedSection.Children.Add(new Border
        {
            Height = 1,
            Background = Palette.Brush("WelsabexInkFaint"),
            Opacity = .2,
            Margin = new(0, 14, 0, 0)
        });
        _blockedSection.Children.Add(blockedHeader);
        _blockedSection.Children.Add(_blocked.Root);
        var createContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        createContent.Children.Add(new TextBlock
        {
            Text = "\uE710",
            FontFamily = new("Segoe Fluent Icons"),
            FontSize = 13.5,
            VerticalAlignment = VerticalAlignment.Center
        });
        createContent.Children.Add(new TextBlock
        {
            Text = "Task",
            FontSize = 13.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        });
        _createButton = new Button
        {
            Content = createContent,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new(0, 12, 0, 12),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            Foreground = LaneInk(),
            BorderBrush = Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new(1)
        };
        // The request carries this column's lane, so one handler can serve every column.
        _createButton.Click += (_, _) => CreateRequested?.Invoke(Lane);
        _create = new()
        {
            Spacing = 8,
            Visibility = Visibility.Collapsed
        };
        _create.Children.Add(_createButton);
        var deleteZoneContent = new StackPanel
        {
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        deleteZoneContent.Children.Add(new TextBlock
        {
            Text = "\uE74D",
            FontFamily = new("Segoe Fluent Icons"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInkMeta")
        });
        deleteZoneContent.Children.Add(new TextBlock
        {
            Text = "Drop to delete",
            FontSize = 12.5,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = Palette.Brush("WelsabexInkMeta")
        });
        // Nested inside the body, which also accepts drops. Its handlers mark events handled so
        // the body's move logic does not run for the same drag.
        _deleteZone = new()
        {
            Child = deleteZoneContent,
            Padding = new(0, 18, 0, 18),
            Margin = new(0, 24, 0, 0),
            CornerRadius = new(16),
            Background = Palette.Brush("WelsabexInset"),
            BorderBrush = Palette.Brush("WelsabexInkFaint"),
            BorderThickness = new(1),
            AllowDrop = true,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetName(_deleteZone, "Drop a completed task here to delete it");
        _deleteZone.DragOver += OnDeleteZoneDragOver;
        _deleteZone.Drop += OnDeleteZoneDrop;
        _deleteZone.DragLeave += (_, _) => SetDeleteTargeted(false);
        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(_active.Root);
        content.Children.Add(_blockedSection);
        content.Children.Add(_create);
        content.Children.Add(_deleteZone);
        // The transparent background makes the whole padded area a drop target, not just the cards
        // inside it.
        _body = new()
        {
            Child = content,
            MinHeight = BodyMinimumHeight,
            Padding = new(2),
            CornerRadius = new(20),
            AllowDrop = true,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent)
        };
        _body.DragOver += OnBodyDragOver;
        _body.Drop += OnBodyDrop;
        _body.DragLeave += (_, _) => SetBodyTargeted(false);
        // Horizontal scrolling is disabled, so content width is bound to the column and only
        // vertical overflow scrolls.
        var scroller = new ScrollViewer
        {
            Content = _body,
            Padding = new(0, 0, 18, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        var inner = new Grid
        {
            RowSpacing = 12
        };
        inner.RowDefinitions.Add(new()
        {
            Height = GridLength.Auto
        });
        inner.RowDefinitions.Add(new()
        {
            Height = new(1, GridUnitType.Star)
        });
        Grid.SetRow(_header, 0);
        Grid.SetRow(scroller, 1);
        inner.Children.Add(_header);
        inner.Children.Add(scroller);
        // The width is fixed at the metrics minimum rather than stretching with the available
        // space.
        _root = new()
        {
            Width = BoardColumnMetrics.MinWidth,
            Padding = new(16),
            CornerRadius = new(24),
            Background = ColumnWash(),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.White) { Opacity = .16 },
            BorderThickness = new(1),
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = inner
        };
    }

    private static SolidColorBrush ColumnWash()
    {
        // Assumes the palette entry is a SolidColorBrush and throws otherwise. A new brush is
        // built so the shared palette brush is not changed. For example, a source opacity of 1
        // gives 0.62, and 0.5 gives 0.31.
        var source = (SolidColorBrush)Palette.Brush("WelsabexQuiet");
        return new(source.Color) { Opacity = source.Opacity * 0.62 };
    }

    private static SolidColorBrush LaneInk()
    {
        // Keeps the ink color but replaces its opacity with a fixed .88, returning a fresh brush
        // on every call.
        var source = (SolidColorBrush)Palette.Brush("WelsabexInk");
        return new(source.Color) { Opacity = .88 };
    }

    internal WorkLane Lane { get; }

    /// <summary>
    /// Assigns rather than subscribes, so a later call replaces the earlier handler on both strips.
    /// </summary>
    internal void OfferLeavingCardsTo(Action<string, FrameworkElement> handler)
    {
        _active.CardLeaving = handler;
        _blocked.CardLeaving = handler;
    }

    internal event Action<string, WorkLane>? MoveRequested;
    internal event Action<WorkLane>? CreateRequested;
    internal event Action? ClearRequested;
    internal event Action<string>? DeleteRequested;
    internal event Action<string>? CardSelected;
    internal event Action<string>? CardPressed;
    internal event Action<string>? CardActivated;
    internal event Action<string>? CapsuleActionInvoked;
    internal event Action<CardBriefChoice>? BriefChosen;
    internal FrameworkElement Root => _root;

    /// <summary>
    /// Throws on a null column. The steps are ordered so the Tag is stored before
    /// ApplyClearVisibility reads it, and both drop highlights are reset last so no highlight
    /// survives a refresh.
    /// </summary>
    internal void Update(BoardColumnPresentation column, string? selectedCardId, bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(column);
        _acceptsGesture = acceptsGesture;
        // The uppercase form is used only for display. Automation names and the create label below
        // keep the title as given.
        _title.Text = column.Title.ToUpperInvariant();
        _count.Text = column.Count.ToString(CultureInfo.CurrentCulture);
        // For example, a title of Done with Count 1 reads "Done, 1 task", and Count 0 or 3 reads
        // "Done, 0 tasks" or "Done, 3 tasks".
        AutomationProperties.SetName(_header, $"{column.Title}, {column.Count} {(column.Count == 1 ? "task" : "tasks")}");
        var name = $"New {column.Title} task";
        AutomationProperties.SetName(_createButton, name);
        ToolTipService.SetToolTip(_createButton, name);
        _active.Update(column.ActiveCards, selectedCardId);
        _blocked.Update(column.BlockedCards, selectedCardId);
        _blockedSection.Visibility = Visible(column.ShowsBlockedSection);
        _blockedCount.Text = column.BlockedCards.Count.ToString(CultureInfo.CurrentCulture);
        _create.Visibility = Visible(column.SupportsInlineTaskCreation);
        // The create button stays enabled whatever acceptsGesture is, while the clear button is
        // gated by it.
        _createButton.IsEnabled = true;
        _clear.IsEnabled = acceptsGesture;
        ToolTipService.SetToolTip(_clear, BoardWords.ClearDoneTooltip(column.ClearsAllSprints));
        AutomationProperties.SetName(_clear, BoardWords.ClearDoneName(column.ClearsAllSprints));
        // The Tag holds whether clearing is offered. ApplyClearVisibility tests `is true`, so null
        // or a non-bool value counts as not offered.
        _clear.Tag = column.OffersClearCompleted;
        ApplyClearVisibility();
        _deleteZone.Visibility = Visible(column.OffersDeleteDropZone);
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
    /// Visibility decides whether the button exists in layout, and Opacity only hides it visually.
    /// When offered but neither hovered nor focused, it stays Visible with opacity 0 and can still
    /// take keyboard focus, which then raises opacity to 1. When not offered, it is Collapsed
    /// regardless of hover.
    /// </summary>
    private void ApplyClearVisibility()
    {
        var eligible = _clear.Tag is true;
        _clear.Visibility = Visible(eligible);
        _clear.Opacity = _clearHovered || _clearFocused ? 1 : 0;
    }

    /// <summary>
    /// Leaves the event unhandled, unlike the delete zone, because nothing above the body needs to
    /// be kept from seeing it.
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
        // The enclosing lane also accepts moves. Keep its ordinary move indicator from overriding
        // the more specific destructive outcome shown while the pointer is over this zone.
        args.Handled = true;
    }

    /// <summary>
    /// Any text payload qualifies while gestures are accepted. Whether the text is a usable card id
    /// is only checked on drop, by DroppedCardId.
    /// </summary>
    private DataPackageOperation AcceptedOperation(DragEventArgs args)
        => _acceptsGesture && args.DataView.Contains(StandardDataFormats.Text)
            ? DataPackageOperation.Move
            : DataPackageOperation.None;

    /// <summary>
    /// The highlight is cleared before the await, so it disappears even if reading the payload
    /// fails. ConfigureAwait(true) resumes on the UI thread, so MoveRequested is raised there.
    /// </summary>
    private async void OnBodyDrop(object sender, DragEventArgs args)
    {
        SetBodyTargeted(false);
        var id = await DroppedCardId(args).ConfigureAwait(true);
        if (id is not null) MoveRequested?.Invoke(id, Lane);
    }

    private async void OnDeleteZoneDrop(object sender, DragEventArgs args)
    {
        SetDeleteTargeted(false);
        // Marking the drop handled stops it from bubbling to the body, which would otherwise also
        // raise MoveRequested for the card being deleted.
        args.Handled = true;
        var id = await DroppedCardId(args).ConfigureAwait(true);
        if (id is not null) DeleteRequested?.Invoke(id);
    }

    /// <summary>
    /// Treats the payload text as the card id. It returns null when there is no text format, when
    /// the text is null or empty, or when reading throws, and callers then raise nothing.
    /// </summary>
    private static async Task<string?> DroppedCardId(DragEventArgs args)
    {
        if (!args.DataView.Contains(StandardDataFormats.Text)) return null;
        // The deferral keeps the drop operation open across the asynchronous read. It is taken
        // only after the format check and is completed in finally on every path that took it.
        var deferral = args.GetDeferral();
        try
        {
            var text = await args.DataView.GetTextAsync();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch
        {
            return null;
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// DragOver fires repeatedly while the pointer moves, so the early return avoids resetting the
    /// brush each time.
    /// </summary>
    private void SetBodyTargeted(bool targeted)
    {
        if (_bodyTargeted == targeted) return;
        _bodyTargeted = targeted;
        // Keep this body the same size when it becomes a drop target. The column above it already
        // identifies the lane; this surface only shows that the pointer is inside a move target.
        _body.Background = targeted
            ? Palette.Brush("WelsabexAccentWash")
            : Untargeted;
    }

    /// <summary>
    /// Switches both fill and border between the critical and the neutral inset palette keys
    /// together, so the zone never shows a mixed state.
    /// </summary>
    private void SetDeleteTargeted(bool targeted)
    {
        if (_deleteTargeted == targeted) return;
        _deleteTargeted = targeted;
        _deleteZone.Background = Palette.Brush(targeted ? "WelsabexCriticalWash" : "WelsabexInset");
        _deleteZone.BorderBrush = Palette.Brush(targeted ? "WelsabexCritical" : "WelsabexInkFaint");
    }

    /// <summary>
    /// Collapsed removes the element from layout, so hidden sections take no space in the column.
    /// </summary>
    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
}
