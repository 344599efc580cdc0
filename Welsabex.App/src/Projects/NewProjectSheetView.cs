/*
 * Builds, in code, a modal overlay sheet for naming and creating a project, and renders it from
 * the NewProjectSheetPresentation handed to Update. User actions never change project state here:
 * they are raised as events, and the sheet changes only when the owner calls Update again. A null
 * presentation hides and resets the sheet, while a non-null one shows it and copies text, flags,
 * failures and an optional agents confirmation onto the controls. Focus is saved when the sheet
 * opens, moved into the confirmation panel when that appears, and given back to the saved control
 * when the sheet closes.
 */
using Welsabex.App.Brief;
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Projects;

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
    private readonly CheckBox _agents;
    private readonly TextBlock _agentsDetail;
    private readonly TextBlock _created;
    private readonly StackPanel _buttons;
    private readonly StackPanel _confirmation;
    private readonly TextBlock _confirmationTitle;
    private readonly TextBlock _confirmationBody;
    private readonly Button _confirmationCancel;
    private readonly Button _confirmationConfirm;
    private readonly Border _divider;
    private readonly CheckBox _sprints;
    private readonly TextBlock _sprintNote;
    /// <summary>
    /// Last presentation passed to Update. RenderCreateEnablement asks it whether the typed name
    /// can be created, and it is null while the sheet is hidden, which keeps Create disabled.
    /// </summary>
    private NewProjectSheetPresentation? _sheet;
    /// <summary>
    /// Set to true while Update writes checkbox state, so the Click handlers do not report those
    /// writes as user toggles.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Control that had focus when the sheet went from hidden to shown. It is focused again when
    /// the sheet closes, and cleared on every Update(null).
    /// </summary>
    private Control? _focusBeforeOpen;

    /// <summary>
    /// Nested view placed in the panel below the sprint note. Update passes it the presentation's
    /// sprint data and the same CanToggleAgents flag used by both checkboxes.
    /// </summary>
    internal SprintOneFieldsView SprintOne { get; } = new();

    internal NewProjectSheetView()
    {
        _title = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk")
        };
        _detail = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        _nameBox = Chrome.Field(new TextBox { MinWidth = 260 });
        // Enter in the name box takes the same Submit path as the Create button.
        _nameBox.KeyDown += (_, args) => { if (args.Key == Windows.System.VirtualKey.Enter) Submit(); };
        // Create enablement is checked again on every text change, so the button follows the typed
        // name without waiting for an Update.
        _nameBox.TextChanged += (_, _) => RenderCreateEnablement();
        _failure = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
            Visibility = Visibility.Collapsed
        };
        _agents = new CheckBox
        {
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInk")
        };
        // Raises AgentsToggled with the box's new checked state, unless Update is the one setting
        // it.
        _agents.Click += (_, _) => { if (!_updating) AgentsToggled?.Invoke(_agents.IsChecked == true); };
        _agentsDetail = new TextBlock
        {
            FontSize = 12.5,
            Margin = new Thickness(28, -10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        _sprints = new CheckBox
        {
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush("WelsabexInk")
        };
        _sprints.Click += (_, _) => { if (!_updating) SprintsToggled?.Invoke(_sprints.IsChecked == true); };
        _sprintNote = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
            Visibility = Visibility.Collapsed
        };
        _created = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexCritical"),
            Visibility = Visibility.Collapsed
        };
        // Assertive live setting, so the Chrome.Announce call in Update has this line read out as
        // soon as it changes.
        AutomationProperties.SetLiveSetting(_created, AutomationLiveSetting.Assertive);
        _confirm = new Button
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent")
        };
        Chrome.MakeQuiet(_confirm, "WelsabexAccentWash", "WelsabexAccentWash");
        _confirm.Click += (_, _) => Submit();
        _cancel = new Button
        {
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        Chrome.MakeQuiet(_cancel);
        // Cancel only raises Dismissed. The sheet stays visible until the owner calls
        // Update(null).
        _cancel.Click += (_, _) => Dismissed?.Invoke();
        _confirmationTitle = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk")
        };
        AutomationProperties.SetHeadingLevel(_confirmationTitle, AutomationHeadingLevel.Level2);
        _confirmationBody = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        _confirmationCancel = new Button
        {
            FontSize = 14,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexInkSoft")
        };
        Chrome.MakeQuiet(_confirmationCancel);
        // The confirmation buttons only raise events. The confirmation panel stays up until an
        // Update arrives with Confirmation set to null.
        _confirmationCancel.Click += (_, _) => AgentsCancelled?.Invoke();
        _confirmationConfirm = new Button
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent")
        };
        Chrome.MakeQuiet(_confirmationConfirm, "WelsabexAccentWash", "WelsabexAccentWash");
        _confirmationConfirm.Click += (_, _) => AgentsConfirmed?.Invoke();
        _confirmation = new StackPanel
        {
            Spacing = 10,
            Visibility = Visibility.Collapsed,
            Children =
            {
                _confirmationTitle,
                _confirmationBody,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { _confirmationCancel, _confirmationConfirm }
                }
            }
        };
        _buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _cancel, _confirm }
        };
        _divider = new Border
        {
            Height = 1,
            Background = Palette.Brush("WelsabexInkFaint"),
            Margin = new Thickness(0, 4, 0, 0)
        };
        _demo = new Button
        {
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 10, 14, 10),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Chrome.MakeQuiet(_demo, "WelsabexAccentWash", "WelsabexAccentWash");
        _demo.Click += (_, _) => DemoRequested?.Invoke();
        _demoDetail = new TextBlock
        {
            FontSize = 12.5,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInkMeta")
        };

        // Fixed-width card centred over the dimmed backdrop. Its child order is the top-to-bottom
        // layout of the sheet.
        _panel = new Border
        {
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Palette.Brush("WelsabexCanvas"),
            CornerRadius = new CornerRadius(18),
            Padding = new Thickness(22),
            Child = new StackPanel
            {
                Spacing = 14,
                Children =
                {
                    _title, _detail, _nameBox, _agents, _agentsDetail, _sprints, _sprintNote,
                    SprintOne.Root, _failure, _created, _buttons, _confirmation, _divider, _demo, _demoDetail
                }
            }
        };
        // Marking taps inside the card as handled stops them from bubbling to Root, whose Tapped
        // handler dismisses. As a result, only taps on the backdrop outside the card dismiss the
        // sheet.
        _panel.Tapped += (_, args) => args.Handled = true;
        Root = new Grid
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x2E, 0, 0, 0)),
            Visibility = Visibility.Collapsed,
            TabFocusNavigation = KeyboardNavigationMode.Cycle,
            Children = { _panel }
        };
        Root.Tapped += (_, _) => Dismissed?.Invoke();
        Root.KeyDown += (_, args) =>
        {
            // Escape from any focused element inside the overlay dismisses. It is marked handled
            // so no outer handler acts on it as well.
            if (args.Key != Windows.System.VirtualKey.Escape) return;
            args.Handled = true;
            Dismissed?.Invoke();
        };
    }

    /// <summary>
    /// Carries the name text exactly as typed, untrimmed. Submit raises it only when the text has
    /// some non-whitespace character.
    /// </summary>
    internal event Action<string>? ConfirmSubmitted;
    internal event Action? Dismissed;
    internal event Action? DemoRequested;
    internal event Action<bool>? AgentsToggled;
    internal event Action<bool>? SprintsToggled;
    internal event Action? AgentsConfirmed;
    internal event Action? AgentsCancelled;

    internal Grid Root { get; }

    internal void Update(NewProjectSheetPresentation? sheet)
    {
        // Both transitions are worked out from Root's visibility before it is changed below.
        // Repeated Updates with a non-null sheet therefore count as opening only once, and
        // repeated Update(null) calls count as closing only once.
        var opening = sheet != null && Root.Visibility == Visibility.Collapsed;
        var closing = sheet == null && Root.Visibility == Visibility.Visible;
        // Focus is captured only if the element exists, a XamlRoot is attached, and the focused
        // element is a Control. Otherwise nothing is restored on close.
        if (opening) _focusBeforeOpen = Root.XamlRoot is { } xamlRoot ? FocusManager.GetFocusedElement(xamlRoot) as Control : null;
        Root.Visibility = sheet == null ? Visibility.Collapsed : Visibility.Visible;
        if (sheet == null)
        {
            if (closing) _focusBeforeOpen?.Focus(FocusState.Programmatic);
            _focusBeforeOpen = null;
            _sheet = null;
            // Clearing the name, failure and created line here means the next opening starts from
            // SeedName with no stale messages. It also means the created line is announced again
            // if the same text comes back later.
            _nameBox.Text = string.Empty;
            _failure.Text = string.Empty;
            _failure.Visibility = Visibility.Collapsed;
            _created.Text = string.Empty;
            _created.Visibility = Visibility.Collapsed;
            return;
        }

        _sheet = sheet;
        _title.Text = sheet.Title;
        _detail.Text = sheet.Detail;
        _nameBox.PlaceholderText = sheet.FieldPlaceholder;
        AutomationProperties.SetName(_nameBox, sheet.FieldPlaceholder);
        _confirm.Content = sheet.ConfirmTitle;
        _cancel.Content = sheet.CancelTitle;
        _demo.Content = sheet.DemoTitle;
        _demoDetail.Text = sheet.DemoDetail;
        // A general failure wins over an agents failure. When both are set, only Failure.Body is
        // shown.
        var failure = sheet.Failure?.Body ?? sheet.AgentsFailure;
        _failure.Text = failure ?? string.Empty;
        _failure.Visibility = failure == null ? Visibility.Collapsed : Visibility.Visible;
        // The name box's enabled state is set between the two guarded blocks, which only cover the
        // checkbox writes.
        _updating = true;
        _agents.Content = sheet.AgentsTitle;
        _agents.IsChecked = sheet.UseWithAgents;
        _agents.IsEnabled = sheet.CanToggleAgents;
        _updating = false;
        _agentsDetail.Text = sheet.AgentsDetail;
        _nameBox.IsEnabled = sheet.CanEditName;
        _updating = true;
        _sprints.Content = sheet.SprintsTitle;
        _sprints.IsChecked = sheet.WorksInSprints;
        // Sprint toggling is enabled by CanToggleAgents, not by a sprint-specific flag.
        // OffersSprints only controls whether the box is shown at all.
        _sprints.IsEnabled = sheet.CanToggleAgents;
        _sprints.Visibility = sheet.OffersSprints ? Visibility.Visible : Visibility.Collapsed;
        _updating = false;
        SprintOne.Update(sheet.Sprint, sheet.OffersUnfinishedTasks, sheet.CanToggleAgents);
        _sprintNote.Text = sheet.SprintNote ?? string.Empty;
        _sprintNote.Visibility = sheet.SprintNote == null ? Visibility.Collapsed : Visibility.Visible;
        // The announcement fires only when the created line's text changes. Repeated Updates
        // carrying the same line are not read out again.
        if (sheet.CreatedLine is { } created && _created.Text != created)
        {
            _created.Text = created;
            Chrome.Announce(_created);
        }
        _created.Visibility = sheet.CreatedLine == null ? Visibility.Collapsed : Visibility.Visible;
        var confirmation = sheet.Confirmation;
        // Visibility is read before it changes, so focus moves only on a transition. When the
        // confirmation appears, focus goes to its confirm button. When it disappears on a sheet
        // that was already open, focus goes back to the name box or Cancel. The confirmation
        // replaces the normal button row while it is shown.
        var confirmationWasVisible = _confirmation.Visibility == Visibility.Visible;
        _confirmation.Visibility = confirmation == null ? Visibility.Collapsed : Visibility.Visible;
        _buttons.Visibility = confirmation == null ? Visibility.Visible : Visibility.Collapsed;
        if (confirmation != null)
        {
            _confirmationTitle.Text = confirmation.Title;
            _confirmationBody.Text = confirmation.Body;
            _confirmationCancel.Content = confirmation.CancelTitle;
            _confirmationConfirm.Content = confirmation.ConfirmTitle;
            if (!confirmationWasVisible) _confirmationConfirm.Focus(FocusState.Programmatic);
        }
        else if (confirmationWasVisible && !opening) FocusFirstLiveControl();
        // ShowsCreate hides only the Create button; Cancel stays in the row.
        _confirm.Visibility = sheet.ShowsCreate ? Visibility.Visible : Visibility.Collapsed;
        _divider.Visibility = sheet.ShowsDemo ? Visibility.Visible : Visibility.Collapsed;
        _demo.Visibility = sheet.ShowsDemo ? Visibility.Visible : Visibility.Collapsed;
        _demoDetail.Visibility = sheet.ShowsDemo ? Visibility.Visible : Visibility.Collapsed;
        // Called again because _sheet has just been replaced, and CanCreate may now answer
        // differently for the same text.
        RenderCreateEnablement();
        if (opening)
        {
            // The seed name is applied only when opening, so later Updates never overwrite what
            // the user has typed. The caret is placed at the end of the seeded text.
            _nameBox.Text = sheet.SeedName ?? string.Empty;
            _nameBox.SelectionStart = _nameBox.Text.Length;
            // When a confirmation is already up on opening, focus was given to its confirm button
            // above and is left there.
            if (confirmation == null) FocusFirstLiveControl();
        }
    }

    private void FocusFirstLiveControl()
    {
        // Focus returns false when the element cannot take focus. So with CanEditName false, or a
        // name box that refuses focus, Cancel gets focus instead.
        if (!_nameBox.IsEnabled || !_nameBox.Focus(FocusState.Programmatic)) _cancel.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// With no presentation, the null-conditional yields null, and the comparison with true leaves
    /// Create disabled.
    /// </summary>
    private void RenderCreateEnablement() => _confirm.IsEnabled = _sheet?.CanCreate(_nameBox.Text) == true;

    private void Submit()
    {
        var name = _nameBox.Text;
        // Text that is empty or only whitespace, such as three spaces, is dropped silently with no
        // failure shown.
        if (!string.IsNullOrWhiteSpace(name)) ConfirmSubmitted?.Invoke(name);
    }
}
