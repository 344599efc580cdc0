/*
 * Builds one sidebar button out of an icon, a single-line label and an optional count badge, and
 * repaints it whenever its state changes. Selection and the badge count come from the caller
 * through Update, while hover and focus come from the button's own pointer and focus events. Each
 * of these changes leads to Paint, which recomputes every brush, the badge layout and the
 * accessible name from the four state fields. Clicks are passed outward only through Invoked.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Sidebar;

/// <summary>
/// One sidebar destination. It does not know the application layout that hosts it.
/// The input-agnostic contract is <see cref="Invoked"/>, raised by the underlying Button's Click.
/// </summary>
internal sealed class SidebarItem
{
    readonly Button _root;
    readonly FontIcon _icon;
    readonly TextBlock _label;
    readonly Border _badge;
    readonly TextBlock _badgeText;
    readonly string _title;
    /// <summary>
    /// These three flags are the only inputs to the colour choices in Paint. Selection is set by
    /// Update, and hover and focus are set by the event handlers.
    /// </summary>
    bool _isSelected;
    bool _isHovered;
    bool _isFocused;
    /// <summary>
    /// Null means no badge is shown. Zero is a real count and still shows a badge reading 0.
    /// </summary>
    int? _badgeValue;

    internal SidebarItem(Welsabex.App.Shell.NavigationSection section)
        : this(Welsabex.App.Shell.NavigationSections.Title(section), Welsabex.App.Shell.NavigationSections.Glyph(section))
    {
    }

    internal SidebarItem(string title, string glyph)
    {
        _title = title;
        _icon = new()
        {
            Glyph = glyph,
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 15,
            Width = 18,
            VerticalAlignment = VerticalAlignment.Center
        };
        _label = new()
        {
            Text = _title,
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            MaxLines = 1,
        };
        _badgeText = new() { FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _badge = new()
        {
            Child = _badgeText,
            MinWidth = 20,
            MinHeight = 20,
            CornerRadius = new(10),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        // The label column is star-sized so it takes whatever width the icon and badge leave. A
        // long title is then cut with an ellipsis instead of pushing the badge out.
        Grid content = new() { ColumnSpacing = 10 };
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetColumn(_icon, 0); Grid.SetColumn(_label, 1); Grid.SetColumn(_badge, 2);
        content.Children.Add(_icon); content.Children.Add(_label); content.Children.Add(_badge);
        _root = new()
        {
            Content = content,
            Padding = new(12, 10, 12, 10),
            CornerRadius = new(Chrome.Metric("WelsabexControlRadius")),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new(1)
        };
        Chrome.Clear(_root);
        _root.PointerEntered += (_, _) => SetHovered(true);
        _root.PointerExited += (_, _) => SetHovered(false);
        _root.GotFocus += (_, _) => SetFocused(true);
        _root.LostFocus += (_, _) => SetFocused(false);
        // With no subscriber, a click does nothing.
        _root.Click += (_, _) => Invoked?.Invoke();
        Paint();
    }

    internal FrameworkElement Root => _root;
    internal event Action? Invoked;

    /// <summary>
    /// Every call replaces both values. Calling Update(true) with no badge argument clears an
    /// existing badge.
    /// </summary>
    internal void Update(bool isSelected, int? badge = null)
    {
        _isSelected = isSelected;
        _badgeValue = badge;
        Paint();
    }

    /// <summary>
    /// The equality check skips the repaint when a repeated event does not change the flag.
    /// </summary>
    void SetHovered(bool hovered) { if (_isHovered != hovered) { _isHovered = hovered; Paint(); } }
    void SetFocused(bool focused) { if (_isFocused != focused) { _isFocused = focused; Paint(); } }

    void Paint()
    {
        bool active = _isSelected || _isHovered || _isFocused;
        _icon.Foreground = Palette.Brush(active ? "WelsabexAccent" : "WelsabexInkFaint");
        _label.Foreground = Palette.Brush(active ? "WelsabexAccent" : "WelsabexInkSoft");
        // Selection outranks hover and focus. A selected item keeps the accent wash even while
        // hovered.
        _root.Background = _isSelected ? Palette.Brush("WelsabexAccentWash") : _isHovered || _isFocused ? Chrome.Wash("WelsabexInset", .82) : Chrome.Transparent;
        // The accent border only appears for an item that is hovered or focused but not selected.
        _root.BorderBrush = (_isHovered || _isFocused) && !_isSelected ? Chrome.Wash("WelsabexAccent", .18) : Chrome.Transparent;
        // The early return skips the badge styling. It also resets the accessible name to the
        // plain title, so a removed count is no longer announced.
        if (_badgeValue is not { } badge) { _badge.Visibility = Visibility.Collapsed; AutomationProperties.SetName(_root, _title); return; }
        _badge.Visibility = Visibility.Visible;
        _badgeText.Text = badge.ToString(System.Globalization.CultureInfo.CurrentCulture);
        // A one-digit count such as 7 gets no side padding and fits the 20-wide circle. A count of
        // 12 gets 5 on each side, so the badge widens into a pill.
        _badge.Padding = new(badge > 9 ? 5 : 0, 0, badge > 9 ? 5 : 0, 0);
        _badgeText.Foreground = Palette.Brush("WelsabexCritical");
        _badge.Background = Palette.Brush("WelsabexCriticalWash");
        // Screen readers hear the count with the title, for example "title, 12 notifications".
        AutomationProperties.SetName(_root, $"{_title}, {badge} notifications");
    }
}
