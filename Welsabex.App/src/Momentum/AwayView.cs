/*
 * Builds the WinUI panel where a signed-in user declares time away: a status strip, a list of
 * their planned declarations, and a form card for adding or editing one. The view keeps no draft
 * of its own. Each form edit raises DraftChanged with a copy of the last rendered draft that has
 * one field changed, so successive edits only build on each other when Update is called in
 * between. Update restyles status and enabled states on every call, but rewrites the form controls
 * only when the draft changed and rebuilds the row list only when its inputs changed. The
 * _updating flag mutes the control handlers while code writes into the controls.
 */
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;
using Windows.Globalization;

namespace Welsabex.App.Momentum;

internal sealed class AwayView
{
    private readonly TextBlock _status;
    private readonly Border _statusStrip;
    private readonly StackPanel _rows;
    private readonly StackPanel _form;
    private readonly Border _formCard;
    private readonly TextBlock _formTitle;
    private readonly ComboBox _kind;
    private readonly ComboBox _mode;
    private readonly CalendarDatePicker _from;
    private readonly CalendarDatePicker _back;
    private readonly Border _noticeStrip;
    private readonly Button _save;
    private readonly Button _cancel;
    private readonly Button _refresh;
    /// <summary>
    /// Last presentation passed to Update; null before the first call, and every form handler
    /// ignores input while it or its draft is null.
    /// </summary>
    private AvailabilityPresentation? _rendered;
    /// <summary>
    /// True only while Update or RestoreRequiredDate assigns control values, so the handlers fired
    /// by those assignments do not echo them back as DraftChanged.
    /// </summary>
    private bool _updating;

    internal StackPanel Root { get; }

    /// <summary>
    /// Carries the whole edited draft, not just the changed field.
    /// </summary>
    internal event Action<AvailabilityDraft>? DraftChanged;
    internal event Action<Guid>? EditRequested;
    internal event Action<Guid>? RemoveRequested;
    internal event Action? SaveRequested;
    /// <summary>
    /// Raised by the Cancel edit button.
    /// </summary>
    internal event Action? NewRequested;
    internal event Action? RefreshRequested;

