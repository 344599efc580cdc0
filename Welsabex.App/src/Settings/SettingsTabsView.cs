/*
 * Builds a horizontal strip of pill-shaped buttons, one per entry of SettingsTabs.All, inside a
 * rounded translucent bar marked as a navigation landmark. Each pill keeps its own selected,
 * hovered and focused flags and repaints its fill, glyph and label colours and a thin underline
 * whenever one of them changes. A click goes from the pill's Invoked event to TabChosen with the
 * tab that pill was built for. The view never moves the selection by itself: the owner must call
 * Update with the selected tab. Tabs that SettingsTabs reports as unavailable are disabled,
 * painted faint and never get the underline.
 */
using System.Runtime.InteropServices;
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Welsabex.App.Settings;

/// <summary>A horizontal tab group: one pill per <see cref="SettingsTab"/>, the selected one filled.</summary>
internal sealed class SettingsTabsView
{
  /// <summary>
  /// The three slate shades step from darkest for the selected pill, through hover or focus, to the
  /// resting shade; Paint uses the same one for both glyph and label.
  /// </summary>
  private static readonly Color Slate = Color.FromArgb(255, 0x0F, 0x17, 0x2A);
  private static readonly Color SlateHover = Color.FromArgb(255, 0x34, 0x40, 0x54);
  private static readonly Color SlateRest = Color.FromArgb(255, 0x66, 0x75, 0x8F);
  private static readonly Color BarFill = Color.FromArgb(255, 0xF8, 0xF4, 0xEC);

  private readonly Border _root;
  /// <summary>
  /// Keyed by tab so Update can reach every pill; filled once in the constructor, in
  /// SettingsTabs.All order.
  /// </summary>
  private readonly Dictionary<SettingsTab, TabButton> _tabs = [];

  internal SettingsTabsView()
  {
    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
    foreach (var tab in SettingsTabs.All)
    {
      var button = new TabButton(tab);
      // Each foreach iteration has its own tab variable, so each pill's handler reports its own
      // tab, not the last one.
      button.Invoked += () => TabChosen?.Invoke(tab);
      _tabs[tab] = button;
      row.Children.Add(button.Root);
    }

    _root = new Border
    {
      Child = row,
      Padding = new Thickness(8),
      Background = new SolidColorBrush(BarFill) { Opacity = 0.86 },
      HorizontalAlignment = HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(21),
    };
    // The strip is the pane's landmark: the pill group is announced as navigation.
    AutomationProperties.SetLandmarkType(_root, AutomationLandmarkType.Navigation);
  }

  internal FrameworkElement Root => _root;

  /// <summary>A tab was clicked.</summary>
  internal event Action<SettingsTab>? TabChosen;

  /// <summary>
  /// Every pill repaints; the one whose key equals selected gets the fill, and if no key matches,
  /// none does.
  /// </summary>
  internal void Update(SettingsTab selected)
  {
    foreach (var (tab, button) in _tabs) button.Update(tab == selected);
  }

  private sealed class TabButton
  {
    private readonly Button _root;
    private readonly Grid _wrapper;
    private readonly Border _underline;
    private readonly FontIcon _icon;
    private readonly TextBlock _label;
    private readonly string _title;
    /// <summary>
    /// Null means the tab can be used; otherwise it holds the text shown as the tooltip and
    /// appended to the accessible name.
    /// </summary>
    private readonly string? _unavailable;
    private bool _isSelected;
    private bool _isHovered;
    private bool _isFocused;

    internal TabButton(SettingsTab tab)
    {
      _title = SettingsTabs.Title(tab);
      _unavailable = SettingsTabs.Unavailable(tab);

      _icon = new FontIcon
      {
        Glyph = SettingsTabs.Glyph(tab),
        FontFamily = new FontFamily("Segoe Fluent Icons"),
        FontSize = 15,
        Width = 16,
        Height = 16,
        VerticalAlignment = VerticalAlignment.Center,
      };
      _label = new TextBlock
      {
        Text = _title,
        FontSize = 14.4,
        FontWeight = FontWeights.SemiBold,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
      };
      var content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        VerticalAlignment = VerticalAlignment.Center,
      };
      content.Children.Add(_icon);
      content.Children.Add(_label);

