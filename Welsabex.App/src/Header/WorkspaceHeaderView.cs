/*
 * Builds one header row in the constructor and keeps it, so the owner places Root once and then
 * repaints it by calling UpdateBrief or Update, which only rewrite the icon glyph, title,
 * description and the visibility of the description and capture button. The capture button, by
 * click or its Ctrl+N accelerator, raises CaptureRequested and leaves the response to the
 * subscriber.
 */
using System;

using Welsabex.App.Shell;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Header;

// The workspace header: a quiet glyph-and-title spine on the left, the capture entry right at edge height. Constant
// across the destinations — only its contents change.
internal sealed class WorkspaceHeaderView
{
    private readonly Grid _root;
    private readonly FontIcon _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _description;
    private readonly Button _capture;

    /// <summary>
    /// All controls are created and wired here exactly once; later updates mutate these same
    /// instances rather than rebuilding the tree.
    /// </summary>
    internal WorkspaceHeaderView()
    {
        _icon = new FontIcon
        {
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"),
            FontSize = 20,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };
        Border mark = new()
        {
            Child = _icon,
            Width = 44,
            Height = 44,
            CornerRadius = new CornerRadius(16),
            Background = Palette.Brush("WelsabexQuiet"),
            VerticalAlignment = VerticalAlignment.Top,
        };

        // The title never wraps; CharacterSpacing is in thousandths of an em, so -46 tightens each
        // gap by 0.046 em, about 1.6 pixels at size 35.
        _title = new TextBlock
        {
            FontSize = 35,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = -46,
            Foreground = Palette.Brush("WelsabexInk"),
            TextWrapping = TextWrapping.NoWrap,
        };
        // A long description wraps to at most two lines, and the rest is cut with an ellipsis.
        _description = new TextBlock
        {
            FontSize = 15.5,
            Foreground = Palette.Brush("WelsabexInkSoft"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        StackPanel text = new()
        {
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { _title, _description },
        };

        StackPanel captureContent = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock { Text = "\uE710", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons"), FontSize = 14, VerticalAlignment = VerticalAlignment.Center },
                new TextBlock { Text = "Task", FontSize = 14, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center },
            },
        };
        _capture = new Button
        {
            Content = captureContent,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Foreground = Palette.Brush("WelsabexAccent"),
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Chrome.MakeQuiet(_capture, "WelsabexAccentWash", "WelsabexInset");
        // The accelerator lives on the button itself, so Ctrl+N reaches the same Click handler as
        // a pointer press.
        _capture.KeyboardAccelerators.Add(new Microsoft.UI.Xaml.Input.KeyboardAccelerator
        {
            Key = Windows.System.VirtualKey.N,
            Modifiers = Windows.System.VirtualKeyModifiers.Control,
        });
        AutomationProperties.SetName(_capture, "New task");
        ToolTipService.SetToolTip(_capture, "New Task (Ctrl+N)");
        // Null-conditional invoke: with no subscriber, a click does nothing.
        _capture.Click += (_, _) => CaptureRequested?.Invoke();

        // Columns are auto, star, auto: the mark and button keep their natural width and the text
        // column takes whatever remains.
        _root = new Grid { ColumnSpacing = 16 };
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(mark, 0);
        Grid.SetColumn(text, 1);
        Grid.SetColumn(_capture, 2);
        _root.Children.Add(mark);
        _root.Children.Add(text);
        _root.Children.Add(_capture);
        // This right margin adds to the 16 column spacing, leaving 32 between the text and the
        // capture button.
        text.Margin = new Thickness(0, 0, 16, 0);
    }

    internal FrameworkElement Root => _root;

    /// <summary>Raised when the capture entry is activated; the owner opens the one consolidated capture modal.</summary>
    internal event Action? CaptureRequested;

    /// <summary>The stationary Brief header: no destination description and no capture entry.</summary>
    internal void UpdateBrief()
    {
        _icon.Glyph = "\uE8A5";
        _title.Text = "Brief";
        _description.Text = string.Empty;
        // Collapsing rather than only clearing the text removes the empty line and its spacing
        // from the stack.
        _description.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        _capture.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>
    /// A non-null surfaceDescription overrides the section's own; only a null result collapses the
    /// line, so an empty surface string still leaves an empty visible line.
    /// </summary>
    internal void Update(NavigationSection section, bool canCapture, string? surfaceDescription = null)
    {
        _icon.Glyph = NavigationSections.Glyph(section);
        _title.Text = NavigationSections.Title(section);
        string? description = surfaceDescription ?? NavigationSections.Description(section);
        _description.Text = description ?? string.Empty;
        _description.Visibility = description is null ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        _capture.Visibility = canCapture ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }
}
