/*
 * Builds one fixed tree of WinUI controls in the constructor and refills it on each Update call
 * from a HeadsUpDetail. Update switches between the empty state and the context panel, rebuilds
 * the bold-and-plain sentence, and fills or collapses each text line. It also stores two item ids,
 * which the three button click handlers read at click time to raise OpenRequested,
 * ClearBlockerRequested or CreateToUnblockRequested. AnchorFor returns the same controls to a tour
 * step, but only while the stored blocker id matches the requested item. Until Update runs, both
 * ids are null and clicks raise nothing.
 */
using System;
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.HeadsUp;

/// <summary>
/// The selected item's Heads Up first-layer context and its deliberate one-step actions:
/// "Open the task", "Clear blocker" and "Create a task to unblock".
///
/// The view is ONE stable tree whose interior is refilled for the selection.
/// </summary>
internal sealed class HeadsUpDetailView
{
    private readonly StackPanel _content;
    private readonly StackPanel _context;
    private readonly TextBlock _sentence;
    private readonly TextBlock _prompt;
    private readonly TextBlock _detail;
    private readonly TextBlock _meta;
    private readonly TextBlock _readOnlyNote;
    private readonly StackPanel _empty;
    private readonly FontIcon _emptyGlyph;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    private readonly StackPanel _actions;
    private readonly Button _open;
    private readonly Button _clear;
    private readonly Button _createToUnblock;
    /// <summary>
    /// Both ids come from the latest Update. The handlers read them when clicked rather than
    /// capturing them, so a click always acts on the current selection. Null means that action
    /// raises nothing.
    /// </summary>
    private string? _opensItemId;
    private string? _clearsBlockerFor;

    internal HeadsUpDetailView()
    {
        // The composed sentence and the honesty facts. The sentence is what the eye lands on.
        _sentence = new TextBlock
        {
            FontSize = 19,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = -18,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Palette.Brush("WelsabexInk"),
        };
        _prompt = Meta(13, "WelsabexInkSoft");
        _detail = Meta(12.5, "WelsabexInkMeta");
        _meta = Meta(12, "WelsabexInkMeta");
        _readOnlyNote = Meta(12.5, "WelsabexInkMeta");

        // The one-step actions.
        _open = Chrome.PrimaryButton();
        _open.HorizontalAlignment = HorizontalAlignment.Stretch;
        _open.Content = "Open the task";
        _open.Click += (_, _) =>
        {
            // The field is copied to a local so that the value passed to the event is the same one
            // that passed the null check.
            string? id = _opensItemId;
            if (id is not null) OpenRequested?.Invoke(id);
        };

        _clear = QuietButton("Clear blocker");
        _clear.Click += (_, _) =>
        {
            string? id = _clearsBlockerFor;
            if (id is not null) ClearBlockerRequested?.Invoke(id);
        };

        _createToUnblock = QuietButton("Create a task to unblock");
        _createToUnblock.Click += (_, _) =>
        {
            // Create-to-unblock reuses the clear-blocker id, so it is raised for exactly the item
            // whose blocker can be cleared.
            string? id = _clearsBlockerFor;
            if (id is not null) CreateToUnblockRequested?.Invoke(id);
        };

        // Stack order sets on-screen order: open first, then create, then clear.
        _actions = new StackPanel { Spacing = 8, Children = { _open, _createToUnblock, _clear } };

        // The empty state: a faint glyph, a soft title, and the quiet detail.
        _emptyGlyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 26,
            Foreground = Palette.Brush("WelsabexInkFaint"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 2),
        };
        _emptyTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkSoft") };
        _emptyDetail = Meta(13, "WelsabexInkMeta");
        _empty = new StackPanel { Spacing = 6, Children = { _emptyGlyph, _emptyTitle, _emptyDetail } };

        // Each line here is collapsed on its own by Fill when its text is empty, so the panel only
        // shows lines that have content.
        _context = new StackPanel { Spacing = 12, Children = { _sentence, _prompt, _detail, _meta, _readOnlyNote } };

        // Update keeps _empty and _context mutually exclusive, and _actions is toggled separately.
        _content = new StackPanel
        {
            Spacing = 12,
            Children = { _empty, _context, _actions },
        };

