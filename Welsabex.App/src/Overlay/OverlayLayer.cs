namespace Welsabex.App.Overlay;

using Boundary;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Shell;
using Windows.Foundation;
using Windows.System;
using Text = Microsoft.UI.Text;

/// <summary>
/// The window's overlay host: draws the open <see cref="ShellOverlay"/> centred over the content under a dim catcher and
/// answers it as the shell says rather than as the sheet acted.
///
/// <para>The shell holds the open overlay and its effect completions; this draws that overlay and reports the person's
/// answer as it is normalised at the window seam. It carries no overlay's questions. A sheet is one overlay case it is registered
/// for (<see cref="Register{TOverlay, TPresentation}"/> pairs the case from its type); an overlay which case nothing was
/// registered for gets its cancel and no sheet - a bug reads as a refused close rather than an unanswerable screen. The
/// projection runs on every redraw, so a sheet presented from overlay state re-presents when that state changes under its
/// eyes.</para>
/// <para>Every close - the catcher, the Cancel button, Escape - is the overlay's `Cancel` traffic; only `Confirm` writes.
/// Every answer is laid against the overlay it was got for (the one its prompt or sheet was drawn from), so an answer the
/// seam no longer has open is ignored; what a cancel carries is what
/// <see cref="OverlayAnswer.CancelOf(ShellOverlay, string)"/> makes of it.</para>
/// <para>Opening one returns keyboard focus to where it belongs - the control that was focused when it opened comes back
/// when it closes, and a sheet asks for its own target (<see cref="OverlayLayer"/> `Render.InitialFocus`) once, where it is first drawn.</para>
/// </summary>
internal sealed class OverlayLayer
{
    private readonly Action<ShownOverlay, OverlayAnswer> _answer;
    private readonly Border _panel;
    private readonly StackPanel _confirmation;
    private readonly TextBlock _title;
    private readonly TextBlock _message;
    private readonly TextBox _note;
    private Func<string, string, bool>? _noteAccepts;
    private readonly Button _cancel;
    private readonly StackPanel _buttons;
    private Button _confirm;

    /// <summary>The overlay the sheet is showing - the one an answer could still mean.</summary>
    private ShownOverlay? _shown;

    /// <summary>The overlay last drawn: a confirmation is redrawn and a sheet's focus set again only when the overlay
    /// shown differs from it or the layer is opening.</summary>
    private ShownOverlay? _lastDrawn;

    private readonly Dictionary<Type, Sheet> _sheets = [];

    /// <summary>
    /// <see cref="GetDoubleClickTime"/>: the confirmation is confirmed by a click and a key both, and a prompt that
    /// answered on the second click of a quick double-click opening it would confirm what was never asked.
    /// So a confirmation cannot be confirmed inside the system's own double-click window of when it was drawn.
    /// </summary>
    /// <see cref="ShowConfirmation"/>
    private long _confirmationShownAt;

    /// <summary>The overlay a Cancel was posted at the seam for - once per overlay, as a redraw outruns anything the
    /// seam does about one it is not answering.</summary>
    /// <see cref="Render"/>
    private ShownOverlay? _cancelPosted;

    /// <see cref="Render"/>
    private Control? _focusBeforeOpen;
    private (Control Target, RoutedEventHandler OnLoaded)? _pendingFocus;
    
    /// <summary>The widest two down-clicks may fall apart and still be a double-click - the same measure every control
    /// confirms one with, and the one a user has had adjusted.</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetDoubleClickTime", ExactSpelling = true)]
    private static extern uint GetDoubleClickTime();

    /// <summary>
    /// Builds the dim catcher, the panel and the confirmation, and gets ready to draw. A tap on the catcher and Escape
    /// cancel; Tab keeps cycling inside the catcher.
    /// </summary>
    internal OverlayLayer(Action<ShownOverlay, OverlayAnswer> answer)
    {
        _answer = answer;

        _title = new TextBlock
        {
            FontSize = 18,
            FontWeight = Text.FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);

        _message = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };

