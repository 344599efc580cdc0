using System;
using System.Collections.Generic;
using System.Linq;

using Welsabex.App.Shell;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Brief;

/// <summary>The shared controls the Brief projections edit with: built per key and kept across rebuilds. While a
/// field has focus its control survives each rebuild, so an autosave echo never replaces the text under the
/// caret.</summary>
internal sealed class BriefFields
{
    private readonly Dictionary<string, TextBox> _fields = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (Action<string> Save, int Limit)> _handlers = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the last admitted text per key. It is the baseline a rejected edit is restored to and
    /// the previous value the limit check compares against.
    /// </summary>
    private readonly Dictionary<string, string> _last = new(StringComparer.Ordinal);
    private readonly HashSet<string> _used = new(StringComparer.Ordinal);
    private (string Key, int Selection, int Length)? _focused;
    /// <summary>
    /// Set around the renderer's own writes to Text, so OnChanged neither treats them as user edits
    /// nor saves them.
    /// </summary>
    private bool _writing;

    /// <summary>True while a handler runs: persistence fired by this renderer's own edit must not echo back as an
    /// external change, while any other callers still see a perfectly ordinary property change.</summary>
    internal bool IsEchoing { get; private set; }

    /// <summary>Remembers the field that holds keyboard focus — and its caret and selection — then takes every field
    /// off its panel: the rebuild about to run may reorder the form, and a WinUI parent must let go of a control
    /// before reparenting it.</summary>
    internal void Detach()
    {
        _focused = null;
        _used.Clear();
        foreach ((string key, TextBox field) in _fields)
        {
            // Keyboard, pointer and programmatic focus all count. The focused field is remembered
            // with its caret and selection.
            if (field.FocusState != FocusState.Unfocused)
            {
                _focused = (key, field.SelectionStart, field.SelectionLength);
            }

            (field.Parent as Panel)?.Children.Remove(field);
        }
    }

    /// <summary>Closes a pass: drops fields no holder asked for and, if the detached field is still present, lets it
    /// reclaim keyboard focus once it is loaded. The remembered focus is cleared so it cannot settle twice.</summary>
    internal void Settle()
    {
        // The keys are snapshotted with ToList because the loop removes from the dictionary it
        // would otherwise be enumerating.
        foreach (string key in _fields.Keys.Where(key => !_used.Contains(key)).ToList())
        {
            _fields.Remove(key);
            _handlers.Remove(key);
            _last.Remove(key);
        }

        if (_focused is (string focusedKey, int focusedSelection, int focusedLength)
            && _fields.TryGetValue(focusedKey, out TextBox? field))
        {
            // Focus waits for Loaded, because the field was just reparented and cannot take focus
            // before it is in the live tree.
            field.Loaded += OnFilled;

            void OnFilled(object sender, RoutedEventArgs args)
            {
                // Unhooked first, so a later load of the same control does not pull focus back
                // again.
                field.Loaded -= OnFilled;
                if (field.Focus(FocusState.Programmatic))
                {
                    // Once detached, the field lost focus, so Field may have written the holder's
                    // text over it. The start is therefore clamped to the current length.
                    field.Select(Math.Min(focusedSelection, field.Text.Length), focusedLength);
                }
            }
        }

        _focused = null;
    }

    /// <summary>Returns the keyed field, built once and reused so a rebuild keeps it. The label doubles as the
    /// automation name and, unless one is given, the placeholder. Text changes save through the per-key holder.</summary>
    internal TextBox Field(
        string key,
        string text,
        string label,
        Action<string> changed,
        int limit = BriefTextLimits.Entry,
        bool centred = false,
        bool enabled = true,
        string? placeholder = null)
    {
        // Marks the key as wanted in this pass. Settle drops every field left unmarked.
        _used.Add(key);
        if (!_fields.TryGetValue(key, out TextBox? field))
        {
            field = new TextBox { AcceptsReturn = centred };
            field.TextWrapping = centred ? TextWrapping.Wrap : TextWrapping.NoWrap;
            field.MinWidth = 240;
            field.HorizontalAlignment = HorizontalAlignment.Stretch;
            field = Chrome.Field(field);
            string owned = key;
            field.TextChanged += (_, _) => OnChanged(owned);
            _fields[key] = field;
        }

        // The listener is attached only once, but the save action and limit are replaced on every
        // call, so the latest holder's ones apply.
        _handlers[key] = (changed, limit);
        AutomationProperties.SetName(field, label);
        field.PlaceholderText = placeholder ?? label;
        field.IsEnabled = enabled;
        // A rebuild writes the holder's text back over the field only when nobody is composing it.
        if (field.FocusState == FocusState.Unfocused && !string.Equals(field.Text, text, StringComparison.Ordinal))
        {
            _writing = true;
            field.Text = text;
            _writing = false;
        }

        // A focused field keeps its own text here, so the baseline follows what the user sees
        // rather than the holder's value.
        _last[key] = field.Text;
        return field;
    }

