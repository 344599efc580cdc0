using Welsabex.App.Board;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace Welsabex.App.Agents;

/// <summary>One card on the agent board, in the card model's vocabulary: a share of the
/// coral chat dot names it, the state is the only status, an empty interruption is
/// silence, and the tagged card's label says what the click does. The card is a button
/// with no visual of its own between cards.</summary>
internal sealed class AgentCardView
{
    /// <summary>The spoken hint: read, not touch — the board's promise in the card's
    /// own vocabulary. A card's name and state already reach the screen reader through
    /// its automation name; this says what the click does, once.</summary>
    internal const string Hint = "Select to read progress, assumptions and outputs";

    private readonly AgentBoardInk _ink;
    private readonly SelectableButton _root;
    private readonly Border _fill;
    private readonly TextBlock _title;
    private readonly TextBlock _age;
    private readonly AgentLinePanel _chatLine;
    private readonly TextBlock _providerGlyph;
    private readonly TextBlock _provider;
    private readonly TextBlock _chatDot;
    private readonly TextBlock _chat;
    private readonly TextBlock _appDot;
    private readonly TextBlock _app;
    private readonly Grid _stateLine;
    private readonly TextBlock _stateGlyph;
    private readonly TextBlock _state;
    private readonly AgentLinePanel _evidenceLine;
    private readonly TextBlock _evidenceGlyph;
    private readonly TextBlock _evidence;
    private readonly TextBlock _evidenceMore;
    private readonly AgentLinePanel _taggedLine;
    private readonly TextBlock _tagged;
    private readonly AgentLinePanel _afterLine;
    private readonly TextBlock _after;
    private readonly TextBlock _afterMore;
    private readonly TextBlock _phases;
    private readonly TextBlock _kind;
    private readonly AgentLinePanel _machineLine;
    private readonly TextBlock _machine;
    private readonly MenuFlyoutItem _expand;
    private AgentCardBrief _brief;

