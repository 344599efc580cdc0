/*
 * Shows one Heads Up row in a panel built entirely in code, and turns the user's gestures on it
 * into events rather than acting on them itself. Update takes a HeadsUpDetail snapshot and shows
 * or hides each moment, fills its text, and stores the ids and control flags that the click
 * handlers read later. Until the first Update those ids are null and every flag is false, so
 * clicks raise nothing. UpdateDropRequest and UpdateProposal rebuild their button rows only when
 * the answers behind them change. When a focused button is rebuilt or disabled, they raise a
 * LeftWithFocus event so the host can move keyboard focus to a successor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using TextDecorations = Windows.UI.Text.TextDecorations;

namespace Welsabex.App.HeadsUp;

// The detail panel. Its moments share one scrollable container: the task's context, the resend answer, the
// decision, the drop-request answers, the create-task review proposal, and the ways of going to the task.
internal sealed class HeadsUpDetailView
{
    private readonly StackPanel _content;
    private readonly StackPanel _context;
    private readonly TextBlock _sentence;
    private readonly TextBlock _prompt;
    private readonly TextBlock _detail;
    private readonly TextBlock _meta;
    private readonly StackPanel _decision;
    private readonly TextBlock _decisionLabel;
    private readonly TextBlock _decisionExplanation;
    private readonly TextBox _decisionText;
    private readonly Button _proceed;
    private readonly Button _stop;
    private readonly Button _comment;
    private readonly StackPanel _answer;
    private readonly TextBlock _answerText;
    private readonly TextBlock _answerReason;
    private readonly Button _answerOffer;
    /// <summary>
    /// Set by Update from the detail; the Open click prefers it over _opensItemId.
    /// </summary>
    private string? _opensAgentTaskId;
    private readonly StackPanel _dropRequest;
    private readonly StackPanel _dropRequestButtons;
    private readonly StackPanel _dropRequestBusy;
    private readonly TextBlock _dropRequestLine;
    private readonly StackPanel _proposal;
    private readonly StackPanel _proposalSections;
    private readonly TextBlock _proposalNotice;
    private readonly StackPanel _proposalButtons;
    private readonly StackPanel _proposalFooter;
    private readonly ProgressRing _proposalSpinner;
    private readonly TextBlock _proposalLine;
    private readonly Button _proposalTryAgain;
    private readonly StackPanel _empty;
    private readonly FontIcon _emptyGlyph;
    private readonly TextBlock _emptyTitle;
    private readonly TextBlock _emptyDetail;
    private readonly StackPanel _actions;
    private readonly Button _open;
    private readonly Button _clear;
    private readonly Button _createToUnblock;
    /// <summary>
    /// Item id that the Open click raises when no agent task id is stored.
    /// </summary>
    private string? _opensItemId;
    /// <summary>
    /// Id of the blocked task. Both blocker buttons and AnchorFor read it, so the tour points here
    /// only while that task is shown.
    /// </summary>
    private string? _clearsBlockerFor;
    /// <summary>
    /// Key of the last shown detail. A different key on the next Update empties the typed reason.
    /// </summary>
    private HeadsUpRef? _shownKey;
    /// <summary>
    /// Buttons from the last pass, compared by answer, title and emphasis to decide whether to
    /// rebuild.
    /// </summary>
    private ImmutableArray<DropRequestButton> _dropRequestDrawn = [];
    // Compared section by section, so a pass that sends the same sections leaves them as drawn.
    private ImmutableArray<HeadsUpProposalSection> _proposalSectionsDrawn = [];
    /// <summary>
    /// Compared by answer and emphasis only; titles and enabled flags are rewritten on every pass
    /// without rebuilding.
    /// </summary>
    private ImmutableArray<ProposalButton> _proposalDrawn = [];
    /// <summary>
    /// All five flags start false, so MayDecide is false and Decide returns early until the first
    /// Update supplies the row's controls.
    /// </summary>
    private HeadsUpDetailControls _controls = new(false, false, false, false, false);

    internal HeadsUpDetailView()
    {
        // Holds the composed sentence; Update replaces its inlines with the detail's runs on each
        // pass.
        _sentence = new TextBlock { FontSize = 19, FontWeight = FontWeights.SemiBold, CharacterSpacing = -18, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInk") };
        _prompt = Meta(13, "WelsabexInkSoft");
        _detail = Meta(12.5, "WelsabexInkMeta");
        _meta = Meta(12, "WelsabexInkMeta");
        _open = Chrome.PrimaryButton();
        _open.HorizontalAlignment = HorizontalAlignment.Stretch;
        _open.Content = "Open the task";
        // An agent task id wins over an item id. With both null the click raises nothing.
        _open.Click += (_, _) =>
        {
            if (_opensAgentTaskId is { } taskId)
            {
                OpenAgentRequested?.Invoke(taskId);
                return;
            }

            if (_opensItemId is { } item)
            {
                OpenRequested?.Invoke(item);
            }
        };

        _decisionLabel = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Palette.Brush("WelsabexInkMeta") };
        _decisionExplanation = Meta(12.5, "WelsabexInkSoft");
        _decisionText = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 62, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Comment becomes available only once the reason has a non-blank character; text of only
        // spaces leaves it disabled.
        _decisionText.TextChanged += (_, _) => _comment.IsEnabled = MayDecide && _decisionText.Text.Trim().Length > 0;

        _proceed = Chrome.PrimaryButton();
        _proceed.HorizontalAlignment = HorizontalAlignment.Stretch;
        _proceed.Click += (_, _) => Decide(HeadsUpDecisionAnswer.Proceed, _proceed);
        // Stop's wording depends on the row, so Update sets it from the decision.
        _stop = QuietButton(string.Empty);
        _stop.Click += (_, _) => Decide(HeadsUpDecisionAnswer.Stop, _stop);
        _comment = QuietButton("Comment without deciding");
        // Starts disabled because the reason box starts empty.
        _comment.IsEnabled = false;
        _comment.Click += (_, _) => Decide(HeadsUpDecisionAnswer.Comment, _comment);

        _decision = new StackPanel
        {
            Spacing = 10,
            Children = { _decisionLabel, _decisionExplanation, _decisionText, _proceed, _stop, _comment },
        };

        _answerText = Meta(12.5, "WelsabexInk");
        _answerReason = Meta(12, "WelsabexInkMeta");
        // Its wording comes from the answer's offer in Update: "Send again", "Link again" or
        // nothing.
        _answerOffer = QuietButton(string.Empty);
        _answerOffer.Click += (_, _) => ResendRequested?.Invoke();
        _answer = new StackPanel { Spacing = 8, Children = { _answerText, _answerReason, _answerOffer } };
        // Announced where it appears, the way _dropRequestLine is below.
        AutomationProperties.SetLiveSetting(_answerText, AutomationLiveSetting.Polite);

        _clear = new Button
        {
            Content = "Clear blocker",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Padding = new Thickness(0, 10, 0, 10),
            BorderThickness = new Thickness(1),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.12),
            Foreground = Palette.Brush("WelsabexInk"),
        };
        Chrome.MakeQuiet(_clear, "WelsabexInset", "WelsabexCardHover");
        // Raises the blocked task's id stored by the last Update; with no blocked task shown
        // nothing is raised.
        _clear.Click += (_, _) =>
        {
            if (_clearsBlockerFor is { } taskId)
            {
                ClearBlockerRequested?.Invoke(taskId);
            }
        };

        _createToUnblock = new Button
        {
            Content = "Create a task to unblock",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Padding = new Thickness(0, 10, 0, 10),
            BorderThickness = new Thickness(1),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.12),
            Foreground = Palette.Brush("WelsabexInk"),
        };
        Chrome.MakeQuiet(_createToUnblock, "WelsabexInset", "WelsabexCardHover");
        // Uses the same stored id as Clear blocker, so both buttons act on the one blocked task.
        _createToUnblock.Click += (_, _) =>
        {
            if (_clearsBlockerFor is { } taskId)
            {
                CreateToUnblockRequested?.Invoke(taskId);
            }
        };

        // Order on screen: open first, then the two ways of dealing with a blocker.
        _actions = new StackPanel { Spacing = 8, Children = { _open, _createToUnblock, _clear } };

        // The empty state should read as "the list is quiet" rather than "the panel is broken": an icon instead of a
        // faint sentence on its own, a title worth looking at, and what to do when there is something to look at.
        var emptyGlyph = new FontIcon
        {
            FontFamily = new FontFamily("Segoe Fluent Icons"),
            FontSize = 26,
            Foreground = Palette.Brush("WelsabexInkFaint"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 2),
        };
        // Its glyph comes from detail.EmptyGlyph in Update; a null glyph leaves it blank.
        _emptyGlyph = emptyGlyph;
        _emptyTitle = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInkSoft") };
        _emptyDetail = Meta(13, "WelsabexInkMeta");
        _empty = new StackPanel { Spacing = 6, Children = { _emptyGlyph, _emptyTitle, _emptyDetail } };

        _context = new StackPanel { Spacing = 12, Children = { _sentence, _prompt, _detail, _meta } };
        _dropRequestButtons = new StackPanel { Spacing = 10 };
        _dropRequestLine = Meta(12.5, "WelsabexInkMeta");
        // The ring is always active. The whole row is collapsed or shown, following whether the
        // drop request has a progress line.
        _dropRequestBusy = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Visibility = Visibility.Collapsed,
            Children = { new ProgressRing { IsActive = true, Width = 16, Height = 16 }, _dropRequestLine },
        };
        AutomationProperties.SetLiveSetting(_dropRequestLine, AutomationLiveSetting.Polite);
        // Collapsed until UpdateDropRequest finds buttons to show or a busy request.
        _dropRequest = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed, Children = { _dropRequestButtons, _dropRequestBusy } };

        // Sections stand apart by gap rather than a divider, which would read as heading the section below it.
        _proposalSections = new StackPanel { Spacing = 14 };
        _proposalNotice = Meta(12.5, "WelsabexCritical");
        _proposalButtons = new StackPanel { Spacing = 10 };
        _proposalSpinner = new ProgressRing { IsActive = true, Width = 16, Height = 16 };
        _proposalLine = Meta(12.5, "WelsabexInkMeta");
        _proposalTryAgain = QuietButton(string.Empty);
        _proposalTryAgain.HorizontalAlignment = HorizontalAlignment.Left;
        _proposalTryAgain.Padding = new Thickness(14, 6, 14, 6);
        _proposalTryAgain.Click += (_, _) => ProposalRetried?.Invoke();
        // The spinner takes an auto column and the line the remainder, so a long progress line
        // wraps beside the spinner instead of under it.
        var proposalProgress = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        _proposalSpinner.VerticalAlignment = VerticalAlignment.Top;
        _proposalSpinner.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(_proposalLine, 1);
        proposalProgress.Children.Add(_proposalSpinner);
        proposalProgress.Children.Add(_proposalLine);
        _proposalFooter = new StackPanel { Spacing = 8, Children = { proposalProgress, _proposalTryAgain } };
        // Announced where they appear: the notice and the progress line change while attention may be elsewhere.
        AutomationProperties.SetLiveSetting(_proposalNotice, AutomationLiveSetting.Polite);
        AutomationProperties.SetLiveSetting(_proposalLine, AutomationLiveSetting.Polite);
        // Collapsed until UpdateProposal finds sections, buttons, a line or a notice.
        _proposal = new StackPanel { Spacing = 10, Visibility = Visibility.Collapsed, Children = { _proposalSections, _proposalNotice, _proposalButtons, _proposalFooter } };

        // The order here fixes the order of the moments on screen, from the empty state down to
        // the ways of going to the task.
        _content = new StackPanel { Spacing = 12, Children = { _empty, _context, _answer, _decision, _dropRequest, _proposal, _actions } };
        // The panel scrolls only vertically. Horizontal scrolling is disabled, so text blocks wrap
        // to the panel's width.
        Root = new Border
        {
            Background = Chrome.Wash("WelsabexQuiet", 0.90),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.08),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexContainerRadius")),
            Padding = new Thickness(18),
            Child = new ScrollViewer { Content = _content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Disabled, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled },
        };
        // Default spoken name. Update replaces it with the row's plain sentence while a row is
        // selected and restores it otherwise.
        AutomationProperties.SetName(Root, "Heads Up detail");
    }

    internal FrameworkElement Root { get; }

    // Where the introduction points within this panel: only while it shows the blocked task with the given id.
    internal FrameworkElement? AnchorFor(string? itemId, HeadsUpTourAnchor anchor) => string.IsNullOrEmpty(itemId) || _clearsBlockerFor != itemId
        ? null
        : anchor switch
        {
            HeadsUpTourAnchor.Context => _context,
            HeadsUpTourAnchor.CreateToUnblock => _createToUnblock,
            HeadsUpTourAnchor.ClearBlocker => _clear,
            _ => null,
        };

    /// <summary>
    /// Each id-carrying event passes the id stored by the last Update, never a value read at click
    /// time from the detail.
    /// </summary>
    internal event Action<string>? OpenRequested;
    internal event Action<string>? ClearBlockerRequested;
    internal event Action<string>? CreateToUnblockRequested;
    internal event Action<string>? OpenAgentRequested;
    /// <summary>
    /// Carries the chosen answer, the reason text as typed (possibly empty), and whether the
    /// clicked button had keyboard focus.
    /// </summary>
    internal event Action<HeadsUpDecisionAnswer, string, bool>? DecisionAnswered;
    // Raised by the resend offer's button.
    internal event Action? ResendRequested;
    // Agent-initiated drop requests. `Answered` carries the chosen answer unchanged, `LeftWithFocus` asks for a
    // successor button focus to land on once this one drops out from under it.
    internal event Action<AgentReleaseAnswer>? DropRequestAnswered;
    internal event Action<FocusState>? DropRequestLeftWithFocus;
    // Create-task review proposals. `Answered` carries an answer exactly as the review offered it; `LeftWithFocus`
    // asks for a successor button, or the try-again one, to focus once this one drops out from under it.
    internal event Action<ProposalAnswer>? ProposalAnswered;
    /// <summary>
    /// Raised by the try-again button in the proposal footer.
    /// </summary>
    internal event Action? ProposalRetried;
    internal event Action<FocusState>? ProposalLeftWithFocus;

    /// <summary>
    /// Show <paramref name="detail"/>: its context, the answer being sent, the decision, the drop request, the
    /// proposal and the ways to the task. <paramref name="acceptsGesture"/> is false when no write session is
    /// available; the controls then stay in view but disabled.
    /// </summary>
    internal void Update(HeadsUpDetail detail, bool acceptsGesture)
    {
        // A null detail throws before any control is touched, leaving the previous row fully
        // drawn.
        ArgumentNullException.ThrowIfNull(detail);

        // The empty state and the context are mutually exclusive; null empty-state strings become
        // blank text.
        _empty.Visibility = VisibleIf(!detail.HasSelection);
        _emptyGlyph.Glyph = detail.EmptyGlyph ?? string.Empty;
        _emptyTitle.Text = detail.EmptyTitle ?? string.Empty;
        _emptyDetail.Text = detail.EmptyDetail ?? string.Empty;

        _context.Visibility = VisibleIf(detail.HasSelection);
        // Cleared first, so runs from the previous row never remain ahead of the new ones.
        _sentence.Inlines.Clear();
        foreach (HeadsUpSentenceRun run in detail.Runs)
        {
            _sentence.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
            {
                Text = run.Text,
                FontWeight = run.Strong ? FontWeights.SemiBold : FontWeights.Normal,
            });
        }
        // The whole composed sentence is the panel's spoken name while a row is shown.
        AutomationProperties.SetName(Root, detail.HasSelection ? detail.PlainText : "Heads Up detail");
        // Fill collapses a block whose text is null or empty, so missing parts leave no gap.
        Fill(_prompt, detail.Prompt);
        Fill(_detail, detail.Detail);
        // Fragments join with a middle dot, e.g. ["Due today", "Blocked"] gives "Due today ·
        // Blocked". An empty list passes null and hides the line.
        Fill(_meta, detail.MetaFragments.Count > 0 ? string.Join(" · ", detail.MetaFragments) : null);

        // A reason typed for one row never carries over to another.
        if (_shownKey != detail.Key)
        {
            // Emptying the box raises TextChanged, which disables Comment again.
            _decisionText.Text = string.Empty;
        }

        // Recorded after the comparison, so the next pass compares against this row.
        _shownKey = detail.Key;
        // Stored for MayDecide and the visibility checks below.
        _controls = detail.Controls;

        // The decision's wording follows the row's own key: a live assumption or a challenge on it.
        var decision = _controls.Decide && detail.Key is { } key ? HeadsUpDecision.For(key) : null;
        // The decision shows only when the controls allow deciding, the row has a key, and
        // HeadsUpDecision.For returns wording for it.
        _decision.Visibility = VisibleIf(decision is not null);
        _decisionLabel.Text = decision?.Label ?? string.Empty;
        _decisionExplanation.Text = decision?.Explanation ?? string.Empty;
        _decisionText.PlaceholderText = decision?.Placeholder ?? string.Empty;
        _proceed.Content = decision?.Proceed ?? string.Empty;
        _stop.Content = decision?.Stop ?? string.Empty;
        // Chained assignment: the box, Proceed and Stop are all enabled only when deciding is
        // allowed and a write session exists.
        _decisionText.IsEnabled = _proceed.IsEnabled = _stop.IsEnabled = MayDecide && acceptsGesture;
        // Comment additionally needs a non-blank reason, and that reason may have survived from
        // this same row's previous pass.
        _comment.IsEnabled = MayDecide && acceptsGesture && _decisionText.Text.Trim().Length > 0;

        var answer = detail.Answer;
        _answer.Visibility = VisibleIf(answer is not null);
        // Announce speaks the answer text only when it differs from what is already shown.
        Announce(_answerText, answer?.Text);
        Fill(_answerReason, answer?.ReasonLine);
        // A null answer or null offer leaves the button's content empty.
        _answerOffer.Content = answer?.Offer switch
        {
            HeadsUpAnswerOffer.SendAgain => "Send again",
            HeadsUpAnswerOffer.LinkAgain => "Link again",
            _ => string.Empty,
        };
        // The offer button needs both the Offer control and an offer on the answer.
        _answerOffer.Visibility = VisibleIf(_controls.Offer && answer?.Offer is not null);
        // Enabled depends only on the write session; visibility has already been decided above.
        _answerOffer.IsEnabled = acceptsGesture;

        // Each sub-panel reads its own focus state before redrawing, so each handles its own focus
        // handoff.
        UpdateDropRequest(detail.DropRequest);
        UpdateProposal(detail.Proposal);

        // Stored for the click handlers, which read them later instead of the detail.
        _opensItemId = detail.OpensItemId;
        _opensAgentTaskId = detail.OpensAgentTaskId;
        _clearsBlockerFor = detail.ClearsBlockerFor;
        // The container follows HasActions, while each button below also needs its own control
        // flag and id.
        _actions.Visibility = VisibleIf(detail.HasActions);
        // Shown when either id is present, matching the click handler's fallback from agent task
        // to item.
        _open.Visibility = VisibleIf(_controls.Open && (_opensAgentTaskId ?? _opensItemId) is not null);
        _clear.Visibility = VisibleIf(_controls.Clear && _clearsBlockerFor is not null);
        _createToUnblock.Visibility = VisibleIf(_controls.CreateToUnblock && _clearsBlockerFor is not null);
        // All three share the write-session check.
        _open.IsEnabled = _clear.IsEnabled = _createToUnblock.IsEnabled = acceptsGesture;
    }

    // Keeps the buttons whose answer and emphasis survived the pass, rewrites their wording and enabled flag, and
    // reports out only when focus would otherwise fall to the outer control.
    private void UpdateProposal(ProposalPanel? panel)
    {
        // Focus is read before any rebuild, because clearing the children removes the focused
        // button.
        var focused = FocusState.Unfocused;
        var focusedIndex = -1;
        for (var index = 0; index < _proposalButtons.Children.Count; index++)
        {
            if (_proposalButtons.Children[index] is not Button button || button.FocusState == FocusState.Unfocused)
            {
                continue;
            }

            (focusedIndex, focused) = (index, button.FocusState);
            break;
        }

        // Read before the visibility of the try-again button is changed below.
        var tryAgainFocused = _proposalTryAgain.FocusState;
        // A null panel acts like an empty one: no buttons, sections, line or notice.
        var buttons = panel?.Buttons ?? [];
        // Compares answer and emphasis only. For example, a pass that only renames a button or
        // disables it keeps the existing button object and its focus.
        var sameButtons = buttons.Select(static button => (button.Answer, button.IsPrimary)).SequenceEqual(_proposalDrawn.Select(static button => (button.Answer, button.IsPrimary)));
        if (!sameButtons)
        {
            _proposalButtons.Children.Clear();
            foreach (var button in buttons)
            {
                // A primary button starts without content and a quiet one with its title; the loop
                // below sets the content of both.
                var answerButton = button.IsPrimary ? Chrome.PrimaryButton() : QuietButton(button.Title);
                answerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                var answer = button.Answer;
                // Copied into a local, so each handler raises the answer of its own button.
                answerButton.Click += (_, _) => ProposalAnswered?.Invoke(answer);
                _proposalButtons.Children.Add(answerButton);
            }
        }

        _proposalDrawn = buttons;
        // After a rebuild or an unchanged comparison, the children line up one to one with
        // buttons, so the cast and the index hold.
        for (var index = 0; index < buttons.Length; index++)
        {
            var answerButton = (Button)_proposalButtons.Children[index];
            answerButton.Content = buttons[index].Title;
            answerButton.IsEnabled = buttons[index].Enabled;
        }

        _proposalButtons.Visibility = VisibleIf(!buttons.IsEmpty);
        _proposalTryAgain.Content = panel?.TryAgain ?? string.Empty;
        // A null TryAgain hides the button. Because it sits inside the footer, it also shows only
        // while a progress line exists.
        _proposalTryAgain.Visibility = VisibleIf(panel?.TryAgain is not null);
        // Shown only for Busy == true; a null panel counts as not busy.
        _proposalSpinner.Visibility = VisibleIf(panel?.Busy == true);
        _proposalFooter.Visibility = VisibleIf(panel?.Line is not null);
        // Reports when a focused button was rebuilt or disabled, or when the focused try-again
        // button was withdrawn. A focused button's state wins; otherwise the try-again button's
        // state is passed.
        if (focusedIndex >= 0 && (!sameButtons || !buttons[focusedIndex].Enabled)
            || tryAgainFocused != FocusState.Unfocused && panel?.TryAgain is null)
        {
            ProposalLeftWithFocus?.Invoke(focusedIndex >= 0 ? focused : tryAgainFocused);
        }

        var sections = panel?.Sections ?? [];
        // SectionComparer checks each section's id, name, unshown text and runs, so identical
        // sections keep their drawn elements.
        if (!sections.SequenceEqual(_proposalSectionsDrawn, SectionComparer.Instance))
        {
            _proposalSections.Children.Clear();
            foreach (var section in sections)
            {
                _proposalSections.Children.Add(ProposalSection(section));
            }

            // Recorded only on a redraw; an equal sequence leaves the drawn copy, which compares
            // the same.
            _proposalSectionsDrawn = sections;
        }

        _proposalSections.Visibility = VisibleIf(!sections.IsEmpty);
        // A try-again offer alone does not make the proposal visible; it needs sections, buttons,
        // a line or a notice.
        _proposal.Visibility = VisibleIf(panel is not null && (!sections.IsEmpty || !buttons.IsEmpty || panel.Line is not null || panel.Notice is not null));
        // Notice and line are announced only when their text changes, and hidden when null or
        // empty.
        Announce(_proposalNotice, panel?.Notice);
        Announce(_proposalLine, panel?.Line);
    }

    // A section begins with its name as a heading over the runs the model proposed, each run on its own line.
    // Changes that could not be shown follow as a meta line.
    private static StackPanel ProposalSection(HeadsUpProposalSection section)
    {
        var name = new TextBlock { Text = section.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush("WelsabexInk") };
        // Marked as a level-two heading, so screen readers can move between sections by heading.
        AutomationProperties.SetHeadingLevel(name, AutomationHeadingLevel.Level2);
        var narrative = new StackPanel { Spacing = 4, Children = { name } };
        foreach (var run in section.Runs)
        {
            narrative.Children.Add(ProposalLine(run));
        }

        // Unshown changes add a meta line only when non-empty; null and "" add nothing.
        if (section.UnshownChanges is { Length: > 0 } unshown)
        {
            narrative.Children.Add(Filled(Meta(12.5, "WelsabexInkMeta"), unshown));
        }

        return narrative;
    }

    // One run over a wash of its own, taken from the current theme's pairs ("WelsabexCriticalWash" and
    // "WelsabexPositiveWash"), so it follows the theme. The run also speaks as words (Spoken), since a reader would
    // otherwise read the sigils alone.
    private static Border ProposalLine(HeadsUpProposalRun run)
    {
        // Removed runs get a minus sign in the critical colour, added runs a plus in the positive
        // colour, and any other run no sign, soft ink and no wash.
        var (sigil, role, wash) = run.Change switch
        {
            HeadsUpProposalChange.Removed => ("−", "WelsabexCritical", "WelsabexCriticalWash"),
            HeadsUpProposalChange.Added => ("+", "WelsabexPositive", "WelsabexPositiveWash"),
            _ => (string.Empty, "WelsabexInkSoft", null),
        };
        // Removed text is also struck through, so the change does not rest on colour alone.
        var text = new TextBlock { Text = run.Text, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush(role), TextDecorations = run.Change == HeadsUpProposalChange.Removed ? TextDecorations.Strikethrough : TextDecorations.None };
        // The mark column is a fixed 12 wide, so run text starts at the same place whether or not
        // there is a sign.
        var mark = new TextBlock { Text = sigil, Width = 12, FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Consolas"), Foreground = Palette.Brush(role) };
        var layout = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        mark.Margin = new Thickness(0, 0, 6, 0);
        Grid.SetColumn(text, 1);
        layout.Children.Add(mark);
        layout.Children.Add(text);
        var block = new Border
        {
            Child = layout,
            Padding = new Thickness(6, 2, 6, 2),
            CornerRadius = new CornerRadius(4),
            Background = wash is null ? null : Palette.Brush(wash),
        };
        // The border carries the whole spoken sentence of the run.
        AutomationProperties.SetName(block, run.Spoken);
        // Both children are hidden from the accessibility tree, so the sign and text are not read
        // a second time after the border's name.
        AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        return block;
    }

    private static TextBlock Filled(TextBlock block, string text)
    {
        // Unlike Fill, this leaves visibility alone and returns the block for use inside a
        // collection initializer.
        block.Text = text;
        return block;
    }

    // Announced only when the text changes: redrawing the same line is not an announcement.
    private static void Announce(TextBlock block, string? text)
    {
        // Computed before Fill overwrites the text. For example, "Saving" followed by "Saving" is
        // silent, and null clears the line without speaking.
        var changed = text is { Length: > 0 } && block.Text != text;
        Fill(block, text);
        if (changed)
        {
            Chrome.Announce(block);
        }
    }

    private void UpdateDropRequest(DropRequestPanel? panel)
    {
        // Remember focus before the pass clears the row.
        (FocusState focus, int index) left = (FocusState.Unfocused, -1);
        // Focus is remembered by position, because the row may be rebuilt below.
        for (var index = 0; index < _dropRequestButtons.Children.Count; index++)
        {
            if (_dropRequestButtons.Children[index] is Button { } button
                && button.FocusState != FocusState.Unfocused)
            {
                left = (button.FocusState, index);
                break;
            }
        }

        // A null panel means no buttons; with no busy request the whole block then collapses.
        var buttons = panel?.Buttons ?? [];

        // Rebuild the buttons only when their answers, wording or emphasis change.
        var same = buttons.Select(static b => (b.Answer, b.Title, b.IsPrimary)).SequenceEqual(_dropRequestDrawn.Select(static b => (b.Answer, b.Title, b.IsPrimary)));
        // Any change in answer, wording or emphasis replaces every button, so a focused one is
        // lost and must be reported below.
        if (!same)
        {
            _dropRequestButtons.Children.Clear();
            foreach (var button in buttons)
            {
                // Content is set on the next lines for both kinds, overwriting the quiet button's
                // initial title.
                var answerButton = button.IsPrimary ? Chrome.PrimaryButton() : QuietButton(button.Title);
                answerButton.HorizontalAlignment = HorizontalAlignment.Stretch;
                answerButton.Content = button.Title;
                var answer = button.Answer;
                // Copied into a local per button, so each click raises its own answer unchanged.
                answerButton.Click += (_, _) => DropRequestAnswered?.Invoke(answer);
                _dropRequestButtons.Children.Add(answerButton);
            }
        }

        _dropRequestDrawn = buttons;
        // The row is either just rebuilt from buttons or equal to them, so indexes line up.
        for (var i = 0; i < buttons.Length; i++)
        {
            ((Button)_dropRequestButtons.Children[i]).IsEnabled = buttons[i].Enabled;
        }

        _dropRequestButtons.Visibility = VisibleIf(!buttons.IsEmpty);
        // The busy row follows the line, not the Busy flag; a busy request with no line shows no
        // spinner.
        _dropRequestBusy.Visibility = VisibleIf(panel?.Line is not null);

        // An answered button drops out from under its own focus; without a reported successor the keyboard falls
        // to the outer control.
        if (left.index >= 0 && (!same || !buttons[left.index].Enabled))
        {
            // The focus state is passed so the successor can keep keyboard or pointer focus as it
            // was.
            DropRequestLeftWithFocus?.Invoke(left.focus);
        }

        // A line alone does not show the block; it needs buttons or a busy request.
        _dropRequest.Visibility = VisibleIf(panel is not null && (!buttons.IsEmpty || panel.Busy));
        var line = panel?.Line ?? string.Empty;
        // Same rule as Announce, but the line's visibility is left to its busy row: only new,
        // non-empty text is spoken.
        var announce = line.Length > 0 && _dropRequestLine.Text != line;
        _dropRequestLine.Text = line;
        if (announce)
        {
            Chrome.Announce(_dropRequestLine);
        }
    }

    /// <summary>
    /// Read on every pass and click, so it always reflects the controls from the latest Update.
    /// </summary>
    private bool MayDecide => _controls.Decide;

    private void Decide(HeadsUpDecisionAnswer answer, Button button)
    {
        // Guards clicks that arrive before any Update, or on a row whose controls do not allow
        // deciding.
        if (!MayDecide)
        {
            return;
        }

        // Only keyboard focus counts; a mouse or touch click reports false.
        var hadFocus = button.FocusState == FocusState.Keyboard;
        var comment = _decisionText.Text;
        // The box is emptied before the event is raised, so a handler reading the box sees it
        // empty while the typed reason travels in the event.
        _decisionText.Text = string.Empty;
        DecisionAnswered?.Invoke(answer, comment, hadFocus);
    }

    // A secondary button, drawn the way the panel's other quiet buttons are.
    private static Button QuietButton(string content)
    {
        // Stretches across the panel with the control radius from Chrome and a light ink border.
        var button = new Button
        {
            Content = content,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Padding = new Thickness(0, 10, 0, 10),
            BorderThickness = new Thickness(1),
            BorderBrush = Chrome.Wash("WelsabexInk", 0.12),
            Foreground = Palette.Brush("WelsabexInk"),
        };
        // Chrome gives the button its inset background and the card-hover colour.
        Chrome.MakeQuiet(button, "WelsabexInset", "WelsabexCardHover");
        return button;
    }

    /// <summary>
    /// The wrapping text block used for every secondary line, in the given size and palette colour.
    /// </summary>
    private static TextBlock Meta(double size, string brush) => new()
    {
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = Palette.Brush(brush),
    };

    private static void Fill(TextBlock block, string? text)
    {
        // Null becomes empty text, and empty text collapses the block so it takes no space.
        block.Text = text ?? string.Empty;
        block.Visibility = VisibleIf(text is { Length: > 0 });
    }

    /// <summary>
    /// Collapsed rather than hidden, so absent parts take no space in the stacks.
    /// </summary>
    private static Visibility VisibleIf(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Decides whether the proposal's drawn sections can be kept between passes.
    /// </summary>
    private sealed class SectionComparer : IEqualityComparer<HeadsUpProposalSection>
    {
        internal static SectionComparer Instance { get; } = new();

        /// <summary>
        /// Runs are compared with their own equality, in order, so a changed, added or reordered
        /// run redraws the sections.
        /// </summary>
        public bool Equals(HeadsUpProposalSection? x, HeadsUpProposalSection? y) => ReferenceEquals(x, y) || x is not null && y is not null && x.Section == y.Section && x.Name == y.Name && x.UnshownChanges == y.UnshownChanges && x.Runs.SequenceEqual(y.Runs);

        /// <summary>
        /// Hashes on the section id alone, which is consistent with Equals because equal sections
        /// share that id.
        /// </summary>
        public int GetHashCode(HeadsUpProposalSection obj) => obj.Section.GetHashCode(StringComparison.Ordinal);
    }
}