        _note = Chrome.Field(new TextBox { AcceptsReturn = false, TextWrapping = TextWrapping.Wrap });
        _note.BeforeTextChanging += (box, args) =>
        {
            if (_noteAccepts is { } accepts && !accepts(args.NewText, box.Text))
                args.Cancel = true;
        };
        _note.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter)
            {
                args.Handled = true;
                // Enter in the note confirms, but only on its first press, not on repeats. It is
                // marked handled either way so it does not also reach the focused button or the
                // catcher.
                if (!args.KeyStatus.WasKeyDown)
                    Confirm();
            }
        };

        _cancel = new Button
        {
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        Chrome.MakeQuiet(_cancel);
        _cancel.Click += (_, _) => Cancel();

        _confirm = ConfirmButton(destructive: false);

        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _cancel, _confirm },
        };

        _confirmation = new StackPanel
        {
            Spacing = 14,
            Children = { _title, _message, _note, _buttons },
        };

        _panel = new Border
        {
            Background = Palette.Brush("WelsabexCanvas"),
            BorderBrush = HighContrastBrushes.BoxStroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22),
            MaxWidth = 520,
            MinWidth = 380,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Taps inside the panel stop here; otherwise they would bubble to Root's Tapped and
        // cancel.
        _panel.Tapped += (_, args) => args.Handled = true;
        AutomationProperties.SetIsDialog(_panel, true);

        // Alpha 46 of 255 dims the content. Cycle keeps Tab inside the overlay.
        Root = new Grid
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(46, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            Children = { _panel },
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };

        Root.Tapped += (_, _) => Cancel();
        
        Root.PreviewKeyDown += (_, args) =>
        {
            // A held Enter or Space auto-repeats; swallowing every repeat before any control sees
            // it means one press can click or confirm once, never again while the key stays down.
            if (args.KeyStatus.WasKeyDown
                && args.Key is VirtualKey.Enter or VirtualKey.Space)
            {
                args.Handled = true;
            }
        };
        Root.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Escape)
            {
                args.Handled = true;
                Cancel();
            }
        };
    }

    /// <summary>The catcher and the sheet, hidden while the seam has no overlay open or no sheet was registered for the one
    /// it has.</summary>
    internal Grid Root { get; }

    /// <summary>
    /// Registers the sheet answering one <typeparamref name="TOverlay"/>: the host holds each sheet under its overlay's
    /// type and asks it only when that case is the one the seam holds. <paramref name="project"/> derives what the sheet
    /// shows from that case and the shell's <see cref="ShellState"/>; the projection runs on every redraw.
    /// Registration is fail-fast: a second sheet for one overlay, or a confirmation - which this layer draws itself -
    /// is a bug that must not register silently.
    ///
    /// <para>A sheet's answers are laid against the overlay it was drawn for, the same rule as <see cref="Render"/>
    /// applies.</para>
    /// </summary>
    internal void Register<TOverlay, TPresentation>(Func<ShellState, TOverlay, TPresentation> project, IOverlaySheet<TPresentation> sheet)
        where TOverlay : ShellOverlay
    {
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(sheet);
        // IsAssignableFrom also refuses subclasses of ConfirmationOverlay, which Render would draw
        // as confirmations anyway.
        if (typeof(ConfirmationOverlay).IsAssignableFrom(typeof(TOverlay)))
            throw new InvalidOperationException(
                $"{typeof(TOverlay).Name} is a confirmation; the layer draws those itself.");

        // Dictionary.Add throws on a second sheet for the same type. The key is the exact type,
        // and lookup uses overlay.GetType(), so a subclass of TOverlay finds no sheet and is
        // cancelled.
        _sheets.Add(typeof(TOverlay), new Sheet(sheet.Root, sheet.InitialFocus,
            (overlay, state, answer) => sheet.Render(project(state, (TOverlay)overlay), answer)));
    }

    /// <summary>Draws the seam's open overlay, or closes the layer when there is none.</summary>
    internal void Render(ShownOverlay? shown, ShellState state)
    {
        if (shown is null)
        {
            Close();
            return;
        }

        var overlay = shown.Value;
        var opening = _shown is null;
        var newKind = !ReferenceEquals(_lastDrawn, shown);
        Control? focus = null;

        if (overlay is ConfirmationOverlay confirmation)
        {
            if (newKind || opening)
            {
                // keepNote is true when the layer reopens on the same overlay it last drew, since
                // _lastDrawn survives Close. The typed note then stays instead of going back to
                // the prompt's default.
                focus = ShowConfirmation(confirmation.Prompt, keepNote: !newKind);
            }
        }
        else if (_sheets.TryGetValue(overlay.GetType(), out var sheet))
        {
            // Reassigned only when different, so the sheet is not detached and reloaded on each
            // redraw.
            if (!ReferenceEquals(_panel.Child, sheet.Root))
                _panel.Child = sheet.Root;

            // Runs on every redraw, even for the same overlay, so the sheet follows state. Its
            // answers stay bound to this shown overlay.
            sheet.Render(overlay, state, answer => _answer(shown, answer));
            
            if (newKind || opening)
                focus = sheet.InitialFocus;
        }
        else
        {
            if (!ReferenceEquals(_cancelPosted, shown))
            {
                _cancelPosted = shown;
                // Posted through the dispatcher so the answer does not run inside this Render.
                // _cancelPosted keeps later redraws of the same overlay from posting it again.
                Root.DispatcherQueue.TryEnqueue(() => _answer(shown, OverlayAnswer.Cancelled.Instance));
            }

            Close();
            return;
        }

        if (opening)
            _focusBeforeOpen = Root.XamlRoot is { } root ? FocusManager.GetFocusedElement(root) as Control : null;

        _shown = shown;
        _lastDrawn = shown;
        // A confirmation is announced by its title; a sheet's panel gets an empty name.
        AutomationProperties.SetName(
            _panel, overlay is ConfirmationOverlay alert ? alert.Prompt.Title : string.Empty);
        Root.Visibility = Visibility.Visible;

        if (focus is not null)
            FocusWhenLoaded(focus);
    }

    /// <summary>Draws the confirmation into the panel - the prompt and the kind's two controls - and names what it needs of
    /// the person: the field it is confirmed with when it asks for a note, the destructive choice when it is one.</summary>
    private Control ShowConfirmation(ConfirmationPrompt prompt, bool keepNote)
    {
        _panel.Child = _confirmation;
        // Starts the double-click window that Confirm measures against. Every redraw of a
        // confirmation restarts it.
        _confirmationShownAt = Environment.TickCount64;

        _title.Text = prompt.Title;
        _message.Text = prompt.Message;
        _message.Visibility = prompt.Message.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The filter is dropped before the text is reset, so the prompt's own starting text is
        // never refused by the previous or the new prompt's filter.
        _noteAccepts = null;
        if (!keepNote)
            _note.Text = prompt.Note?.Text ?? string.Empty;
        _noteAccepts = prompt.Note?.Accepts;
        _note.Visibility = prompt.Note is null ? Visibility.Collapsed : Visibility.Visible;
        _note.PlaceholderText = prompt.Note?.Placeholder ?? string.Empty;
        // A MaxLength of 0 means the box has no limit.
        _note.MaxLength = prompt.Note?.MaxLength ?? 0;
        AutomationProperties.SetName(_note, prompt.Note?.Placeholder ?? string.Empty);

        _cancel.Content = prompt.CancelTitle;

        // The button is replaced rather than repainted, since ConfirmButton paints once. Adding it
        // last keeps it after Cancel.
        _buttons.Children.Remove(_confirm);
        _confirm = ConfirmButton(prompt.IsDestructive);
        _confirm.Content = prompt.ConfirmTitle;
        _buttons.Children.Add(_confirm);

        if (prompt.Note is not null)
            return _note;
        // With no note, a destructive prompt focuses Cancel, so a stray Enter or Space cancels
        // rather than confirms; otherwise Confirm takes the focus.
        return prompt.IsDestructive ? _cancel : _confirm;
    }

    /// <summary>The confirming control - the kind's accent or critical, painted once.</summary>
    private Button ConfirmButton(bool destructive)
    {
        var confirm = new Button
        {
            FontSize = 14,
            FontWeight = Text.FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        var wash = destructive ? "WelsabexCriticalWash" : "WelsabexAccentWash";
        Chrome.Paint(confirm, destructive ? "WelsabexCritical" : "WelsabexAccent", wash, wash);
        confirm.Click += (_, _) => Confirm();
        return confirm;
    }

    private void Confirm()
    {
        // Only a confirmation is confirmed here; sheets answer through their own callback.
        if (_shown is not { Value: ConfirmationOverlay { Prompt: var prompt } } shown)
            return;

        // See _confirmationShownAt.
        if (Environment.TickCount64 - _confirmationShownAt < GetDoubleClickTime())
            return;

        // The note text is sent only when the prompt asked for one; otherwise the answer carries
        // null.
        _answer(shown, new OverlayAnswer.Confirmed(prompt is { Note: not null } ? _note.Text : null));
    }
    
    private void Cancel()
    {
        if (_shown is not { } shown)
            return;
        _answer(shown, OverlayAnswer.CancelOf(shown.Value, _note.Text));
    }
    
    private void Close()
    {
        if (_shown is null)
            return;
        
        // Cleared first, so a Confirm or Cancel raised while closing finds nothing open and sends
        // no answer.
        _shown = null;
        // A target that loads after the close must not take focus back from the restored control.
        DropPendingFocus();
        Root.Visibility = Visibility.Collapsed;
        _panel.Child = null;
        // Focus goes back only after the layer is collapsed, so it lands on the content.
        _focusBeforeOpen?.Focus(FocusState.Programmatic);
        _focusBeforeOpen = null;
    }

    private void FocusWhenLoaded(Control target)
    {
        // Only one deferred focus is pending at a time; the newest target wins.
        DropPendingFocus();

        if (target.IsLoaded)
        {
            target.Focus(FocusState.Programmatic);
            return;
        }

        RoutedEventHandler onLoaded = (_, _) =>
        {
            // The handler removes itself, so it focuses once rather than on every later load.
            DropPendingFocus();
            target.Focus(FocusState.Programmatic);
        };
        target.Loaded += onLoaded;
        _pendingFocus = (target, onLoaded);
    }

    private void DropPendingFocus()
    {
        if (_pendingFocus is { } pending)
        {
            pending.Target.Loaded -= pending.OnLoaded;
            _pendingFocus = null;
        }
    }

    /// <summary>One registered sheet: its root in the panel, the control a fresh drawing asks to be focused, and
    /// how it draws - its own projection already applied beneath this host's overlay-to-case registration.</summary>
    private sealed record Sheet(
        FrameworkElement Root,
        Control InitialFocus,
        Action<ShellOverlay, ShellState, Action<OverlayAnswer>> Render);
}