        // Horizontal scrolling is disabled so that long text wraps to the pane width instead of
        // widening the content.
        Root = new Border
        {
            Background = Chrome.Wash("WelsabexQuiet", 0.9),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.08),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexContainerRadius")),
            Padding = new Thickness(18),
            Child = new ScrollViewer
            {
                Content = _content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
        };
        // Update puts this default name back whenever nothing is selected.
        AutomationProperties.SetName(Root, "Heads Up detail");
    }

    internal FrameworkElement Root { get; }

    /// <summary>
    /// The stable control a local Tour tutorial step ought to point at for <paramref name="itemId"/>, or
    /// null when the detail is not showing that item's blocker.
    /// </summary>
    internal FrameworkElement? AnchorFor(string itemId, HeadsUpTourAnchor anchor)
    {
        // A null or empty id returns null. Any other id returns null unless it matches the item
        // whose blocker is shown, and a null _clearsBlockerFor never matches.
        if (string.IsNullOrEmpty(itemId) || _clearsBlockerFor != itemId) return null;
        return anchor switch
        {
            HeadsUpTourAnchor.Context => _context,
            HeadsUpTourAnchor.CreateToUnblock => _createToUnblock,
            HeadsUpTourAnchor.ClearBlocker => _clear,
            _ => null,
        };
    }

    /// <summary>Open the linked task.</summary>
    internal event Action<string>? OpenRequested;

    /// <summary>Clear the blocker of the item.</summary>
    internal event Action<string>? ClearBlockerRequested;

    /// <summary>Create a task that unblocks the item.</summary>
    internal event Action<string>? CreateToUnblockRequested;

    /// <summary>Show <paramref name="detail"/>. <paramref name="acceptsGesture"/> is false when no write session is available.</summary>
    internal void Update(HeadsUpDetail detail, bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(detail);

        // The empty texts are assigned even while hidden, with null turned into an empty string.
        _empty.Visibility = VisibleIf(!detail.HasSelection);
        _emptyGlyph.Glyph = detail.EmptyGlyph ?? string.Empty;
        _emptyTitle.Text = detail.EmptyTitle ?? string.Empty;
        _emptyDetail.Text = detail.EmptyDetail ?? string.Empty;

        _context.Visibility = VisibleIf(detail.HasSelection);
        _sentence.Visibility = VisibleIf(detail.HasSelection);

        // Clearing first stops runs from the previous selection piling up. For example, runs
        // "Blocked by " (plain) and "Design review" (strong) render the second part semibold.
        _sentence.Inlines.Clear();
        foreach (HeadsUpSentenceRun run in detail.Runs)
        {
            _sentence.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = run.Text,
                FontWeight = run.Strong ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        // AutomationProperties.Name announces the whole composed sentence to assistive technology.
        AutomationProperties.SetName(Root, detail.HasSelection ? detail.PlainText : "Heads Up detail");

        Fill(_prompt, detail.Prompt);
        Fill(_detail, detail.Detail);
        // Fragments ["Due today", "2 blockers"] become "Due today · 2 blockers". An empty list
        // passes null, which collapses the line.
        Fill(_meta, detail.MetaFragments.Count > 0 ? string.Join(" · ", detail.MetaFragments) : null);
        Fill(_readOnlyNote, detail.ReadOnlyNote);

        _opensItemId = detail.OpensItemId;
        _clearsBlockerFor = detail.ClearsBlockerFor;

        // The group follows HasActions, while each button follows its id. If HasActions is false,
        // no button shows whatever the ids hold.
        _actions.Visibility = VisibleIf(detail.HasActions);
        _open.Visibility = VisibleIf(_opensItemId is not null);
        _clear.Visibility = VisibleIf(_clearsBlockerFor is not null);
        _createToUnblock.Visibility = VisibleIf(_clearsBlockerFor is not null);

        // Without a write session the buttons stay visible but disabled, so the actions are seen
        // but cannot fire.
        _open.IsEnabled = acceptsGesture;
        _clear.IsEnabled = acceptsGesture;
        _createToUnblock.IsEnabled = acceptsGesture;
    }

    /// <summary>
    /// Builds the shared style for the two secondary actions: full width with a faint border.
    /// Chrome.MakeQuiet is given the rest and hover resource keys.
    /// </summary>
    private static Button QuietButton(string label)
    {
        var button = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Padding = new Thickness(0, 10, 0, 10),
            BorderThickness = new Thickness(1),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.12),
            Foreground = Palette.Brush("WelsabexInk"),
        };
        Chrome.MakeQuiet(button, "WelsabexInset", "WelsabexCardHover");
        return button;
    }

    private static TextBlock Meta(double size, string brush) =>
        new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush(brush) };

    /// <summary>
    /// Empty text is written on null, so a collapsed line never keeps stale text from an earlier
    /// selection.
    /// </summary>
    private static void Fill(TextBlock block, string? text)
    {
        block.Text = text ?? string.Empty;
        block.Visibility = VisibleIf(!string.IsNullOrEmpty(text));
    }

    /// <summary>
    /// Collapsed takes the element out of layout, so the StackPanel spacing leaves no gap where it
    /// was.
    /// </summary>
    private static Visibility VisibleIf(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