    internal AwayView()
    {
        _status = SupportingText("", 12.5);
        _rows = new StackPanel { Spacing = 10 };
        _form = new StackPanel { Spacing = 12 };
        _formTitle = Heading("Add time away", 13);
        _kind = new ComboBox { Header = FieldLabel("Reason"), FontSize = 13, PlaceholderText = "Choose a reason", HorizontalAlignment = HorizontalAlignment.Stretch };
        _mode = new ComboBox { Header = FieldLabel("Availability"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The headers set here for _from and _back are replaced further down, once the help button
        // for _back exists.
        _from = new CalendarDatePicker { Header = FieldLabel("First day away"), FontSize = 13, CalendarIdentifier = CalendarIdentifiers.Gregorian, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
        _back = new CalendarDatePicker { Header = FieldLabel("First full day back"), FontSize = 13, CalendarIdentifier = CalendarIdentifiers.Gregorian, HorizontalAlignment = HorizontalAlignment.Stretch };
        _save = new Button { Content = "Save" };
        _cancel = new Button { Content = "Cancel edit" };
        _refresh = new Button { Content = "Refresh", FontSize = 12.5, Padding = new Thickness(10, 5, 10, 5), VerticalAlignment = VerticalAlignment.Top };

        Root = new StackPanel { Spacing = 14, MaxWidth = 620, HorizontalAlignment = HorizontalAlignment.Left };
        var intro = new Grid { ColumnSpacing = 16 };
        intro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        intro.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        intro.Children.Add(new StackPanel { Spacing = 2, Children =
        {
            Heading("Your availability", 15),
            SupportingText("Tell colleagues when you're away, so a stalled task explains itself.", 12.5)
        } });
        // The refresh button sits in the auto-width column to the right of the heading text.
        Grid.SetColumn(_refresh, 1); intro.Children.Add(_refresh);
        Root.Children.Add(intro);

        _statusStrip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(11, 8, 11, 8), Child = _status };
        Root.Children.Add(_statusStrip);
        Root.Children.Add(_rows);
        // One item per enum value in declaration order; Tag holds the value so the handlers and
        // Update match items by Tag rather than by display text.
        foreach (AvailabilityKind kind in Enum.GetValues<AvailabilityKind>())
            _kind.Items.Add(new ComboBoxItem { Content = AvailabilityCopy.Title(kind), Tag = kind });
        _mode.Items.Add(new ComboBoxItem { Content = "Unavailable", Tag = AvailabilityMode.Unavailable });
        _mode.Items.Add(new ComboBoxItem { Content = "Limited availability", Tag = AvailabilityMode.Limited });
        _form.Children.Add(_formTitle);
        var choices = new Grid { ColumnSpacing = 12 };
        choices.ColumnDefinitions.Add(new ColumnDefinition()); choices.ColumnDefinitions.Add(new ColumnDefinition());
        choices.Children.Add(_kind); Grid.SetColumn(_mode, 1); choices.Children.Add(_mode);
        _form.Children.Add(choices);
        var dates = new Grid { ColumnSpacing = 12 };
        dates.ColumnDefinitions.Add(new ColumnDefinition()); dates.ColumnDefinitions.Add(new ColumnDefinition());
        dates.Children.Add(_from); Grid.SetColumn(_back, 1); dates.Children.Add(_back);
        // Borderless 20×20 icon button whose flyout, tooltip and automation help text all carry
        // the same explanation of the return date.
        var backHelp = new Button { Content = new FontIcon { Glyph = "\uE946", FontSize = 12, Foreground = Palette.Brush("WelsabexInkMeta") }, Width = 20, Height = 20, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0), Background = new SolidColorBrush(Colors.Transparent), Flyout = new Flyout { Content = new TextBlock { Text = "If you return partway through a day, choose your next full working day.", TextWrapping = TextWrapping.Wrap, MaxWidth = 280, FontSize = 12.5 } } };
        AutomationProperties.SetName(backHelp, "About first full day back");
        AutomationProperties.SetHelpText(backHelp, "If you return partway through a day, choose your next full working day.");
        AutomationProperties.SetHelpText(_back, "If you return partway through a day, choose your next full working day.");
        ToolTipService.SetToolTip(backHelp, "If you return partway through a day, choose your next full working day.");
        // Gives the _from header the 20-pixel height of the help button in the _back header, so
        // both pickers start at the same vertical position.
        var returnLabel = FieldLabel("First day away");
        returnLabel.Height = 20;
        _from.Header = returnLabel;
        _back.Header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { FieldLabel("First full day back"), backHelp } };
        _form.Children.Add(dates);
        _noticeStrip = new Border { Padding = new Thickness(11, 8, 11, 8), CornerRadius = new CornerRadius(8), Background = Palette.Brush("WelsabexAccentWash"), Child = new StackPanel { Spacing = 3, Children = { FieldLabel("Shared with your project colleagues and authorized managers."), SupportingText("Managers are the owners of your teams.", 11.5) } } };
        _form.Children.Add(_noticeStrip);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _save, _cancel } };
        _form.Children.Add(actions);
        _formCard = Card(_form);
        Root.Children.Add(_formCard);
        AutomationProperties.SetName(Root, "Your availability");
        AutomationProperties.SetName(_kind, "Reason");
        AutomationProperties.SetName(_mode, "Availability");
        AutomationProperties.SetName(_from, "First day away");
        AutomationProperties.SetName(_back, "First full day back");
        // Polite live setting lets screen readers announce status changes such as Saving… without
        // interrupting current speech.
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);

        // Picking a reason also resets Mode to AvailabilityCopy.DefaultMode(kind), replacing any
        // mode chosen earlier.
        _kind.SelectionChanged += (_, _) =>
        {
            if (!_updating && _rendered?.State.Draft is { } draft &&
                _kind.SelectedItem is ComboBoxItem { Tag: AvailabilityKind kind })
                DraftChanged?.Invoke(draft with { Kind = kind, Mode = AvailabilityCopy.DefaultMode(kind) });
        };
        _mode.SelectionChanged += (_, _) =>
        {
            if (!_updating && _rendered?.State.Draft is { } draft &&
                _mode.SelectedItem is ComboBoxItem { Tag: AvailabilityMode mode })
                DraftChanged?.Invoke(draft with { Mode = mode });
        };
        _from.DateChanged += (_, _) =>
        {
            // When the picker is cleared, Date is null and the draft's date is written back, so
            // neither required date can be left empty.
            if (_updating || _rendered?.State.Draft is not { } draft) return;
            // The picker's value is turned into a day in the local time zone, matching the
            // conversion Update uses when filling the picker.
            if (_from.Date is { } date) DraftChanged?.Invoke(draft with
            { From = AvailabilityDates.Day(date, TimeZoneInfo.Local) });
            else RestoreRequiredDate(_from, draft.From);
        };
        _back.DateChanged += (_, _) =>
        {
            if (_updating || _rendered?.State.Draft is not { } draft) return;
            if (_back.Date is { } date) DraftChanged?.Invoke(draft with
            { FirstFullDayBack = AvailabilityDates.Day(date, TimeZoneInfo.Local) });
            else RestoreRequiredDate(_back, draft.FirstFullDayBack);
        };
        // These events carry no data; whatever handles them works from the draft it already holds.
        _save.Click += (_, _) => SaveRequested?.Invoke();
        _cancel.Click += (_, _) => NewRequested?.Invoke();
        _refresh.Click += (_, _) => RefreshRequested?.Invoke();
    }

    internal void Update(AvailabilityPresentation presentation)
    {
        // The previous presentation is kept so the steps below can skip work that has not changed.
        AvailabilityPresentation? previous = _rendered; _rendered = presentation;
        AvailabilityState state = presentation.State;
        // Precedence: signed out wins, then an error, then saving, then refreshing, then empty
        // once loaded. For example, signed in with IsSaving true and an Error set shows the error
        // text.
        _status.Text = presentation.SignedIn
            ? state.Error ?? (state.IsSaving ? "Saving…" : state.IsRefreshing ? "Refreshing…" : state.HasLoaded ? "" : "Refresh to load your declarations.")
            : "Sign in to tell colleagues when you're away.";
        // An empty status, for example signed in, loaded and idle, collapses the strip entirely.
        _statusStrip.Visibility = string.IsNullOrEmpty(_status.Text) ? Visibility.Collapsed : Visibility.Visible;
        _statusStrip.Background = Palette.Brush(state.Error is null ? "WelsabexAccentWash" : "WelsabexWarningWash");
        _status.Foreground = Palette.Brush(state.Error is null ? "WelsabexInkMeta" : "WelsabexWarning");
        _refresh.Visibility = presentation.SignedIn ? Visibility.Visible : Visibility.Collapsed;
        _refresh.IsEnabled = !state.IsSaving && !state.IsRefreshing;
        // The form appears only for a signed-in user with a non-null draft.
        _formCard.Visibility = presentation.SignedIn && state.Draft is not null ? Visibility.Visible : Visibility.Collapsed;
        // A draft without an Id is a new declaration, so it gets the Add title, the plain Save
        // label and no Cancel edit button.
        _formTitle.Text = state.Draft?.Id is null ? "Add time away" : "Edit time away";
        _form.IsHitTestVisible = !state.IsSaving;
        _save.IsEnabled = !state.IsSaving;
        _save.Content = state.Draft?.Id is null ? "Save" : "Save changes";
        _cancel.Visibility = state.Draft?.Id is null ? Visibility.Collapsed : Visibility.Visible;
        _cancel.IsEnabled = !state.IsSaving; _kind.IsEnabled = !state.IsSaving;
        // Mode stays disabled until a reason is chosen, and for the Parental reason.
        _mode.IsEnabled = !state.IsSaving && state.Draft?.Kind is not (null or AvailabilityKind.Parental);
        _from.IsEnabled = _back.IsEnabled = !state.IsSaving;
        _noticeStrip.Visibility = state.Draft?.Kind is null ? Visibility.Collapsed : Visibility.Visible;
        // Controls are rewritten only when the draft differs from the previous one, so a refresh
        // that keeps the same draft leaves the user's input alone. On the first call, previous is
        // null; if the new draft is also null, nothing is written.
        if (previous?.State.Draft != state.Draft)
        {
            // Set before the assignments so the SelectionChanged and DateChanged events they fire
            // are ignored; the finally block clears it even if a setter throws.
            _updating = true;
            try
            {
                // FirstOrDefault yields null when the draft or its kind is null, which clears the
                // selection.
                _kind.SelectedItem = _kind.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => Equals(item.Tag, state.Draft?.Kind));
                _mode.SelectedItem = _mode.Items.Cast<ComboBoxItem>()
                    .FirstOrDefault(item => Equals(item.Tag, state.Draft?.Mode));
                _from.Date = state.Draft is null ? null : AvailabilityDates.PickerDate(state.Draft.From, TimeZoneInfo.Local);
                _back.Date = state.Draft is null ? null : AvailabilityDates.PickerDate(state.Draft.FirstFullDayBack, TimeZoneInfo.Local);
            }
            finally { _updating = false; }
        }
        // Skips rebuilding the list when sign-in, load state, saving state and the rows are
        // unchanged; SequenceEqual compares element by element, so the same rows in the same order
        // count as unchanged. With no previous presentation, previous?.SignedIn is null, never
        // equals a bool, and the list is built.
        if (previous?.SignedIn == presentation.SignedIn &&
            previous.State.HasLoaded == state.HasLoaded &&
            previous.State.IsSaving == state.IsSaving &&
            previous.State.Mine.SequenceEqual(state.Mine)) return;
        _rows.Children.Clear();
        _rows.Visibility = presentation.SignedIn && state.HasLoaded ? Visibility.Visible : Visibility.Collapsed;
        // Signed out leaves the list empty and collapsed.
        if (!presentation.SignedIn) return;
        // The heading and the Nothing planned line are added only after the first load.
        if (state.HasLoaded) { _rows.Children.Add(Heading("Planned time away", 13)); if (state.Mine.Count == 0) _rows.Children.Add(SupportingText("Nothing planned.", 12.5)); }
        // Sorting by start day and then by Id keeps rows that share a start day in a stable order
        // across rebuilds.
        foreach (AvailabilityDeclaration row in state.Mine.OrderBy(row => row.StartsOn).ThenBy(row => row.Id))
        {
            var details = new StackPanel { Spacing = 6 };
            details.Children.Add(Heading(AvailabilityCopy.Title(row.Kind), 13));
            // Produces the title row's detail as start – end, with · limited availability appended
            // only for Limited rows.
            details.Children.Add(SupportingText($"{AvailabilityCopy.Day(row.StartsOn)} – {AvailabilityCopy.Day(row.EndsOn)}{(row.Availability == AvailabilityMode.Limited ? " · limited availability" : "")}", 12.5));
            var edit = new Button { Content = "Edit", IsEnabled = !state.IsSaving };
            var remove = new Button { Content = "Remove", IsEnabled = !state.IsSaving };
            AutomationProperties.SetName(edit, "Edit " + AvailabilityCopy.Title(row.Kind) + " from " + AvailabilityCopy.Day(row.StartsOn));
            AutomationProperties.SetName(remove, "Remove " + AvailabilityCopy.Title(row.Kind) + " from " + AvailabilityCopy.Day(row.StartsOn));
            // The foreach variable is fresh on each iteration, so each button raises the Id of its
            // own row.
            edit.Click += (_, _) => EditRequested?.Invoke(row.Id);
            remove.Click += (_, _) => RemoveRequested?.Invoke(row.Id);
            details.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { edit, remove } });
            _rows.Children.Add(Card(details));
        }
    }

    /// <summary>
    /// Puts the draft's day back into a picker the user cleared, under _updating so the resulting
    /// DateChanged is ignored instead of re-entering this method.
    /// </summary>
    private void RestoreRequiredDate(CalendarDatePicker picker, DateOnly day)
    {
        _updating = true;
        try { picker.Date = AvailabilityDates.PickerDate(day, TimeZoneInfo.Local); }
        finally { _updating = false; }
    }
    /// <summary>
    /// Text and card helpers share the colour keys from Palette, so every heading, label and card
    /// in the panel styles the same way.
    /// </summary>
    private static TextBlock Heading(string text, double size) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInk") };
    private static TextBlock FieldLabel(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = Palette.Brush("WelsabexInk") };
    private static TextBlock SupportingText(string text, double size = 12.5) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size, Foreground = Palette.Brush("WelsabexInkMeta") };
    private static Border Card(UIElement content) => new() { Background = Palette.Brush("WelsabexCard"), Padding = new Thickness(16), CornerRadius = new CornerRadius(10), Child = content };
}
