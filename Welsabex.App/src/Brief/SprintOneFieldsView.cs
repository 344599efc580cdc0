/*
 * Shows a SprintOneDraft in a panel of inputs that starts collapsed, and reports user edits
 * through events without changing the draft itself. Update copies the draft into the controls
 * while _updating is set, so the change handlers those writes fire raise nothing. The text
 * handlers check each edit against the draft's current value and put back any edit the limit check
 * refuses. The date handlers pair the picked day with the draft's other date before raising
 * DatesChanged.
 */
using System;
using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Welsabex.App.Brief;

// The Sprint 1 fields, bound to a SprintOneDraft.
internal sealed class SprintOneFieldsView
{
    readonly TextBox _goal, _impact;
    readonly CalendarDatePicker _starts, _ends;
    readonly CheckBox _unfinished;
    readonly Button _oneWeek, _twoWeeks;

    /// <summary>
    /// Null until Update receives a draft, and while null Typed and Dated raise nothing.
    /// </summary>
    SprintOneDraft? _draft;
    /// <summary>
    /// True while the view writes to its own controls, so the handlers fired by those writes raise
    /// no events.
    /// </summary>
    bool _updating;

    internal SprintOneFieldsView()
    {
        _goal = Chrome.Field(new TextBox { PlaceholderText = "What this sprint builds", MinWidth = 240 });
        AutomationProperties.SetName(_goal, "Goal");
        // The draft's Goal is read when the event fires, so the limit check always compares
        // against the latest draft.
        _goal.TextChanged += (_, _) => Typed(_goal, _draft?.Goal, text => GoalChanged?.Invoke(text));

        _oneWeek = BriefFields.Quiet("1 week", true, () => PresetChosen?.Invoke(SprintPreset.OneWeek), "WelsabexInkSoft");
        _twoWeeks = BriefFields.Quiet("2 weeks", true, () => PresetChosen?.Invoke(SprintPreset.TwoWeeks), "WelsabexInkSoft");

        _starts = new CalendarDatePicker { Header = "Starts", MinWidth = 150 };
        AutomationProperties.SetName(_starts, "Starts");
        _starts.DateChanged += (_, args) => Dated(args.NewDate, starts: true);

        _ends = new CalendarDatePicker { Header = "Ends", MinWidth = 150 };
        AutomationProperties.SetName(_ends, "Ends");
        _ends.DateChanged += (_, args) => Dated(args.NewDate, starts: false);

        _impact = Chrome.Field(new TextBox
        {
            PlaceholderText = BriefWords.SectionTitle(Welsabex.SharedApi.BriefSectionName.Impact),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinWidth = 240
        });
        AutomationProperties.SetName(_impact, BriefWords.SectionTitle(Welsabex.SharedApi.BriefSectionName.Impact));
        _impact.TextChanged += (_, _) => Typed(_impact, _draft?.Impact, text => ImpactChanged?.Invoke(text));

        _unfinished = new CheckBox { Content = "Put the unfinished tasks in Sprint 1", FontSize = 13.5, Foreground = Palette.Brush("WelsabexInk") };
        // IsChecked == true reports an indeterminate (null) state as false.
        _unfinished.Click += (_, _) => { if (!_updating) UnfinishedToggled?.Invoke(_unfinished.IsChecked == true); };

        Root = new StackPanel
        {
            Spacing = 10, Visibility = Visibility.Collapsed,
            Children =
            {
                _goal,
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _oneWeek, _twoWeeks } },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { _starts, _ends } },
                _impact,
                _unfinished,
            },
        };
    }

    internal StackPanel Root { get; }

    internal event Action<string>? GoalChanged;
    internal event Action<string>? ImpactChanged;
    internal event Action<DateOnly, DateOnly>? DatesChanged;
    internal event Action<SprintPreset>? PresetChosen;
    internal event Action<bool>? UnfinishedToggled;

    internal void Update(SprintOneDraft? draft, bool offersUnfinishedTasks, bool enabled)
    {
        _draft = draft;
        // A null draft hides the whole panel and leaves the controls holding their last values.
        Root.Visibility = draft is null ? Visibility.Collapsed : Visibility.Visible;
        if (draft is null) return;

        // The finally clears the flag even if a write throws, or every later user edit would be
        // ignored.
        _updating = true;
        try
        {
            Write(_goal, draft.Goal);
            Write(_impact, draft.Impact);
            _starts.Date = Offset(draft.Starts);
            _ends.Date = Offset(draft.Ends);
            _unfinished.IsChecked = draft.WithUnfinishedTasks;
            _unfinished.Visibility = offersUnfinishedTasks ? Visibility.Visible : Visibility.Collapsed;
            // One enabled flag applies to every input, the preset buttons included.
            foreach (Control field in new Control[] { _goal, _impact, _starts, _ends, _unfinished, _oneWeek, _twoWeeks })
                field.IsEnabled = enabled;
        }
        finally { _updating = false; }
    }

    // A focused field is never written over.
    static void Write(TextBox field, string text)
    {
        // Skipping a write when the text already matches avoids a needless TextChanged and caret
        // reset.
        if (field.FocusState == FocusState.Unfocused && !string.Equals(field.Text, text, StringComparison.Ordinal))
            field.Text = text;
    }

    void Typed(TextBox field, string? current, Action<string> raise)
    {
        // A null current value means there is no draft to check the edit against.
        if (_updating || current is null) return;

        // An edit past the limit is undone, with the caret at the end.
        if (!BriefTextLimits.Admits(field.Text, current, BriefTextLimits.Entry))
        {
            // The flag keeps the restoring write from re-entering Typed and raising the rejected
            // text.
            _updating = true;
            field.Text = current;
            field.SelectionStart = current.Length;
            _updating = false;
            return;
        }
        raise(field.Text);
    }

    void Dated(DateTimeOffset? picked, bool starts)
    {
        if (_updating || _draft is not { } draft || picked is not { } value) return;
        // Only the calendar day is kept, in the offset the picker value carries, and any time of
        // day is dropped.
        DateOnly day = DateOnly.FromDateTime(value.Date);
        // Changing only Ends keeps the draft's Starts. Picking day 14 as Ends with Starts on day 1
        // raises (day 1, day 14), and nothing here checks their order.
        DatesChanged?.Invoke(starts ? day : draft.Starts, starts ? draft.Ends : day);
    }

    /// <summary>
    /// This gives midnight at offset zero, so Dated reading .Date back yields the same DateOnly
    /// that was written.
    /// </summary>
    static DateTimeOffset Offset(DateOnly day) =>
        new(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
}
