/*
 * Builds and drives a modal sheet that asks for a new project name. The constructor assembles the
 * controls inside a scrim grid exposed as Root, and Update shows, refreshes or hides that grid
 * from a presentation object. User actions leave only through three events: ConfirmSubmitted with
 * a non-blank name; Dismissed from Cancel, Escape or a tap outside the panel; and DemoRequested.
 * The view never hides itself, so it stays visible until the owner calls Update with null. Update
 * remembers which control had focus when the sheet opens and gives focus back to it when the sheet
 * closes.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Welsabex.App.Shell;

namespace Welsabex.App.Projects;

/// The blocking sheet for starting a new project: a title and detail, one name field, one confirm, one
/// cancel and one demonstration tile. It is a panel inside a scrim, and every colour and rule is a token.
/// The words arrive from the presentation passed to Update.
internal sealed class NewProjectSheetView
{
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly TextBox _nameBox;
    private readonly TextBlock _failure;
    private readonly Button _confirm;
    private readonly Button _cancel;
    private readonly Button _demo;
    private readonly TextBlock _demoDetail;
    private readonly Border _panel;
    private Control _focusBeforeOpen;

    internal NewProjectSheetView()
    {
        _title = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _detail = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };

        // Enter in the field takes the same path as the Confirm button, so both go through the
        // blank-name check in Submit.
        _nameBox = Chrome.Field(new TextBox { MinWidth = 260 });
        _nameBox.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Enter)
            {
                Submit();
            }
        };

        _failure = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
            Visibility = Visibility.Collapsed,
        };

        _confirm = new Button
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
        };
        Chrome.MakeQuiet(_confirm, "WelsabexAccentWash", "WelsabexAccentWash");
        _confirm.Click += (_, _) => Submit();

        _cancel = new Button
        {
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexInkSoft"),
        };
        Chrome.MakeQuiet(_cancel, null, null);
        _cancel.Click += (_, _) => Dismissed?.Invoke();

        _demo = new Button
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Chrome.MakeQuiet(_demo, "WelsabexAccentWash", "WelsabexAccentWash");
        _demo.Click += (_, _) => DemoRequested?.Invoke();

        _demoDetail = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta"),
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        // Cancel is added before Confirm, so in this right-aligned row Confirm ends up at the far
        // right.
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_confirm);

        var rule = new Border
        {
            Height = 1,
            Background = Palette.Brush("WelsabexInkFaint"),
            Margin = new Thickness(0, 4, 0, 0),
        };

        var content = new StackPanel { Spacing = 14 };
        content.Children.Add(_title);
        content.Children.Add(_detail);
        content.Children.Add(_nameBox);
        content.Children.Add(_failure);
        content.Children.Add(buttons);
        content.Children.Add(rule);
        content.Children.Add(_demo);
        content.Children.Add(_demoDetail);

        _panel = new Border
        {
            Background = Palette.Brush("WelsabexCanvas"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22),
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = content,
        };
        // Taps inside the panel are marked handled so they don't bubble to Root, whose Tapped
        // handler would otherwise dismiss the sheet on every click in the form.
        _panel.Tapped += (_, args) => args.Handled = true;

        // A scrim rather than the window: the decision blocks everything behind it.
        var scrim = new Grid
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(46, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
        };
        scrim.Children.Add(_panel);
        // The Cycle tab mode set on the scrim keeps Tab moving among the panel's controls instead
        // of passing to the page behind.
        Root = scrim;

        Root.Tapped += (_, _) => Dismissed?.Invoke();
        // Escape is watched on Root, so it dismisses from whichever control inside the sheet holds
        // focus, as long as that control lets the key event bubble.
        Root.KeyDown += (_, args) =>
        {
            if (args.Key == VirtualKey.Escape)
            {
                Dismissed?.Invoke();
            }
        };
    }

    internal event Action<string> ConfirmSubmitted;

    internal event Action Dismissed;

    internal event Action DemoRequested;

    internal Grid Root { get; }

    internal void Update(NewProjectSheetPresentation sheet)
    {
        // Both flags compare against the visibility from before this call, which is why they are
        // computed before Visibility is reassigned. For example, a second Update that only adds a
        // failure while the sheet is open gives opening false.
        bool opening = sheet != null && Root.Visibility == Visibility.Collapsed;
        bool closing = sheet == null && Root.Visibility == Visibility.Visible;

        if (opening)
        {
            XamlRoot xamlRoot = Root.XamlRoot;
            // Only a focused Control is remembered. A focused element that is not a Control, or a
            // missing XamlRoot, leaves null, and then nothing is refocused on close.
            _focusBeforeOpen = xamlRoot != null ? FocusManager.GetFocusedElement(xamlRoot) as Control : null;
        }

        Root.Visibility = sheet == null ? Visibility.Collapsed : Visibility.Visible;

        if (sheet == null)
        {
            // Focus is returned only on a real visible-to-collapsed change. Calling Update with
            // null while the sheet is already hidden still clears the field and the failure, but
            // moves no focus.
            if (closing)
            {
                _focusBeforeOpen?.Focus(FocusState.Programmatic);
            }

            _focusBeforeOpen = null;
            _nameBox.Text = string.Empty;
            _failure.Text = string.Empty;
            _failure.Visibility = Visibility.Collapsed;
            return;
        }

        // These texts are rewritten on every call, so the owner can change any wording while the
        // sheet stays open.
        _title.Text = sheet.Title;
        _detail.Text = sheet.Detail;
        _nameBox.PlaceholderText = sheet.FieldPlaceholder;
        AutomationProperties.SetName(_nameBox, sheet.FieldPlaceholder);
        _confirm.Content = sheet.ConfirmTitle;
        _cancel.Content = sheet.CancelTitle;
        _demo.Content = sheet.DemoTitle;
        _demoDetail.Text = sheet.DemoDetail;

        // A null Failure hides the message line; a non-null one shows its Body in the critical
        // colour.
        FailurePresentation failure = sheet.Failure;
        _failure.Text = failure == null ? string.Empty : failure.Body;
        _failure.Visibility = failure == null ? Visibility.Collapsed : Visibility.Visible;

        // First reaction: focus goes to the name field, not to Cancel, so Enter confirms a typed name;
        // the prior focus is remembered and given back on close.
        if (opening)
        {
            // The field is filled only on opening, so later Updates, such as one adding a failure,
            // keep whatever the user has typed. RefusedName pre-fills the field, and the caret is
            // placed after its last character.
            _nameBox.Text = sheet.RefusedName ?? string.Empty;
            _nameBox.SelectionStart = _nameBox.Text.Length;
            _nameBox.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Raises ConfirmSubmitted with the untrimmed text only when it contains a non-whitespace
    /// character, so empty or all-space input does nothing. Either way the sheet stays open until
    /// the owner updates it.
    /// </summary>
    private void Submit()
    {
        string name = _nameBox.Text;
        if (!string.IsNullOrWhiteSpace(name))
        {
            ConfirmSubmitted?.Invoke(name);
        }
    }
}