    internal AgentCardView(AgentBoardInk ink, string id)
    {
        _ink = ink;
        Id = id;

        _title = Text(15, AgentInkRole.Ink, FontWeights.SemiBold);
        _title.TextWrapping = TextWrapping.Wrap;
        _age = Text(12, AgentInkRole.Soft);
        _age.VerticalAlignment = VerticalAlignment.Top;
        _age.Margin = new Thickness(0, 3, 0, 0);
        // The integration's *kind* — github or linear — read off the id shape
        // in the agent's provider glyph colour, before the title. It is
        // home's concern: a workspace agent is made of issues.
        _kind = Text(14, AgentInkRole.Soft);
        _kind.FontFamily = AgentGlyphs.Icons;
        _kind.VerticalAlignment = VerticalAlignment.Top;
        _kind.Margin = new Thickness(0, 3, 6, 0);
        // Collapsed until a brief supplies a kind icon.
        _kind.Visibility = Visibility.Collapsed;

        Grid header = new();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The title takes the star column, so it wraps beside the auto-width kind glyph instead of
        // pushing it out.
        Grid.SetColumn(_title, 1);
        header.Children.Add(_kind);
        header.Children.Add(_title);

        Grid topRow = new() { ColumnSpacing = 10 };
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The age sits in the auto column, and the header takes all remaining width.
        Grid.SetColumn(_age, 1);
        topRow.Children.Add(header);
        topRow.Children.Add(_age);

        _providerGlyph = Text(11, AgentInkRole.Soft);
        _provider = Text(12, AgentInkRole.Soft);
        _chatDot = Text(12, AgentInkRole.Soft);
        _chatDot.Text = "·";
        _chat = Text(13, AgentInkRole.Ink, FontWeights.Medium);
        _chat.TextTrimming = TextTrimming.CharacterEllipsis;
        _appDot = Text(12, AgentInkRole.Soft);
        _appDot.Text = "·";
        _app = Text(12, AgentInkRole.Soft);
        _app.TextTrimming = TextTrimming.CharacterEllipsis;
        _chatLine = new AgentLinePanel { Primary = _chat, Secondary = _app };
        foreach (TextBlock inline in new[] { _providerGlyph, _provider, _chatDot, _chat, _appDot, _app })
        {
            inline.VerticalAlignment = VerticalAlignment.Center;
            _chatLine.Children.Add(inline);
        }

        _stateGlyph = Text(13, AgentInkRole.Ink);
        _stateGlyph.FontFamily = AgentGlyphs.Icons;
        _stateGlyph.Margin = new Thickness(0, 2, 0, 0);
        _state = Text(13, AgentInkRole.Ink);
        _state.TextWrapping = TextWrapping.Wrap;
        // The state wraps to at most two lines, then ends in an ellipsis.
        _state.MaxLines = 2;
        _state.TextTrimming = TextTrimming.CharacterEllipsis;
        _stateLine = new Grid { ColumnSpacing = 6 };
        _stateLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _stateLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(_state, 1);
        _stateLine.Children.Add(_stateGlyph);
        _stateLine.Children.Add(_state);

        (_evidenceLine, _evidenceGlyph, _evidence, _evidenceMore) = Line("\uE71B", AgentGlyphs.Icons);
        (_taggedLine, _, _tagged, var taggedMore) = Line("\uE8EC", AgentGlyphs.Icons);
        // The tagged line has no trailing count, so its secondary block stays collapsed.
        taggedMore.Visibility = Visibility.Collapsed;
        (_afterLine, _, _after, _afterMore) = Line("↪", AgentGlyphs.Symbols);
        _phases = Text(12, AgentInkRole.Soft);
        (_machineLine, _, _machine, var machineMore) = Line("\uE7F8", AgentGlyphs.Icons);
        // The machine line likewise has no count.
        machineMore.Visibility = Visibility.Collapsed;
        // Hidden until a brief names a machine.
        _machineLine.Visibility = Visibility.Collapsed;

        StackPanel body = new() { Spacing = 6 };
        foreach (UIElement element in new UIElement[] { topRow, _chatLine, _stateLine, _evidenceLine, _taggedLine, _afterLine, _machineLine, _phases })
        {
            body.Children.Add(element);
        }

        _fill = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Background = ink[AgentInkRole.Card],
        };
        _root = new SelectableButton
        {
            Content = _fill,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        // The card is not a standard button dressed up: Chrome strips the plate — the
        // fill keeps its colour, selection within it.
        Chrome.Clear(_root);
        AutomationProperties.SetHelpText(_root, Hint);
        // A plain click reports only the card's Id. What selecting means is left to the
        // subscriber.
        _root.Click += (_, _) => Invoked?.Invoke(Id);

        _expand = new MenuFlyoutItem
        {
            Text = "Expand details",
            Icon = new FontIcon { Glyph = "\uE740", FontFamily = AgentGlyphs.Icons },
        };
        _expand.Click += (_, _) => ExpandRequested?.Invoke(Id);
        // Starting menu with only "Expand details". UpdateBrief replaces it once a brief differs
        // from the stored null.
        _root.ContextFlyout = new MenuFlyout { Items = { _expand } };

        // Gives the unselected border and padding before the first Update, so a card never shows
        // with no border.
        SetSelected(false);
    }

    internal string Id { get; }

    internal FrameworkElement Root => _root;

    internal event Action<string> Invoked;

    internal event Action<string> ExpandRequested;

    internal event Action<string> MoveToTechDebtRequested;

    /// <summary>One radio under "Runs on", carrying the machine answered
    /// for — <see langword="null"/> for "any machine". The card renders the entries the
    /// brief carries, whole, with nothing of its own in them.</summary>
    internal event Action<string, Guid?> RouteRequested;

    /// <summary>Show this agent as the board's reading says right now: its metadata, its
    /// selection, its elapsed time. Rebuilding the same values is a repaint the eye misses,
    /// so they are written in place.</summary>
    internal void Update(AgentCard card, AgentEvidence evidence, bool selected, string age, AgentCardBrief brief)
    {
        // Only the card is required. A null brief or null evidence hides the lines they feed.
        ArgumentNullException.ThrowIfNull(card);

        // The age tooltip names the clock's meaning: *which happening* the number counts
        // from. The board's pictures must say what their numbers mean; the glyph
        // alone does not say which.
        UpdateBrief(brief);
        _title.Text = card.Title;
        _age.Text = age;
        ToolTipService.SetToolTip(_age, card.LastReportText);
        UpdateChatLine(card.ChatLine);
        UpdateState(card.State);
        UpdateEvidence(evidence);
        _taggedLine.Visibility = Shown(card.TaggedCaption is not null);
        _tagged.Text = card.TaggedCaption ?? string.Empty;
        _afterLine.Visibility = Shown(card.After is not null);
        _after.Text = card.After?.Title ?? string.Empty;
        string more = card.After is { } after ? AgentBoardChrome.More(after.More) : null;
        _afterMore.Text = more ?? string.Empty;
        // As with evidence, a null from More collapses the follow-up count.
        _afterMore.Visibility = Shown(more is not null);
        _phases.Visibility = Shown(card.PhaseCount is not null);
        _phases.Text = card.PhaseCount ?? string.Empty;

        AutomationProperties.SetName(_root, card.Spoken);
        // The button's chosen flag and the border drawn by SetSelected are both set from the same
        // value, so they stay in step.
        _root.IsChosen = selected;
        SetSelected(selected);
    }