    // The listener the retained control carries: admitted edits save through its own key's holder; an edit the limit
    // rejects restores the previous text with the caret kept in place, and nothing is saved. Programmatic writes are
    // skipped while _writing is set.
    private void OnChanged(string key)
    {
        // This also bails out for a key that Settle already dropped.
        if (_writing || !_fields.TryGetValue(key, out TextBox? field) || !_handlers.TryGetValue(key, out (Action<string> Save, int Limit) handler))
        {
            return;
        }

        string previous = _last.GetValueOrDefault(key, string.Empty);
        if (!BriefTextLimits.Admits(field.Text, previous, handler.Limit))
        {
            // Puts the caret back where it was before the rejected insert. For example, with
            // previous length 4, a 3-character paste ending at caret 6 leaves length 7, so the
            // caret returns to 6 - 3 = 3.
            int anchored = Math.Max(0, field.SelectionStart - (field.Text.Length - previous.Length));
            _writing = true;
            field.Text = previous;
            field.SelectionStart = Math.Min(anchored, previous.Length);
            _writing = false;
            return;
        }

        _last[key] = field.Text;
        // Set only for the synchronous save. The finally block clears it even when the save
        // throws.
        IsEchoing = true;
        try
        {
            handler.Save(field.Text);
        }
        finally
        {
            IsEchoing = false;
        }
    }

    /// <summary>A calendar date picker bound to a <see cref="DateOnly"/>; echoes only a real change.</summary>
    internal static CalendarDatePicker DayPicker(DateOnly day, string label, bool enabled, Action<DateOnly> changed)
    {
        CalendarDatePicker picker = new()
        {
            Date = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
            IsEnabled = enabled,
            MinWidth = 150,
            Header = label,
        };
        AutomationProperties.SetName(picker, label);
        picker.DateChanged += (_, args) =>
        {
            // A cleared picker with no date is ignored, and so is a pick equal to the day the
            // picker was built with.
            if (args.NewDate is DateTimeOffset date && DateOnly.FromDateTime(date.Date) is DateOnly chosen && chosen != day)
            {
                changed(chosen);
            }
        };
        return picker;
    }

    /// <summary>The quiet secondary control; the ink picks its foreground.</summary>
    internal static Button Quiet(string title, bool enabled, Action clicked, string key = "WelsabexInkSoft")
    {
        Button button = new()
        {
            Content = title,
            FontSize = 13.5,
            Padding = new Thickness(12, 7, 12, 7),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush(key),
            IsEnabled = enabled,
        };
        Chrome.MakeQuiet(button, null, null);
        button.Click += (_, _) => clicked();
        return button;
    }

    /// <summary>The accent primary control for consequential actions.</summary>
    internal static Button Accent(string title, bool enabled, Action clicked)
    {
        Button button = new()
        {
            Content = title,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(14, 8, 14, 8),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            BorderThickness = new Thickness(0),
            Foreground = Palette.Brush("WelsabexAccent"),
            IsEnabled = enabled,
        };
        Chrome.MakeQuiet(button, "WelsabexAccentWash", "WelsabexAccentWash");
        button.Click += (_, _) => clicked();
        return button;
    }

    /// <summary>A read-only projection line: selectable and not interactive.</summary>
    internal static TextBlock Line(string text, double size = 14, string ink = "WelsabexInk", bool bold = false) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap,
            IsTextSelectionEnabled = true,
            Foreground = Palette.Brush(ink),
        };

    internal static TextBlock Message(string text, bool isError = true, bool centre = false)
    {
        TextBlock line = Line(text, 13, isError ? "WelsabexCritical" : "WelsabexInkSoft");
        line.TextAlignment = centre ? TextAlignment.Center : TextAlignment.Left;
        // Marked assertive, so the line is announced as a live region that takes priority over
        // other speech.
        AutomationProperties.SetLiveSetting(line, AutomationLiveSetting.Assertive);
        return line;
    }

    /// <summary>A marked review item: the marker beside the row it modifies, so a mark is never color alone.</summary>
    internal static StackPanel Reported(ReportedLine reported) =>
        new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Border
                {
                    Background = Palette.Brush("WelsabexInset"),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(6, 1, 6, 1),
                    Child = Line(reported.Marker, 11.5, "WelsabexInkMeta", bold: true),
                },
                Line(reported.Text, 13, "WelsabexInkSoft"),
            },
        };

    internal static StackPanel Buttons(params UIElement[] buttons)
    {
        // The panel is right-aligned, and the buttons keep their argument order from left to
        // right.
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (UIElement button in buttons)
        {
            panel.Children.Add(button);
        }

        return panel;
    }
}
