/*
 * Builds and refreshes a WinUI task detail panel with four parts: a header with a spoken eyebrow
 * heading and host-dependent buttons, a scrolling body rebuilt from an
 * AgentTaskDetailPresentation, a fallback line for a missing task, and an action row driven
 * separately by AgentTaskActionPresentation. Update skips rebuilding when the new presentation
 * draws the same as the last drawn one. Otherwise it clears and rebuilds the body; on a task
 * change it resets the scroll, and for the same task it restores keyboard focus by the string Tag
 * key of the focused control. UpdateAction only accepts an action whose TaskId matches the task
 * currently shown, so for a new task Update has to run first. Clicks only raise events, most of
 * them carrying the shown task's id. Narrator text comes from the presentation's spoken strings,
 * set on AutomationGroup wrappers whose visual parts are marked raw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Welsabex.App.Shell;
using Welsabex.Boundary;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

using Windows.UI.Text;

namespace Welsabex.App.Agents;

/// <summary>In-hub task detail and its compact Heads Up facet.</summary>
internal sealed class AgentTaskDetailView
{
    /// <summary>
    /// Tag values for the header and action controls. The action row sits inside _content, so after
    /// a rebuild FocusedKey and Find can locate the action button or spinner again by these tags.
    /// The header buttons live outside _content, so their tags never take part in focus restore.
    /// </summary>
    private const string ExpandKey = "expand";
    private const string CloseDetailsKey = "close-details";
    private const string CloseKey = "close";
    private const string ActionKey = "action";
    private const string ActionBusyKey = "action-busy";
    private static readonly FontFamily Icons = AgentGlyphs.Icons;
    /// <summary>
    /// These labels are used as the automation names and tooltips of the Inspector icon buttons,
    /// and as the visible content of the Close button.
    /// </summary>
    internal const string ExpandLabel = "Expand details";
    internal const string CloseDetailsLabel = "Close details";
    internal const string CloseLabel = "Close";

    /// <summary>
    /// Maps ink roles and tones to brushes for every text and glyph built here.
    /// </summary>
    private readonly AgentBoardInk _ink;
    private readonly Grid _root;
    private readonly StackPanel _top;
    private readonly TextBlock _eyebrowGlyph;
    private readonly TextBlock _eyebrowWord;
    private readonly TextBlock _eyebrowDot;
    private readonly StackPanel _eyebrow;
    /// <summary>
    /// Holds the eyebrow's spoken name, which UpdateEyebrow sets; the visual parts inside it are
    /// raw.
    /// </summary>
    private readonly AutomationGroup _eyebrowGroup;
    private readonly Button _expand;
    private readonly Button _closeDetails;
    private readonly Button _close;
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _content;
    /// <summary>
    /// Takes the body's grid row when Update receives null.
    /// </summary>
    private readonly TextBlock _gone;
    /// <summary>
    /// _shown is the latest presentation passed to Update, even one that caused no redraw. _drawn
    /// and _drawnTask describe what the body actually shows, and they decide whether to rebuild,
    /// keep the scroll offset and restore focus.
    /// </summary>
    private AgentTaskDetailPresentation _shown;
    private AgentTaskDetailPresentation _drawn;
    private string _drawnTask;
    private readonly Grid _actionRow;
    private readonly Border _actionWords;
    private readonly Button _actionButton;
    private readonly ProgressRing _actionSpinner;
    /// <summary>
    /// _action is the last accepted action, or null when it belonged to another task. _actionDrawn
    /// is what the row last rendered, and the two are compared to skip repeated work.
    /// </summary>
    private AgentTaskActionPresentation _action;
    private AgentTaskActionPresentation _actionDrawn;
    /// <summary>
    /// Counts how often each focus key has been handed out during the current rebuild. Ordinal
    /// comparison keeps keys that differ only in case apart.
    /// </summary>
    private readonly Dictionary<string, int> _keys = new(StringComparer.Ordinal);

    /// <summary>
    /// ActionRequested carries the accepted action's TaskId. ActionLeftWithFocus signals that
    /// keyboard focus was in the action row when the row disappeared or retired for the task still
    /// shown.
    /// </summary>
    internal event Action<string> ActionRequested;
    internal event Action ActionLeftWithFocus;

    /// <summary>
    /// These are raised only by clicks and never change this view's state. The two-string events
    /// pass the shown task's id first, then the request id, target task id or output URL.
    /// </summary>
    internal event Action<string> ExpandRequested;
    internal event Action CloseDetailsRequested;
    internal event Action CloseRequested;
    internal event Action<string, string> RespondRequested;
    internal event Action<string, string> OpenRequested;
    internal event Action<string, string> OutputRequested;

    /// <summary>
    /// Builds the fixed frame once. For the Inspector host it adds expand and close-details icon
    /// buttons and leaves _close null; for any other host it adds a single text Close button and
    /// leaves _expand and _closeDetails null.
    /// </summary>
    internal AgentTaskDetailView(AgentBoardInk ink, AgentDetailHost host)
    {
        _ink = ink;
        _eyebrowGlyph = Text(size: 14, AgentInkRole.Ink);
        _eyebrowGlyph.FontFamily = Icons;
        _eyebrowGlyph.VerticalAlignment = VerticalAlignment.Center;
        TextBlock task = Text(size: 15, AgentInkRole.Ink, weight: FontWeights.SemiBold);
        task.Text = "Agent task";
        _eyebrowDot = Text(size: 15, AgentInkRole.Soft, weight: FontWeights.SemiBold);
        _eyebrowDot.Text = "·";
        _eyebrowWord = Text(size: 15, AgentInkRole.Ink, weight: FontWeights.SemiBold);
        _eyebrow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        _eyebrow.VerticalAlignment = VerticalAlignment.Center;
        // Each part is made raw, so the narrator reads only the group's name and not the word,
        // dot, glyph and word separately.
        foreach (FrameworkElement child in new FrameworkElement[] { task, _eyebrowDot, _eyebrowGlyph, _eyebrowWord })
        {
            AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw);
            _eyebrow.Children.Add(child);
        }
        // One heading, spoken as one name; the separate glyph and dot are
        // its raw children.
        _eyebrowGroup = new AutomationGroup { Children = { _eyebrow } };
        AutomationProperties.SetHeadingLevel(_eyebrowGroup, AutomationHeadingLevel.Level2);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        head.HorizontalAlignment = HorizontalAlignment.Right;
        if (host == AgentDetailHost.Inspector)
        {
            _expand = IconButton("\uE740", ExpandLabel, ExpandKey, AgentInkRole.Accent);
            // Does nothing while no task is shown. Otherwise it reads the shown task's id at click
            // time, not at construction.
            _expand.Click += (_, _) => { if (_shown is not null) ExpandRequested?.Invoke(_shown.TaskId); };
            _closeDetails = IconButton("\uE711", CloseDetailsLabel, CloseDetailsKey, AgentInkRole.Soft);
            _closeDetails.Click += (_, _) => CloseDetailsRequested?.Invoke();
            head.Children.Add(_expand);
            head.Children.Add(_closeDetails);
        }
        else
        {
            _close = new Button
            {
                Content = CloseLabel,
                Tag = CloseKey,
                FontSize = 14,
                Padding = new Thickness(14, 8, 14, 8),
                CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius"))
            };
            Chrome.Paint(_close, "WelsabexInk", "WelsabexQuiet", "WelsabexAccentWash");
            _close.Click += (_, _) => CloseRequested?.Invoke();
            head.Children.Add(_close);
        }
        // The star column gives the eyebrow all remaining width, and the auto column sizes to the
        // buttons.
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(head, 1);
        header.Children.Add(_eyebrowGroup);
        header.Children.Add(head);

        _content = new StackPanel { Spacing = 16, Padding = new Thickness(0, 0, 4, 0) };
        // Horizontal scrolling is disabled, so wrapped text wraps at the viewport width instead of
        // growing sideways.
        _scroll = new ScrollViewer
        {
            Content = _content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        // Starts collapsed and shares row 1 with _scroll; Update makes exactly one of the two
        // visible.
        _gone = Text(size: 14, AgentInkRole.Ink);
        _gone.Text = "This task is no longer available.";
        _gone.TextWrapping = TextWrapping.Wrap;
        _gone.Visibility = Visibility.Collapsed;

        // The Inspector host gets tighter row spacing, 12 against 16.
        _root = new Grid { RowSpacing = host == AgentDetailHost.Inspector ? 12 : 16 };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_scroll, 1);
        Grid.SetRow(_gone, 1);
        // The header goes first in _top, and MountNotice appends below it. Notices therefore sit
        // outside the scrolling body and survive every Rebuild, which only clears _content.
        _top = new StackPanel { Children = { header } };
        _root.Children.Add(_top);
        _root.Children.Add(_scroll);
        _root.Children.Add(_gone);

        // ---- Action row: words and one control at the same height. ----
        _actionWords = new Border();
        // The button and the spinner share column 1. UpdateAction keeps at most one of them
        // visible, so they occupy the same spot beside the words.
        _actionButton = new Button
        {
            FontSize = 13,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            VerticalAlignment = VerticalAlignment.Center
        };
        Chrome.Paint(_actionButton, "WelsabexInk", "WelsabexQuiet", "WelsabexAccentWash");
        // Clicks while no action is accepted do nothing.
        _actionButton.Click += (_, _) => { if (_action is not null) ActionRequested?.Invoke(_action.TaskId); };
        // The spinner is a tab stop with focus visuals, so focus can move from the button onto it
        // while the action is busy and stay inside the row.
        _actionSpinner = new ProgressRing
        {
            Width = 16,
            Height = 16,
            IsActive = false,
            IsTabStop = true,
            UseSystemFocusVisuals = true,
            Tag = ActionBusyKey,
            VerticalAlignment = VerticalAlignment.Center
        };
        _actionButton.Tag = ActionKey;
        _actionRow = new Grid { ColumnSpacing = 10 };
        _actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_actionButton, 1);
        Grid.SetColumn(_actionSpinner, 1);
        _actionRow.Children.Add(_actionWords);
        _actionRow.Children.Add(_actionButton);
        _actionRow.Children.Add(_actionSpinner);
        // The slot starts collapsed and without a parent. Rebuild places it into the body, and
        // UpdateAction toggles its visibility and styling.
        ActionSlot = new Border { Child = _actionRow, Visibility = Visibility.Collapsed };
        AutomationProperties.SetAutomationId(ActionSlot, "Was17ActionSlot");
    }

    internal FrameworkElement Root => _root;
    /// <summary>
    /// Null when the host is the Inspector.
    /// </summary>
    internal Control Close => _close;
    internal Border ActionSlot { get; }

    /// <summary>
    /// Each call appends another element below the header; nothing in this class removes a notice.
    /// </summary>
    internal void MountNotice(FrameworkElement notice) => _top.Children.Add(notice);

    /// <summary>
    /// The eyebrow is refreshed on every non-null update, even when the body is not rebuilt.
    /// Visibility of the fallback line, body, eyebrow and expand button follows whether detail is
    /// null.
    /// </summary>
    internal void Update(AgentTaskDetailPresentation detail)
    {
        _shown = detail;
        _gone.Visibility = detail is null ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = detail is null ? Visibility.Collapsed : Visibility.Visible;
        _eyebrow.Visibility = detail is null ? Visibility.Collapsed : Visibility.Visible;
        // The expand button is offered only while a task is shown.
        if (_expand is not null) _expand.Visibility = _scroll.Visibility;
        if (detail is null)
        {
            // Forgetting _drawn and _drawnTask makes the next non-null detail count as a new task,
            // so its scroll resets and focus is not restored. Because _shown is already null here,
            // UpdateAction(null) compares the drawn action's task with null, and it raises
            // ActionLeftWithFocus only if that TaskId was itself null.
            _drawn = null;
            _drawnTask = null;
            _content.Children.Clear();
            UpdateAction(null);
            return;
        }
        UpdateEyebrow(detail.Eyebrow);
        // A presentation that draws the same keeps every control in place, so focus, scroll and
        // selection are untouched.
        if (detail.DrawsTheSameAs(_drawn)) { return; }
        bool sameTask = _drawnTask == detail.TaskId;
        // The focused key has to be captured before Rebuild clears the controls. It is only kept
        // when the task stays the same.
        string focusedKey = sameTask ? FocusedKey() : null;
        _drawn = detail;
        _drawnTask = detail.TaskId;
        // A new task jumps to the top without animation, while the same task keeps its scroll
        // offset.
        if (!sameTask) { _scroll.ChangeView(null, 0, null, disableAnimation: true); }
        Rebuild(detail);
        // The exact key is tried first. If the number of duplicates shrank, for example when
        // "open:T7#2" was focused and only one "open:T7" is left, the key falls back to the part
        // before '#'. Only a Control can take focus; if nothing matches, focus stays wherever the
        // rebuild left it.
        if (focusedKey is not null && (Find(_content, focusedKey)
                                       ?? Find(_content, focusedKey.Split('#')[0])) is Control control)
        {
            control.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Accepts the action, skips unchanged input, rebuilds the words only on a task or row change,
    /// updates the button or spinner, and then moves focus only when the row already held it.
    /// </summary>
    internal void UpdateAction(AgentTaskActionPresentation action)
    {
        // For example, if task A is shown and an action for task B arrives, the action is treated
        // as null and the row is hidden.
        _action = action is not null && action.TaskId == _shown?.TaskId ? action : null;
        // object.Equals handles null on both sides, so two nulls, or an action equal to the drawn
        // one, leave the row untouched.
        if (Equals(_action, _actionDrawn)) { return; }
        // Focus is read before any visibility change below, because collapsing a focused control
        // can move the focus away.
        bool hadFocus = _actionButton.FocusState != FocusState.Unfocused
                        || _actionSpinner.FocusState != FocusState.Unfocused;
        // Only task- or row-level changes rebuild the words of the row.
        bool renewed = _action?.TaskId != _actionDrawn?.TaskId || _action?.Row != _actionDrawn?.Row;
        // True when the row last drawn belonged to the task still shown. This tells an action that
        // ended apart from a switch to another task.
        bool wasInThisTask = _actionDrawn is not null && _actionDrawn.TaskId == _shown?.TaskId;
        _actionDrawn = _action;
        if (_action is null)
        {
            ActionSlot.Visibility = Visibility.Collapsed;
            _actionSpinner.IsActive = false;
            // The event fires only when the row held focus and its task is still the one shown; a
            // task switch alone stays silent.
            if (hadFocus && wasInThisTask) { ActionLeftWithFocus?.Invoke(); }
            return;
        }
        ActionSlot.Visibility = Visibility.Visible;
        // A change to the button only keeps the existing words and card styling.
        if (renewed)
        {
            // A waiting prompt is an inset card; a finished note stays as
            // quiet words.
            _action.Row.Match<object>(
                stopRow: row =>
                {
                    _actionWords.Child = Wrapped(row.Sentence, size: 13, AgentInkRole.Ink);
                    ActionSlot.Padding = new Thickness(14);
                    ActionSlot.CornerRadius = new CornerRadius(Chrome.Metric("WelsabexInsetRadius"));
                    ActionSlot.Background = Palette.Brush("WelsabexInset");
                    return null;
                },
                doneNote: row =>
                {
                    // Padding, radius and background are reset so that an earlier stop-row card
                    // look does not linger on a done note.
                    _actionWords.Child = StateNote(row.Note);
                    ActionSlot.Padding = new Thickness(0);
                    ActionSlot.CornerRadius = new CornerRadius(0);
                    ActionSlot.Background = null;
                    return null;
                });
        }

        // landed is the control that should take focus if the row had it, or null when nothing in
        // the row can hold it.
        Control landed = _action.Button.Match<Control>(
            ready: ready =>
            {
                _actionButton.Content = ready.Label;
                _actionButton.IsEnabled = ready.Enabled;
                _actionButton.Visibility = Visibility.Visible;
                _actionSpinner.IsActive = false;
                _actionSpinner.Visibility = Visibility.Collapsed;
                // A disabled button returns null because it cannot take focus. With hadFocus set
                // and the action not retired, neither focus branch below then runs.
                return ready.Enabled ? (Control)_actionButton : null;
            },
            busy: busy =>
            {
                // The spinner's name comes from busy.Spoken, so the narrator has something to
                // announce when focus lands on it.
                AutomationProperties.SetName(_actionSpinner, busy.Spoken);
                _actionSpinner.Visibility = Visibility.Visible;
                _actionSpinner.IsActive = true;
                _actionButton.Visibility = Visibility.Collapsed;
                return _actionSpinner;
            },
            retired: () =>
            {
                _actionButton.Visibility = Visibility.Collapsed;
                _actionSpinner.IsActive = false;
                _actionSpinner.Visibility = Visibility.Collapsed;
                return null;
            });
        // Focus moves only when the row already had it, so showing a button or spinner never takes
        // focus from elsewhere.
        if (!hadFocus) { return; }
        if (landed is not null)
        {
            landed.Focus(FocusState.Programmatic);
        }
        else if (_action.Button is AgentActionButton.Retired)
        {
            ActionLeftWithFocus?.Invoke();
        }
    }

    private void UpdateEyebrow(AgentDetailEyebrow eyebrow)
    {
        // When Word is null, only the "Agent task" text shows. The glyph, dot and word are
        // collapsed, though the glyph text and brushes are still assigned.
        Brush toneBrush = _ink.For(eyebrow.Tone);
        bool hasWord = eyebrow.Word is not null;
        _eyebrowGlyph.Visibility = _eyebrowDot.Visibility = _eyebrowWord.Visibility = hasWord
            ? Visibility.Visible
            : Visibility.Collapsed;
        _eyebrowGlyph.Text = AgentGlyphs.For(eyebrow.Glyph);
        _eyebrowGlyph.Foreground = toneBrush;
        _eyebrowWord.Text = eyebrow.Word ?? string.Empty;
        _eyebrowWord.Foreground = toneBrush;
        // The spoken name is set whole from eyebrow.Spoken, whichever parts are visible.
        AutomationProperties.SetName(_eyebrowGroup, eyebrow.Spoken);
    }

    // ---- rebuild ----

    private void Rebuild(AgentTaskDetailPresentation detail)
    {
        // Rebuild discards every body control and builds the body again from the presentation, in
        // this order: heading, state note, action slot, waiting-on row, sections, footer.
        _content.Children.Clear();
        // Clearing the counts restarts every key at 1. The n-th "open:T7" control therefore gets
        // the same key on each rebuild, which the focus restore in Update relies on.
        _keys.Clear();
        var heading = new StackPanel { Spacing = 8 };
        TextBlock title = Text(size: 20, AgentInkRole.Ink, weight: FontWeights.SemiBold);
        title.Text = detail.Title;
        title.TextWrapping = TextWrapping.Wrap;
        title.IsTextSelectionEnabled = true;
        // The title is heading level 1, while the eyebrow and section headings are level 2.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        heading.Children.Add(title);
        heading.Children.Add(ChatLine(detail.ChatLine));
        _content.Children.Add(heading);

        AgentTaskDetailBody body = detail.Body;
        // Without a body only the title and chat line appear. The ActionSlot, cleared out with the
        // other children, is not put back, so no action row shows.
        if (body is null) { return; }

        // The summary and reopen lines go into the heading stack, so they get its spacing of 8
        // instead of the body's 16.
        if (body.Summary is { } summary) { heading.Children.Add(Selectable(summary, 14, AgentInkRole.Ink)); }
        if (body.ReopenLine is { } reopen)
        {
            var reopenBlock = new StackPanel { Spacing = 4 };
            reopenBlock.Children.Add(Wrapped(reopen.Text, size: 13, AgentInkRole.Soft));
            if (reopen.Note is { } note) { reopenBlock.Children.Add(Selectable(note, 13, AgentInkRole.Ink)); }
            heading.Children.Add(reopenBlock);
        }
        if (body.StateNote is { } state) { _content.Children.Add(StateNote(state)); }

        // Clear above already removes the slot when _content held it. Detach also covers any other
        // panel parent, since a XAML element can have only one parent and adding it while it is
        // still parented throws.
        Detach(ActionSlot);
        _content.Children.Add(ActionSlot);
        if (body.WaitingOn is { } waiting)
        {
            // The waiting-on link sits in an inset with the caption "Waiting on", no section
            // heading and no done mark.
            _content.Children.Add(Inset(LinkRow(detail.TaskId, waiting, "Waiting on", showsMark: false)));
        }
        foreach (AgentDetailBlock block in body.Sections)
        {
            _content.Children.Add(Section(detail.TaskId, block));
        }
        // The footer is always built when a body exists; body.Footer is read without a null check.
        var footer = new StackPanel { Spacing = 12 };
        footer.Children.Add(Divider());
        TextBlock line = Wrapped(body.Footer.Text, size: 12, AgentInkRole.Soft);
        ToolTipService.SetToolTip(line, body.Footer.Tooltip);
        // The tooltip is repeated as help text, so narrator users get it too.
        AutomationProperties.SetHelpText(line, body.Footer.Tooltip);
        footer.Children.Add(line);
        _content.Children.Add(footer);
    }

    private FrameworkElement ChatLine(AgentChatLine line)
    {
        (string glyph, FontFamily family) = AgentGlyphs.For(line.Provider);
        // One wrapped TextBlock built from runs: the provider glyph in its own font, then the
        // provider title, a name or sentence, and the app text when present, separated by "  ·  ".
        // For example: glyph, "  Provider", "  ·  Name", "  ·  App".
        TextBlock text = Wrapped(string.Empty, size: 12, AgentInkRole.Soft);
        text.Inlines.Add(new Run { Text = glyph, FontFamily = family, FontSize = 11 });
        text.Inlines.Add(new Run { Text = "  " + line.ProviderTitle });
        // A name is emphasized at size 13 and Medium weight in Ink, while a sentence stays in the
        // soft body style.
        line.Name.Match<object>(name =>
        {
            text.Inlines.Add(new Run { Text = "  ·  " });
            text.Inlines.Add(new Run { Text = name, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = _ink[AgentInkRole.Ink] });
            return null;
        }, sentence =>
        {
            text.Inlines.Add(new Run { Text = "  ·  " + sentence });
            return null;
        });
        // The first App case yields null and adds no run; the other two contribute their text.
        string appText = line.App.Match<string>(() => null, def => def, agent => agent);
        if (appText is not null) { text.Inlines.Add(new Run { Text = "  ·  " + appText }); }
        // The automation name replaces the combined runs for the narrator.
        AutomationProperties.SetName(text, line.Spoken);
        ToolTipService.SetToolTip(text, line.Tooltip);
        return text;
    }

    private FrameworkElement StateNote(AgentStateNote note)
    {
        // The glyph is raw, so only the note's text is read.
        var glyph = Text(size: 14, AgentInkRole.Ink);
        glyph.Text = AgentGlyphs.For(note.Glyph);
        glyph.FontFamily = Icons;
        glyph.Foreground = _ink.For(note.Tone);
        // Nudges the glyph down by 1.
        glyph.Margin = new Thickness(0, 1, 0, 0);
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        TextBlock line = Wrapped(note.Text, size: 13, AgentInkRole.Soft);
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The star column lets the text wrap beside the auto-sized glyph.
        Grid.SetColumn(line, 1);
        row.Children.Add(glyph);
        row.Children.Add(line);
        return row;
    }

    /// <summary>
    /// Picks a shape for each section kind. Most kinds get a level-2 heading over an inset.
    /// Requests get an inset with no heading, and noOutputs is plain soft text with neither.
    /// "after" links show a done mark and neededBy links do not. Tagged rows open their source
    /// task. Rows helps put dividers between entries, and the open and link rows carry the shown
    /// taskId for the events.
    /// </summary>
    private FrameworkElement Section(string taskId, AgentDetailBlock block) => block.Section.Match<FrameworkElement>(
        tagged: rows => Headed(block.Heading, Rows(rows, row => OpenRow(taskId, row.SourceTaskId, row.SourceTitle, row.Spoken, null,
            Wrapped(row.SourceTitle, size: 14, AgentInkRole.Ink, weight: FontWeights.Medium),
            Selectable(row.Sentence, size: 13, role: AgentInkRole.Soft)), spacing: 10)),
        requests: requests => Inset(Rows(requests, request => Request(taskId, request), spacing: 10)),
        blocked: blocked => Headed(block.Heading, Blocked(taskId, blocked, block.Caption)),
        result: text => Headed(block.Heading, Stack(10, Selectable(text, size: 14, AgentInkRole.Ink))),
        latestProgress: progress => Headed(block.Heading, LatestProgress(progress)),
        phases: rows => Headed(block.Heading, Rows(rows, Phase, spacing: 9)),
        after: links => Headed(block.Heading, Rows(links, link => LinkRow(taskId, link, null, showsMark: true), spacing: 10)),
        neededBy: links => Headed(block.Heading, Rows(links, link => LinkRow(taskId, link, null, showsMark: false), spacing: 10)),
        outputs: outputs => Headed(block.Heading, Stack(10, outputs.Select(output => Output(taskId, output)).ToArray())),
        noOutputs: text => Wrapped(text, size: 13, AgentInkRole.Soft),
        assumptions: rows => Headed(block.Heading, Stack(10, rows.Select(row =>
            Stack(4, Wrapped(row.Title, size: 14, AgentInkRole.Ink), Wrapped(row.Line, size: 12, AgentInkRole.Soft))).ToArray())),
        agentMessages: rows => Headed(block.Heading, Stack(10, rows.Select(row => Message(taskId, row)).ToArray())));

    private FrameworkElement Request(string taskId, AgentRequest request)
    {
        // The prompt stays selectable so it can be copied.
        TextBlock prompt = Selectable(request.Prompt, size: 14, AgentInkRole.Ink);
        FrameworkElement response = request.Action.Match<FrameworkElement>(
            headsUp: _ =>
            {
                // The key is "respond:" plus the request id. The automation name includes the
                // prompt, which tells several Respond buttons apart for the narrator.
                Button respond = TextButton(RespondLabel, Key("respond:" + request.Id), size: 13);
                AutomationProperties.SetName(respond, "Respond in Heads Up: " + request.Prompt);
                respond.Click += (_, _) => RespondRequested?.Invoke(taskId, request.Id);
                return respond;
            },
            unavailable: reason => Wrapped(reason, size: 12, AgentInkRole.Soft));
        return Stack(10, prompt, response);
    }

    private FrameworkElement Blocked(string taskId, AgentDetailSection.Blocked blocked, string caption)
    {
        // The caption always comes first; the waiting person and the reason follow only when
        // present.
        var lines = new List<FrameworkElement> { Wrapped(caption, size: 12, AgentInkRole.Soft) };
        if (blocked.WaitingOnPerson is { } who)
        {
            lines.Add(Wrapped(who, size: 14, AgentInkRole.Ink, weight: FontWeights.Medium));
        }
        if (blocked.Reason is { } because)
        {
            lines.Add(Selectable(because, size: 14, AgentInkRole.Ink));
        }
        // A divider comes before each mention, the first included, which separates the mentions
        // from the lines above.
        foreach (AgentMention mention in blocked.Mentions)
        {
            lines.Add(Divider());
            lines.Add(mention.Match<FrameworkElement>(
                task: task => OpenRow(taskId, task.Id, task.Title, task.Spoken, task.Caption,
                    Wrapped(task.Title, size: 14, AgentInkRole.Ink, weight: FontWeights.Medium)),
                text: text => Wrapped(text, size: 14, AgentInkRole.Ink, weight: FontWeights.Medium)));
        }
        return Stack(10, lines.ToArray());
    }

    private FrameworkElement LatestProgress(AgentDetailSection.LatestProgress progress)
    {
        var lines = new List<FrameworkElement>();
        // The milestone line appears only when a phase is set; the progress text below is always
        // added.
        if (progress.Phase is { } milestone)
        {
            (string glyph, AgentInkRole tone) = CheckpointGlyph(milestone.Status);
            var mark = Text(size: 12, tone, weight: FontWeights.Medium);
            mark.Text = glyph;
            mark.FontFamily = Icons;
            mark.VerticalAlignment = VerticalAlignment.Center;
            var caption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { mark, Plain(milestone.Caption, size: 12, AgentInkRole.Soft) } };
            // With the children raw and the group named only by the caption, the narrator reads
            // the caption without the icon.
            foreach (UIElement child in caption.Children) { AutomationProperties.SetAccessibilityView(child, AccessibilityView.Raw); }
            var progressLabel = new AutomationGroup { Children = { caption } };
            AutomationProperties.SetName(progressLabel, milestone.Caption);
            lines.Add(progressLabel);
        }
        lines.Add(Selectable(progress.Text, size: 14, AgentInkRole.Ink));
        return Stack(8, lines.ToArray());
    }

    private FrameworkElement Phase(AgentPhaseRow row)
    {
        (string glyph, AgentInkRole tone) = CheckpointGlyph(row.Status);
        var mark = Text(size: 17, tone, weight: FontWeights.Medium);
        mark.Text = glyph;
        mark.FontFamily = Icons;
        // The fixed width of 20 lines up the titles across phase rows whatever the glyph's width.
        mark.Width = 20;
        mark.Margin = new Thickness(0, 1, 0, 0);
        var stackContent = Stack(2, Wrapped(row.Title, size: 14, AgentInkRole.Ink));
        // The status title is shown only when present.
        if (row.VisibleStatusTitle is { } waitingTitle) { stackContent.Children.Add(Wrapped(waitingTitle, size: 12, AgentInkRole.Soft)); }
        var line = new Grid { ColumnSpacing = 10 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(stackContent, 1);
        line.Children.Add(mark);
        line.Children.Add(stackContent);
        // The whole row is hidden from the narrator and read as row.Spoken instead.
        return Spoken(line, row.Spoken);
    }

    private FrameworkElement LinkRow(string taskId, AgentTaskLink link, string caption, bool showsMark)
    {
        FrameworkElement row = link.Match<FrameworkElement>(
            visible: visible =>
            {
                var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                // A bordered "You" pill is added only for links on the Mine board.
                if (visible.Board == AgentTaskBoard.Mine)
                {
                    status.Children.Add(new Border
                    {
                        Child = Plain("You", size: 12, AgentInkRole.Ink),
                        Padding = new Thickness(6, 0, 6, 0),
                        CornerRadius = new CornerRadius(6),
                        BorderThickness = new Thickness(1),
                        BorderBrush = _ink[AgentInkRole.CardRing]
                    });
                }
                status.Children.Add(Plain(visible.Status, size: 12, AgentInkRole.Soft));
                FrameworkElement open = OpenRow(taskId, visible.Id, visible.Title, visible.Spoken, caption,
                    Wrapped(visible.Title, size: 14, AgentInkRole.Ink, weight: FontWeights.Medium),
                    status);
                // Only the Section code for "after" links passes showsMark true; the mark reflects
                // visible.IsDone.
                return showsMark ? Marked(open, visible.IsDone) : open;
            },
            hidden: displayTitle =>
            {
                // Hidden links get no Open button. Their spoken text joins the caption and title,
                // so caption "Waiting on" with title "X" reads "Waiting on, X". The mark, if
                // shown, is always the unfinished one.
                var captionBlock = Stack(2);
                if (caption is not null) { captionBlock.Children.Add(Wrapped(caption, size: 12, AgentInkRole.Soft)); }
                captionBlock.Children.Add(Wrapped(displayTitle, size: 14, AgentInkRole.Soft));
                FrameworkElement hidden = Spoken(captionBlock,
                    caption is null ? displayTitle : caption + ", " + displayTitle);
                return showsMark ? Marked(hidden, false) : hidden;
            });
        return row;
    }

    private FrameworkElement OpenRow(string taskId, string targetId, string title, string spoken, string caption, params FrameworkElement[] lines)
    {
        var text = Stack(2);
        if (caption is not null) { text.Children.Add(Wrapped(caption, size: 12, AgentInkRole.Soft)); }
        foreach (FrameworkElement line in lines) { text.Children.Add(line); }
        // The key is "open:" plus the target id. A second control opening the same target in this
        // rebuild gets "open:X#2".
        Button open = TextButton(OpenLabel, Key("open:" + targetId), size: 12);
        // The automation name includes the title, which tells Open buttons apart.
        AutomationProperties.SetName(open, "Open " + title);
        open.VerticalAlignment = VerticalAlignment.Center;
        open.Click += (_, _) => OpenRequested?.Invoke(taskId, targetId);
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Only the text column is wrapped in Spoken. The Open button stays outside it, so it keeps
        // its own name and stays reachable by the narrator.
        FrameworkElement spokenText = Spoken(text, spoken);
        Grid.SetColumn(open, 1);
        row.Children.Add(spokenText);
        row.Children.Add(open);
        return row;
    }

    private FrameworkElement Output(string taskId, AgentOutput output)
    {
        List<FrameworkElement> lines = output.Target.Match<List<FrameworkElement>>(
            web: url =>
            {
                // A web output becomes a quiet link-style button whose glyph is raw, so the
                // narrator reads only the title.
                var glyph = Plain("\uE8A7", size: 13, AgentInkRole.Accent);
                glyph.FontFamily = Icons;
                AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
                var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { glyph, Plain(output.Title, size: 14, AgentInkRole.Accent) } };
                var link = new Button
                {
                    Content = label,
                    Tag = Key("output:" + url),
                    Padding = new Thickness(0),
                    Foreground = _ink[AgentInkRole.Accent]
                };
                Chrome.MakeQuiet(link);
                AutomationProperties.SetName(link, output.Title);
                AutomationProperties.SetHelpText(link, OpenOutputHelp);
                ToolTipService.SetToolTip(link, OpenOutputHelp);
                // Clicking passes the shown task's id and this output's URL.
                link.Click += (_, _) => OutputRequested?.Invoke(taskId, url);
                return new List<FrameworkElement> { link };
            },
            unavailable: note => new List<FrameworkElement>
            {
                Wrapped(output.Title, size: 14, AgentInkRole.Ink),
                Wrapped(note, size: 12, AgentInkRole.Soft)
            });
        // The kind title comes last in both the web and unavailable cases.
        lines.Add(Wrapped(output.KindTitle, size: 12, AgentInkRole.Soft));
        return Stack(2, lines.ToArray());
    }

    private FrameworkElement Message(string taskId, AgentMessageRow row)
    {
        var lines = new List<FrameworkElement>
        {
            Wrapped(row.Heading, size: 12, AgentInkRole.Soft),
            Selectable(row.Prompt, size: 14, AgentInkRole.Ink)
        };
        // The answer line is shown only when present.
        if (row.Answer is { } answer) { lines.Add(Selectable(answer, size: 14, AgentInkRole.Ink)); }
        // The key uses the same "open:" prefix as OpenRow, so the counts are shared. A message and
        // an open row for the same task get "open:X" and "open:X#2" in build order.
        Button open = TextButton("Open linked task", Key("open:" + row.OpenTaskId), size: 12);
        open.HorizontalAlignment = HorizontalAlignment.Left;
        open.Click += (_, _) => OpenRequested?.Invoke(taskId, row.OpenTaskId);
        lines.Add(open);
        return Stack(6, lines.ToArray());
    }

    private FrameworkElement Headed(string heading, FrameworkElement content)
    {
        TextBlock title = Text(size: 13.5, AgentInkRole.Ink, weight: FontWeights.SemiBold);
        // A null heading becomes empty text, so the element keeps its heading level either way.
        title.Text = heading ?? string.Empty;
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        return Stack(8, title, Inset(content));
    }

    /// <summary>
    /// Shared card look for sections, requests and the waiting-on row, stretched to the full width.
    /// </summary>
    private static Border Inset(FrameworkElement content) => new()
    {
        Child = content,
        Padding = new Thickness(14),
        CornerRadius = new CornerRadius(Chrome.Metric("WelsabexInsetRadius")),
        Background = Palette.Brush("WelsabexInset"),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private StackPanel Rows<T>(IEnumerable<T> items, Func<T, FrameworkElement> row, double spacing = 10)
    {
        // Dividers go only between items: three items give item, divider, item, divider, item. No
        // items give an empty stack.
        var list = Stack(spacing);
        foreach (T item in items)
        {
            if (list.Children.Count > 0) { list.Children.Add(Divider()); }
            list.Children.Add(row(item));
        }
        return list;
    }

    /// <summary>A done row gets a ticked mark, any other row an empty one.</summary>
    private FrameworkElement Marked(FrameworkElement row, bool isDone)
    {
        // A done row uses the Positive tone and any other row the Soft tone. The box is raw, so
        // only the row itself is read.
        var box = Text(size: 15, isDone ? AgentInkRole.Positive : AgentInkRole.Soft, weight: FontWeights.Medium);
        box.Text = isDone ? "\uEC61" : "\uEA3A";
        box.FontFamily = Icons;
        box.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAccessibilityView(box, AccessibilityView.Raw);
        var line = new Grid { ColumnSpacing = 10 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(row, 1);
        line.Children.Add(box);
        line.Children.Add(row);
        return line;
    }

    /// <summary>
    /// Any status other than Done, Doing or Skipped falls to the default glyph. That is the same
    /// glyph Marked uses for an unfinished row, and Done shares Marked's ticked glyph.
    /// </summary>
    private static (string glyph, AgentInkRole tone) CheckpointGlyph(AgentCheckpointStatus status) => status switch
    {
        AgentCheckpointStatus.Done => ("\uEC61", AgentInkRole.Positive),
        AgentCheckpointStatus.Doing => ("\uE7C8", AgentInkRole.Accent),
        AgentCheckpointStatus.Skipped => ("\uE738", AgentInkRole.Soft),
        _ => ("\uEA3A", AgentInkRole.Soft)
    };

    private static FrameworkElement Spoken(FrameworkElement content, string spoken)
    {
        // The content is hidden first, so the narrator hears only the group's name, not its
        // pieces.
        HideFromNarrator(content);
        var group = new AutomationGroup { Children = { content } };
        AutomationProperties.SetName(group, spoken);
        return group;
    }

    private static void HideFromNarrator(DependencyObject element)
    {
        // Recursion follows only Panel children and a Border's child. The content of a
        // ContentControl such as a Button is not walked, though a Button found as a panel child is
        // itself made raw.
        if (element is UIElement ui) { AutomationProperties.SetAccessibilityView(ui, AccessibilityView.Raw); }
        switch (element)
        {
            case Panel panel:
                foreach (UIElement child in panel.Children) { HideFromNarrator(child); }
                break;
            case Border border when border.Child is { } child:
                HideFromNarrator(child);
                break;
        }
    }

    /// <summary>
    /// Each call makes a new element, since one element cannot appear in two places.
    /// </summary>
    private Border Divider() => new() { Height = 1, Background = Chrome.Wash("WelsabexInkFaint", 0.16) };

    /// <summary>
    /// Children are added in argument order.
    /// </summary>
    private static StackPanel Stack(double spacing, params FrameworkElement[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        foreach (FrameworkElement child in children) { panel.Children.Add(child); }
        return panel;
    }

    private Button IconButton(string glyph, string label, string key, AgentInkRole role)
    {
        // The content is only a glyph, so the label is set as both the automation name and the
        // tooltip.
        var button = new Button
        {
            Content = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 14 },
            Tag = key,
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Foreground = _ink[role]
        };
        Chrome.MakeQuiet(button, "WelsabexInset", "WelsabexAccentWash");
        AutomationProperties.SetName(button, label);
        ToolTipService.SetToolTip(button, label);
        return button;
    }

    private Button TextButton(string label, string key, double size)
    {
        // The visible label doubles as the automation name unless a caller sets one, as OpenRow
        // and Request do.
        var control = new Button
        {
            Content = label,
            Tag = key,
            FontSize = size,
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(8),
            Foreground = _ink[AgentInkRole.Accent]
        };
        Chrome.MakeQuiet(control, "WelsabexQuiet", "WelsabexAccentWash");
        return control;
    }

    /// <summary>
    /// The base factory: wrapping is off by default. Plain, Wrapped and Selectable each add one
    /// step on top of it.
    /// </summary>
    private TextBlock Text(double size, AgentInkRole role, FontWeight? weight = null) => new()
    {
        FontSize = size,
        FontWeight = weight ?? FontWeights.Normal,
        Foreground = _ink[role],
        TextWrapping = TextWrapping.NoWrap
    };

    private TextBlock Plain(string text, double size, AgentInkRole role, FontWeight? weight = null)
    {
        TextBlock result = Text(size, role, weight);
        result.Text = text;
        return result;
    }

    private TextBlock Wrapped(string text, double size, AgentInkRole role, FontWeight? weight = null)
    {
        TextBlock result = Plain(text, size, role, weight);
        result.TextWrapping = TextWrapping.Wrap;
        return result;
    }

    private TextBlock Selectable(string text, double size, AgentInkRole role = AgentInkRole.Ink)
    {
        // Selectable text always wraps as well.
        TextBlock wrapped = Wrapped(text, size, role);
        wrapped.IsTextSelectionEnabled = true;
        return wrapped;
    }

    // ---- focus identity and update survival ----

    internal const string RespondLabel = "Respond in Heads Up";
    internal const string OpenLabel = "Open";
    internal const string OpenLinkedTaskLabel = "Open linked task";
    internal const string OpenOutputHelp = "Open external output";

    /// <summary>A stable key per rebuild; repeats of the same key get a
    /// "#n" suffix.</summary>
    private string Key(string key)
    {
        // Issues the n-th occurrence of a key within one rebuild: the first "open:T7" returns
        // "open:T7", and the second returns "open:T7#2".
        int count = _keys[key] = _keys.GetValueOrDefault(key) + 1;
        return count == 1 ? key : $"{key}#{count}";
    }

    private string FocusedKey()
    {
        // A view that is not in a live tree has no XamlRoot, so there is no focus to restore.
        if (_root.XamlRoot is null) { return null; }
        if (FocusManager.GetFocusedElement(_root.XamlRoot) is not FrameworkElement focused
            || focused.Tag is not string key
            || !IsInside(focused, _content))
        {
            return null;
        }
        return key;
    }

    private static bool IsInside(DependencyObject element, DependencyObject container)
    {
        // Walks the visual parents upward; the element itself counts as inside when it is the
        // container.
        for (DependencyObject current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current == container) { return true; }
        }
        return false;
    }

    /// <summary>Walks panel children, border children and content directly
    /// rather than through the visual tree.</summary>
    private static FrameworkElement Find(DependencyObject root, string key)
    {
        // Depth-first, checking the element itself before its children. Anything that is not a
        // Panel, a Border with a child or a ContentControl with element content is treated as a
        // leaf.
        if (root is FrameworkElement element && element.Tag is string tag && tag == key) { return element; }
        IEnumerable<DependencyObject> children = root switch
        {
            Panel panel => panel.Children.Cast<DependencyObject>(),
            Border { Child: { } child } => new DependencyObject[] { child },
            ContentControl { Content: DependencyObject content } => new[] { content },
            _ => Array.Empty<DependencyObject>()
        };
        // Select is lazy, so FirstOrDefault stops at the first match and the earliest element in
        // depth-first order wins.
        return children.Select(child => Find(child, key)).FirstOrDefault(match => match is not null);
    }

    private void Detach(FrameworkElement element)
    {
        // Only a Panel parent is handled; with no parent, or a parent of another kind, the element
        // is left as it is.
        if (element.Parent is Panel panel) { panel.Children.Remove(element); }
    }
}