    /// <summary>The live readings written in place: kind, machine, and the card's context
    /// menu. The flyout is rebuilt only when the brief changes — a context menu open
    /// under the pointer must not close because re-attaching cleared it.</summary>
    private void UpdateBrief(AgentCardBrief brief)
    {
        _kind.Text = brief?.KindIcon ?? string.Empty;
        _kind.Visibility = Shown(brief?.KindIcon is not null);
        ToolTipService.SetToolTip(_kind, brief?.KindTitle);
        _machineLine.Visibility = Shown(brief?.Machine is not null);
        _machine.Text = brief?.Machine ?? string.Empty;
        // The kind and machine fields above are written on every call, and the early return only
        // skips rebuilding the menu. The static Equals treats two null briefs as equal, so a card
        // with no brief keeps the menu it has.
        if (Equals(brief, _brief))
        {
            return;
        }

        _brief = brief;
        // Rebuilt rather than patched: "Runs on" gains and loses entries with the
        // workspace's machines while the rest is one fixed set. The old
        // menu lets go of the shared "Expand details" item first — an item lives in one
        // menu at a time.
        if (_root.ContextFlyout is MenuFlyout old)
        {
            // Clearing the old menu detaches the shared _expand item so it can be added to the new
            // menu below.
            old.Items.Clear();
        }

        // The same _expand instance is reused in every menu, which is why the old menu must
        // release it first.
        MenuFlyout menu = new() { Items = { _expand } };
        // A null brief, or one with no actions, leaves a menu holding only "Expand details".
        if (brief is { HasActions: true })
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            if (brief.MoveToTechDebt is { } offer)
            {
                CardTechDebtMenuItems.AddTo(menu, offer, brief.Busy, () => MoveToTechDebtRequested?.Invoke(Id));
            }

            if (!brief.RunsOn.IsDefaultOrEmpty)
            {
                // While the brief is busy, the whole submenu is disabled rather than its radios
                // being hidden.
                MenuFlyoutSubItem runsOn = new() { Text = "Runs on", IsEnabled = !brief.Busy };
                foreach (RunsOnEntry entry in brief.RunsOn)
                {
                    RadioMenuFlyoutItem radio = new()
                    {
                        Text = entry.Name,
                        IsChecked = entry.IsCurrent,
                        GroupName = "runs-on-" + Id,
                    };
                    // The click handler raises this entry's machine id, which is null for the "any
                    // machine" entry.
                    Guid? machineId = entry.Id;
                    radio.Click += (_, _) => RouteRequested?.Invoke(Id, machineId);
                    runsOn.Items.Add(radio);
                }

                menu.Items.Add(runsOn);
            }
        }