      _root = new Button
      {
        Content = content,
        Padding = new Thickness(10, 8, 10, 8),
        CornerRadius = new CornerRadius(19),
        BorderThickness = new Thickness(0),
        IsEnabled = _unavailable is null,
      };
      Chrome.Clear(_root);
      // The pill and its underline follow explicit hover, focus and selection state.
      _root.PointerEntered += (_, _) => SetHovered(true);
      _root.PointerExited += (_, _) => SetHovered(false);
      _root.GotFocus += (_, _) => SetFocused(true);
      _root.LostFocus += (_, _) => SetFocused(false);
      _root.Click += (_, _) => Invoked?.Invoke();

      // With hit testing off as well, pointer input never reaches an unavailable button, so its
      // hover flag stays false.
      _root.IsHitTestVisible = _unavailable is null;

      _underline = new Border
      {
        Height = 2,
        CornerRadius = new CornerRadius(1),
        Margin = new Thickness(10, 0, 10, 4),
        VerticalAlignment = VerticalAlignment.Bottom,
        IsHitTestVisible = false,
      };

      // The Grid stacks the underline over the bottom edge of the button; the tooltip goes on this
      // wrapper because an unavailable button is neither enabled nor hit-testable.
      _wrapper = new Grid
      {
        Children = { _root, _underline },
        Background = Chrome.Transparent,
      };

      // ToolTipService.SetToolTip takes an object, so the raw string goes in verbatim.
      ToolTipService.SetToolTip(_wrapper, _unavailable ?? _title);
      // The foreground glyph+label are the accessible content: the underline and
      // pill fill are decorative. Named inside the button, hidden from the inert wrapper, so
      // the focused tab announces its name exactly once.
      AutomationProperties.SetName(_root, _unavailable is null ? _title : _title + ". " + _unavailable);
      AutomationProperties.SetAccessibilityView(_wrapper, AccessibilityView.Raw);
      // Paints once here so the pill shows its resting state before the first Update.
      Paint();
    }

    internal FrameworkElement Root => _wrapper;

    internal event Action? Invoked;

    internal void Update(bool isSelected)
    {
      _isSelected = isSelected;
      Paint();
    }

    private void SetHovered(bool hovered)
    {
      // Skips the repaint when a repeated event does not change the flag.
      if (_isHovered == hovered) return;
      _isHovered = hovered;
      Paint();
    }

    private void SetFocused(bool focused)
    {
      if (_isFocused == focused) return;
      _isFocused = focused;
      Paint();
    }

    /// <summary>
    /// Selection outranks hover and focus: a selected, hovered pill gets a white fill at 0.56
    /// opacity and the Slate text, while hover or focus alone gives 0.35 and SlateHover, and
    /// neither gives a transparent fill and SlateRest.
    /// </summary>
    private void Paint()
    {
      _underline.Background = _isSelected && _unavailable is null
        ? HighContrastBrushes.SelectedTabCue
        : Chrome.Transparent;

      if (_unavailable is not null)
      {
        _root.Background = Chrome.Transparent;
        _icon.Foreground = Palette.Brush("WelsabexInkFaint");
        _label.Foreground = Palette.Brush("WelsabexInkFaint");
      }
      else
      {
        _root.Background = _isSelected
          ? new SolidColorBrush(Colors.White) { Opacity = 0.56 }
          : _isHovered || _isFocused
            ? new SolidColorBrush(Colors.White) { Opacity = 0.35 }
            : Chrome.Transparent;
        var slate = _isSelected ? Slate : (_isHovered || _isFocused) ? SlateHover : SlateRest;
        _icon.Foreground = new SolidColorBrush(slate);
        _label.Foreground = new SolidColorBrush(slate);
      }
    }
  }
}
