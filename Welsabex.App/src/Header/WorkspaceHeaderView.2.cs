/*
 * Builds a three-column header row: a glyph tile, a title-and-description stack, and a new-task
 * button. The constructor creates every element once, and `Update` rewrites their text, glyph and
 * visibility from a `NavigationSection` using the `NavigationSections` lookups. A click or Ctrl+N
 * on the button raises `CaptureRequested`. Until `Update` is called the header shows no glyph,
 * title or description, and the caller must place `Root` in its own layout.
 */
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Welsabex.App.Header;

// The workspace header: the section's glyph tile, its title and description,
// and the new-task button (Ctrl+N) on the right.
internal sealed class WorkspaceHeaderView
{
    /// <summary>
    /// Only `_root` is exposed, through `Root`; the other fields are kept so `Update` can rewrite
    /// them directly without walking the visual tree.
    /// </summary>
    private readonly Grid _root;
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _description;
    private readonly Button _capture;

    internal WorkspaceHeaderView()
    {
        _icon = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 20,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        // The tile has a fixed 44×44 size and is top-aligned, so it stays level with the title
        // when the description wraps to a second line.
        var tile = new Border
        {
            Child = _icon,
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(16),
            Background = Palette.Brush("WelsabexQuiet"),
            VerticalAlignment = VerticalAlignment.Top,
        };

        // With `NoWrap` the title stays on one line, and the star column it sits in limits its
        // width, so a long title is clipped instead of pushing the button off the row.
        _title = new TextBlock
        {
            FontSize = 35,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = -46,
            Foreground = Palette.Brush("WelsabexInk"),
            TextWrapping = TextWrapping.NoWrap,
        };
        // `MaxLines` and `CharacterEllipsis` together cap the description at two lines and end any
        // longer text with an ellipsis.
        _description = new TextBlock
        {
            FontSize = 15.5,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var copy = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 6,
            Children = { _title, _description },
        };

        _capture = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "\uE710",
                        FontFamily = new FontFamily("Segoe Fluent Icons"),
                        FontSize = 14,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock
                    {
                        Text = "Task",
                        FontSize = 14,
                        FontWeight = FontWeights.Medium,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                },
            },
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Foreground = Palette.Brush("WelsabexAccent"),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Chrome.MakeQuiet(_capture, "WelsabexAccentWash", "WelsabexInset");
        // The accelerator belongs to the button, so Ctrl+N invokes it the same way a click does
        // and both paths reach `CaptureRequested`.
        _capture.KeyboardAccelerators.Add(new KeyboardAccelerator
        {
            Key = VirtualKey.N,
            Modifiers = VirtualKeyModifiers.Control,
        });
        // The button's content is two text blocks, one holding only a glyph, so an explicit
        // automation name gives screen readers one clear label.
        AutomationProperties.SetName(_capture, "New task");
        ToolTipService.SetToolTip(_capture, "New Task (Ctrl+N)");
        // The event carries no data; subscribers decide what a new task means for the current
        // section.
        _capture.Click += (_, _) => CaptureRequested?.Invoke();

        // Column widths are Auto for the tile, Star for the text and Auto for the button, so the
        // text takes the remaining width and the button stays at the right edge.
        _root = new Grid { ColumnSpacing = 16 };
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(tile, 0);
        Grid.SetColumn(copy, 1);
        Grid.SetColumn(_capture, 2);
        _root.Children.Add(tile);
        _root.Children.Add(copy);
        _root.Children.Add(_capture);

        // This margin adds to the grid's 16 column spacing, so the text stops at least 32 px
        // before the button.
        copy.Margin = new Thickness(0, 0, 16, 0);
    }

    internal FrameworkElement Root => _root;
    internal event Action? CaptureRequested;

    /// <summary>
    /// Each call replaces everything the previous call set, so it can be called again on every
    /// section change.
    /// </summary>
    internal void Update(NavigationSection section, bool canCapture)
    {
        _icon.Glyph = NavigationSections.Glyph(section);
        _title.Text = NavigationSections.Title(section);
        var description = NavigationSections.Description(section);
        // A null description becomes an empty, collapsed block, so no blank line remains under the
        // title.
        _description.Text = description ?? string.Empty;
        _description.Visibility = description is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        // When `canCapture` is false the button is collapsed and its Auto column shrinks to fit
        // nothing, which removes the shortcut's target too.
        _capture.Visibility = canCapture ? Visibility.Visible : Visibility.Collapsed;
    }
}
