using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App;

internal static class Chrome
{
    internal static SolidColorBrush Transparent { get; } = new(Colors.Transparent);

    /// <summary>
    /// The empty entry names the resting resource, so "ButtonBackground" + "" keys the normal state
    /// alongside the three suffixed ones.
    /// </summary>
    private static readonly string[] States = ["", "PointerOver", "Pressed", "Disabled"];

    /// <summary>
    /// Text boxes have a Focused state where buttons have Pressed, so fields walk this list instead
    /// of States.
    /// </summary>
    private static readonly string[] FieldStates = ["", "PointerOver", "Focused", "Disabled"];

    /// <summary>
    /// Announcing through the live-region event lets screen readers read the element's new content;
    /// with no peer, nothing is raised.
    /// </summary>
    internal static void Announce(UIElement element) =>
        FrameworkElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);

    internal static Border ShellCard(UIElement child, double padding = 20) => new Border
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(Metric("WelsabexCardRadius")),
        Background = Palette.Brush("WelsabexCard"),
        BorderBrush = new SolidColorBrush(Colors.White) { Opacity = 0.18 },
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Paints every visual state of one text box to the same field treatment, focus
    /// included, because the stock focus underline would otherwise show against the
    /// tidy resting border.
    /// </summary>
    internal static T Field<T>(T control)
        where T : Control
    {
        control.FontSize = 14.5;
        control.Foreground = Palette.Brush("WelsabexInk");
        control.Padding = new Thickness(12, 10, 12, 10);
        control.MinHeight = 42;
        control.CornerRadius = new CornerRadius(12);
        control.BorderThickness = new Thickness(1);

        var background = Palette.Brush("WelsabexField");
        // The faint ink at a third of its opacity, shared by every state so hover and focus draw
        // the same border.
        var border = Wash("WelsabexInkFaint", 0.34);
        foreach (var state in FieldStates)
        {
            control.Resources["TextControlBackground" + state] = background;
            control.Resources["TextControlBorderBrush" + state] = border;
        }

        // Holds the focused border to the resting one-pixel width, so focus changes neither the
        // border thickness nor the box size.
        control.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        // The control's own Background and BorderBrush are set too, since the resource keys cover
        // the visual states and these properties cover the control itself.
        control.Background = background;
        control.BorderBrush = border;
        return control;
    }

    /// <summary>
    /// The filled accent button every dialog and settings form leads with, painted on
    /// every visual state so its pressed and disabled states keep the accent treatment.
    /// </summary>
    internal static Button PrimaryButton()
    {
        var ink = new SolidColorBrush(Colors.White);
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(16, 10, 16, 10),
            CornerRadius = new CornerRadius(Metric("WelsabexControlRadius")),
            Foreground = ink,
            BorderThickness = new Thickness(0),
            Background = Palette.Brush("WelsabexAccent"),
        };
        button.Resources["ButtonBackgroundPointerOver"] = Palette.Brush("WelsabexAccent");
        button.Resources["ButtonBackgroundPressed"] = Palette.Brush("WelsabexAccent");
        button.Resources["ButtonBackgroundDisabled"] = Palette.Brush("WelsabexInkFaint");
        foreach (var state in States)
        {
            button.Resources["ButtonBorderBrush" + state] = Transparent;
            button.Resources["ButtonForeground" + state] = ink;
        }

        return button;
    }

    /// <summary>
    /// Holds ContentDialog's primary button to the accent fill with white ink in every
    /// visual state, and to the faint tone when disabled.
    /// </summary>
    internal static void PaintDialogAccent(ContentDialog dialog)
    {
        var ink = new SolidColorBrush(Colors.White);
        foreach (var state in States)
        {
            dialog.Resources["AccentButtonBackground" + state] = state == "Disabled" ? Palette.Brush("WelsabexInkFaint") : Palette.Brush("WelsabexAccent");
            dialog.Resources["AccentButtonForeground" + state] = ink;
            dialog.Resources["AccentButtonBorderBrush" + state] = Transparent;
        }
    }

    /// <summary>
    /// Strips a button to no surface at all and pins its text to its current ink in
    /// every state, since an empty Background falls back to the theme brush. Optional
    /// brushes replace the background and ink of the disabled state.
    /// </summary>
    internal static void Clear(Button button, Brush? disabledBackground = null, Brush? disabledForeground = null)
    {
        foreach (var state in States)
        {
            // A null disabled background stays transparent, so a disabled button shows no surface,
            // just like the other states.
            button.Resources["ButtonBackground" + state] = state == "Disabled" ? (disabledBackground ?? (Brush)Transparent) : Transparent;
            button.Resources["ButtonBorderBrush" + state] = Transparent;
        }

        // Runs after the backgrounds are set and pins whatever Foreground the button already
        // holds, so set the ink before calling.
        PinForeground(button, disabledForeground);
    }

    /// <summary>
    /// Paints a standard button to a chosen fill and ink in every state, so the
    /// disabled control keeps its shape and reads different through the faint ink.
    /// Null rest is transparent, null hover and null disabled fill hold the resting fill.
    /// </summary>
    internal static void Paint(Button button, string foreground, string? rest, string? hover, string? disabledRest = null)
    {
        var restBrush = rest is null ? (Brush)Transparent : Palette.Brush(rest);
        var hoverBrush = hover is null ? restBrush : Palette.Brush(hover);
        var disabledBrush = disabledRest is null ? restBrush : Palette.Brush(disabledRest);
        var inkBrush = Palette.Brush(foreground);
        var dimBrush = Palette.Brush("WelsabexInkFaint");

        button.Background = restBrush;
        button.Foreground = inkBrush;
        button.BorderThickness = new Thickness(0);

        // The same four states as States, resting state first under the empty suffix.
        foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
        {
            button.Resources["ButtonBackground" + state] = state switch
            {
                "PointerOver" or "Pressed" => hoverBrush,
                "Disabled" => disabledBrush,
                _ => restBrush,
            };
            // Disabled always takes the faint ink, whatever foreground was asked for; that is what
            // marks the disabled button apart.
            button.Resources["ButtonForeground" + state] = state == "Disabled" ? dimBrush : inkBrush;
            button.Resources["ButtonBorderBrush" + state] = Transparent;
        }
    }

    /// <summary>
    /// Strips a standard button of the theme's hover grey and border. A null rest is
    /// transparent, a null hover holds the resting wash, and the disabled state keeps
    /// the resting wash rather than falling back to grey.
    /// </summary>
    internal static void MakeQuiet(Button button, string? rest = null, string? hover = null)
    {
        var restBrush = rest is null ? (Brush)Transparent : Palette.Brush(rest);
        var hoverBrush = hover is null ? restBrush : Palette.Brush(hover);
        button.Background = restBrush;
        button.Resources["ButtonBackgroundPointerOver"] = hoverBrush;
        button.Resources["ButtonBackgroundPressed"] = hoverBrush;
        // Disabled reuses the resting brush, not the hover one, so a disabled quiet button matches
        // its idle look.
        button.Resources["ButtonBackgroundDisabled"] = restBrush;
        foreach (var state in States)
            button.Resources["ButtonBorderBrush" + state] = Transparent;
        // Without a Foreground already set, PinForeground returns at once and the theme ink stays.
        PinForeground(button);
    }

    /// <summary>
    /// Re-paints a standard button after construction, holding the same fill, ink and
    /// hover on every visual state so no state falls back to a different theme brush.
    /// A null hover holds the resting fill.
    /// </summary>
    internal static void RepaintButton(Button button, Brush background, Brush foreground, Brush? hover = null)
    {
        ArgumentNullException.ThrowIfNull(button, nameof(button));

        button.Background = background;
        button.Foreground = foreground;
        button.BorderThickness = new Thickness(0);
        foreach (var state in States)
        {
            // Pressed shares the hover brush, so pressing gives no separate feedback beyond hover.
            button.Resources["ButtonBackground" + state] = state is "PointerOver" or "Pressed" ? (hover ?? background) : background;
            button.Resources["ButtonForeground" + state] = foreground;
            button.Resources["ButtonBorderBrush" + state] = Transparent;
        }
    }

    /// <summary>
    /// Copies the palette colour and scales its opacity, leaving the shared palette brush
    /// untouched; for example opacity 1.0 with factor 0.34 gives 0.34. The cast throws if the key
    /// holds anything but a solid brush.
    /// </summary>
    internal static SolidColorBrush Wash(string key, double factor)
    {
        var source = (SolidColorBrush)Palette.Brush(key);
        return new SolidColorBrush(source.Color) { Opacity = source.Opacity * factor };
    }

    /// <summary>
    /// Throws if the key is missing from the app resources or holds a non-double value.
    /// </summary>
    internal static double Metric(string key) => (double)Microsoft.UI.Xaml.Application.Current.Resources[key];

    private static void PinForeground(Button button, Brush? disabled = null)
    {
        // Returns early on a null Foreground, so the state resources never get a null ink.
        if (button.Foreground is not { } rest)
            return;
        foreach (var state in States)
            button.Resources["ButtonForeground" + state] = state == "Disabled" ? (disabled ?? rest) : rest;
    }
}