        _root.ContextFlyout = menu;
    }

    /// <summary>Card-level who/what: the agent's provider glyph and its provider title;
    /// the chat name and the app beside it, each only when known; the exact setup line
    /// on hover.</summary>
    private void UpdateChatLine(AgentChatLine line)
    {
        (string glyph, FontFamily font) = AgentGlyphs.For(line.Provider);
        _providerGlyph.Text = glyph;
        _providerGlyph.FontFamily = font;
        _provider.Text = line.ProviderTitle;
        string name = line.Name.Match<string>(text => text, _ => null);
        _chat.Text = name ?? string.Empty;
        // The separator dot shares the name's visibility, so no stray "·" is left when the name is
        // unknown.
        _chat.Visibility = _chatDot.Visibility = Shown(name is not null);
        // Of the three cases, only the text case yields an app to show. The other two hide it.
        string app = line.App.Match<string>(
            () => null,
            none => null,
            text => text);
        _app.Text = app ?? string.Empty;
        // The same pairing applies to the app and its dot.
        _app.Visibility = _appDot.Visibility = Shown(app is not null);
        ToolTipService.SetToolTip(_chatLine, line.Tooltip);
    }

    /// <summary>
    /// The state line: glyph, word, then the referent quieter than the word. Never
    /// more than this — the old second line, what a card is doing "right now", went with the
    /// sentence the runtime no longer calls working: a card that has nothing to say
    /// has no second line, rather than carrying the filler "Reviewing" to fill it.
    /// </summary>
    private void UpdateState(AgentState state)
    {
        // A null heading hides the line, but glyph and text are still written so the line is
        // current when it reappears.
        _stateLine.Visibility = Shown(state.Heading is not null);
        Brush tone = _ink.For(state.Tone);
        _stateGlyph.Text = AgentGlyphs.For(state.Glyph);
        _stateGlyph.Foreground = tone;
        _state.Foreground = tone;
        // Runs are cleared first so repeated updates never pile up words and referents.
        _state.Inlines.Clear();
        _state.Inlines.Add(new Run { Text = state.Word, FontWeight = FontWeights.SemiBold });
        if (state.Referent is { } referent)
        {
            _state.Inlines.Add(new Run { Text = " · " + referent, Foreground = _ink[AgentInkRole.Soft] });
        }
    }

    /// <summary>The middle line: what the agent reported, with a count of
    /// the rest — or the quieter line that says nothing was reported.</summary>
    private void UpdateEvidence(AgentEvidence evidence)
    {
        // Null evidence collapses the whole line and leaves its texts as they were.
        _evidenceLine.Visibility = Shown(evidence is not null);
        if (evidence is null)
        {
            return;
        }

        (string glyph, string shown, int more, AgentInkRole role) = evidence.Match(
            reported => ("\uE71B", reported.Shown, reported.More, AgentInkRole.Ink),
            none => ("\uE738", none, 0, AgentInkRole.Soft));
        _evidenceGlyph.Text = glyph;
        _evidence.Text = shown;
        string moreText = AgentBoardChrome.More(more);
        _evidenceMore.Text = moreText ?? string.Empty;
        // A null from More hides the count block instead of leaving an empty gap.
        _evidenceMore.Visibility = Shown(moreText is not null);

        // Glyph, text and count share one colour: Ink when something was reported, Soft when not.
        foreach (TextBlock line in new[] { _evidenceGlyph, _evidence, _evidenceMore })
        {
            line.Foreground = _ink[role];
        }
    }

    /// <summary>The border paints the selected state; the fill keeps its colour either way
    /// (the plate is gone). Only this changes with selection — no brushes, no clone, no reflow.</summary>
    private void SetSelected(bool selected)
    {
        _fill.BorderBrush = _ink[selected ? AgentInkRole.Selection : AgentInkRole.CardRing];
        _fill.BorderThickness = new Thickness(selected ? 2 : 1);
        // Padding shrinks by exactly what the border grows, so the card's outer size stays the
        // same when selected. Horizontally 1 + 16 = 17 and 2 + 15 = 17; vertically 1 + 14 = 15 and
        // 2 + 13 = 15.
        _fill.Padding = selected ? new Thickness(15, 13, 15, 13) : new Thickness(16, 14, 16, 14);
    }

    private TextBlock Text(double size, AgentInkRole role, Windows.UI.Text.FontWeight? weight = null)
    {
        // Every block starts unwrapped. The title and state opt into wrapping where they are
        // built.
        TextBlock text = new() { FontSize = size, FontWeight = weight ?? FontWeights.Normal, Foreground = _ink[role] };
        text.TextWrapping = TextWrapping.NoWrap;
        return text;
    }

    /// <summary>An iconed line: a named line of the architecture.</summary>
    private (AgentLinePanel Line, TextBlock Glyph, TextBlock Primary, TextBlock Secondary) Line(
        string glyph, FontFamily font)
    {
        TextBlock glyphBlock = Text(11, AgentInkRole.Soft);
        glyphBlock.Text = glyph;
        glyphBlock.FontFamily = font;
        TextBlock primary = Text(12, AgentInkRole.Soft);
        primary.TextTrimming = TextTrimming.CharacterEllipsis;
        TextBlock secondary = Text(12, AgentInkRole.Soft);
        AgentLinePanel line = new() { Spacing = 6, Primary = primary };
        foreach (TextBlock block in new[] { glyphBlock, primary, secondary })
        {
            block.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(block);
        }

        return (line, glyphBlock, primary, secondary);
    }

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;
}
