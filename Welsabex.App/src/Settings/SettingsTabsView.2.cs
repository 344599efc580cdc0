/*
 * Builds a horizontal bar of rounded buttons, one per entry in SettingsTabs.All, inside a
 * translucent rounded border marked as a navigation landmark. Clicking a button only raises
 * TabChosen with that button's tab. The view never changes its own selection: the caller must call
 * Update with the chosen tab, which repaints every button. Each TabButton keeps selected, hovered
 * and focused flags and recomputes its colors from them in Paint whenever one changes. A tab with
 * an unavailable message is disabled, ignores pointer input and stays painted in faint ink
 * whatever its state.
 */
using System;
using System.Collections.Generic;
using Welsabex.App.Shell;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Button = Microsoft.UI.Xaml.Controls.Button;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using ToolTipService = Microsoft.UI.Xaml.Controls.ToolTipService;

namespace Welsabex.App.Settings;

/// <summary>
/// Settings section picker. This is presentation only: the shell owns which tab
/// is published, and this view paints that decision in the host window.
/// </summary>
internal sealed class SettingsTabsView
{
    /// <summary>
    /// Fully opaque colors. BarFill is the bar background, drawn at 0.86 opacity. The three slate
    /// values are the icon and label colors for the selected, hovered-or-focused and resting
    /// states.
    /// </summary>
    private static readonly Windows.UI.Color BarFill = Windows.UI.Color.FromArgb(255, 0xF8, 0xF4, 0xEC);
    private static readonly Windows.UI.Color Slate = Windows.UI.Color.FromArgb(255, 0x0F, 0x17, 0x2A);
    private static readonly Windows.UI.Color SlateHover = Windows.UI.Color.FromArgb(255, 0x34, 0x40, 0x54);
    private static readonly Windows.UI.Color SlateRest = Windows.UI.Color.FromArgb(255, 0x66, 0x75, 0x8F);

    private readonly Border _root;
    /// <summary>
    /// Keyed by tab so Update can reach every button. Assignment by index means a duplicate tab in
    /// SettingsTabs.All would replace the earlier entry, while both buttons stay in the row.
    /// </summary>
    private readonly Dictionary<SettingsTab, TabButton> _tabs = [];

    internal SettingsTabsView()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var tab in SettingsTabs.All)
        {
            var button = new TabButton(tab);
            // Each lambda captures its own loop tab, so each button reports the right tab. The
            // event is read at click time, so handlers attached after construction still fire.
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

        AutomationProperties.SetLandmarkType(_root, AutomationLandmarkType.Navigation);
    }

    internal FrameworkElement Root => _root;

    internal event Action<SettingsTab>? TabChosen;

    /// <summary>
    /// Pass the tab the shell has published. A tab with no matching button leaves every button
    /// unselected.
    /// </summary>
    internal void Update(SettingsTab selected)
    {
        // Each button is repainted, including those whose state did not change, so the previously
        // selected tab also loses its highlight.
        foreach (var (tab, button) in _tabs) button.Update(tab == selected);
    }

    private sealed class TabButton
    {
        private readonly FontIcon _icon;
        private readonly Button _root;
        private readonly TextBlock _label;
        private readonly Grid _wrapper;
        private readonly string _title;
        /// <summary>
        /// Null marks a usable tab. Otherwise this text drives the disabled look, the tooltip and
        /// the extra text in the automation name.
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

            _root.PointerEntered += (_, _) => SetHovered(true);
            _root.PointerExited += (_, _) => SetHovered(false);
            _root.GotFocus += (_, _) => SetFocused(true);
            _root.LostFocus += (_, _) => SetFocused(false);
            _root.Click += (_, _) => Invoked?.Invoke();
            // With hit testing off, pointer events never reach the button, so the hover flag stays
            // false for unavailable tabs. The tooltip is therefore attached to the wrapper below
            // rather than the button.
            _root.IsHitTestVisible = _unavailable is null;

            _wrapper = new Grid
            {
                Children = { _root },
                Background = Chrome.Transparent,
            };

            // Unavailable tabs still explain themselves, but the wrapper hides
            // from accessibility to avoid duplicate "Name" plus "tooltip" speech.
            ToolTipService.SetToolTip(_wrapper, _unavailable ?? _title);
            // For example, title "Sync" with unavailable text "Coming soon" is announced as "Sync.
            // Coming soon", while the tooltip shows only "Coming soon".
            AutomationProperties.SetName(_root, _unavailable is null ? _title : $"{_title}. {_unavailable}");
            AutomationProperties.SetAccessibilityView(_wrapper, AccessibilityView.Raw);

            Paint();
        }

        internal FrameworkElement Root => _wrapper;

        internal event Action? Invoked;

        /// <summary>
        /// Always repaints, even when the flag is unchanged, unlike the hover and focus setters.
        /// </summary>
        internal void Update(bool isSelected)
        {
            _isSelected = isSelected;
            Paint();
        }

        private void SetHovered(bool hovered)
        {
            // Skips a repaint when the state is already set, for example on repeated pointer-enter
            // events.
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
        /// Precedence is unavailable, then selected, then hovered or focused, then rest. Each call
        /// creates fresh brushes rather than reusing cached ones.
        /// </summary>
        private void Paint()
        {
            if (_unavailable is not null)
            {
                _root.Background = Chrome.Transparent;
                _icon.Foreground = Palette.Brush("WelsabexInkFaint");
                _label.Foreground = Palette.Brush("WelsabexInkFaint");
                return; // a coming-soon tab never lights up, on hover or focus
            }

            // Selected sections carry a soft white lift; hover/focus states a
            // quieter one. Together they let the active tab sit on the bar as
            // quietly as a tool key, never as a competing color block.
            _root.Background = _isSelected
                ? new SolidColorBrush(Colors.White) { Opacity = .56 }
                : _isHovered || _isFocused
                    ? new SolidColorBrush(Colors.White) { Opacity = .35 }
                    : Chrome.Transparent;

            // Uses the same precedence as the background, so a hovered selected tab keeps the
            // Slate accent rather than SlateHover.
            var accent = _isSelected
                ? Slate
                : _isHovered || _isFocused
                    ? SlateHover
                    : SlateRest;
            _icon.Foreground = new SolidColorBrush(accent);
            _label.Foreground = new SolidColorBrush(accent);
        }
    }
}
