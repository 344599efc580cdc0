/*
 * Builds and rebuilds the Brief screen as WinUI controls from a presentation snapshot supplied
 * through the shell presenter. Update decides whether to rebuild at all. It hides the view when
 * there is no page, leaves the tree alone while a text field is echoing, and skips the rebuild
 * when the same source arrives within a minute of the last build. A rebuild clears the body panel,
 * and Build then walks the page, choosing either the sprints layout or one section shown read-only
 * or as an editor. Every button, picker and text field sends its action straight back to the
 * presenter, and text fields come from one BriefFields instance that is detached before and
 * settled after each rebuild.
 */
using System.Collections.Immutable;
using Welsabex.App.Shell;
using Welsabex.SharedApi;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Brief;

/// <summary>
/// Owns one scroll root and one body panel for its whole lifetime; only the body's children are
/// replaced on each rebuild, so Root can be placed in the shell once.
/// </summary>
internal sealed class BriefView
{
    private readonly ShellPresenter _presenter;
    /// <summary>
    /// Single column that receives every element Build creates; it is cleared completely at the
    /// start of each rebuild.
    /// </summary>
    private readonly StackPanel _body;
    private BriefPageState? _source; // What `_body` was built from
    /// <summary>
    /// Time of the last full rebuild, compared with the now passed to Update so an unchanged source
    /// is still rebuilt once a minute has gone by.
    /// </summary>
    private DateTimeOffset _builtAt;
    /// <summary>
    /// Outlives the controls it makes: Update asks it whether a field is echoing, and calls Detach
    /// before clearing the body and Settle after building it.
    /// </summary>
    private readonly BriefFields _fields = new();

    internal BriefView(ShellPresenter presenter)
    {
        _presenter = presenter;
        // MaxWidth 860 with left alignment keeps lines readable on wide windows, and the bottom
        // padding of 32 leaves room below the last card.
        _body = new StackPanel { Spacing = 18, Padding = new Thickness(0, 0, 0, 32), MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Left };
        // Starts collapsed until Update receives a page; horizontal scrolling is disabled, so the
        // body is measured to the viewport width and long text wraps instead of scrolling
        // sideways.
        Root = new ScrollViewer { Content = _body, Visibility = Visibility.Collapsed, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// The single element the shell hosts; Update changes only its visibility, never replaces it.
    /// </summary>
    internal ScrollViewer Root { get; }

    /// <summary>
    /// The one-minute check uses only the now passed in, not a clock read here. Example: the same
    /// source at build time plus 40 seconds returns early, while at plus 70 seconds it rebuilds.
    /// </summary>
    internal void Update(BriefPagePresentation? page, BriefPageState? source, DateTimeOffset now)
    {
        Root.Visibility = page is null ? Visibility.Collapsed : Visibility.Visible;
        if (page is null)
        {
            // Forgetting the source means the next non-null page is always rebuilt, even if it
            // equals the one shown before the view was hidden.
            _source = null;
            return;
        }

        // Anything the person is editing wins over a refresh. We can never know who else changed
        // the Brief or when; preserving their unsent words protects the one thing we do know.
        if (_fields.IsEchoing) { _source = source; return; }
        // While echoing, _source is updated above but _builtAt is kept, so a later call with that
        // same source inside the window of the last real build also returns here without
        // rebuilding.
        if (source == _source && now - _builtAt < TimeSpan.FromMinutes(1))
        {
            return;
        }

        // Detach runs before the old controls are cleared and Settle after the new ones exist;
        // this order brackets the whole rebuild for the shared field tracker.
        _fields.Detach();
        _body.Children.Clear();
        Build(page);
        _fields.Settle();
        _source = source;
        _builtAt = now;
    }

    /// <summary>
    /// Always adds the tab bar first, then an optional notice and an optional load error, so these
    /// appear on every page. The first-load placeholder stops there; otherwise the sprints layout
    /// is used only when the Sprints tab is the one shown.
    /// </summary>
    private void Build(BriefPagePresentation page)
    {
        _body.Children.Add(Tabs(page.Page));

        if (page.Notice is { } notice)
        {
            _body.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children = { BriefFields.Message(notice, centre: true), BriefFields.Quiet("Dismiss", true, _presenter.DismissBriefNotice, key: "WelsabexInkSoft") },
            });
        }

        if (page.LoadError is { } loadError)
        {
            _body.Children.Add(BriefFields.Message(loadError, centre: true));
            // The refresh task is discarded, so the click handler returns without waiting for it.
            _body.Children.Add(BriefFields.Quiet("Try Again", true, () => _ = _presenter.RefreshBriefAsync(), key: "WelsabexAccent"));
        }

        if (page.IsFirstLoad)
        {
            _body.Children.Add(BriefFields.Line("Loading the Brief…", 14, "WelsabexInkSoft"));
            return;
        }

        // Sprints data alone is not enough: the Sprints tab must also be shown, otherwise control
        // falls through to the section branch.
        if (page.Sprints is { } sprints && page.Page is BriefPage.Sprints)
        {
            BuildSprints(sprints);
            return;
        }

        // With neither sprints nor a section, only the tab bar and any messages remain on the
        // page.
        if (page.Section is { } section)
        {
            BuildSection(section);
        }
    }

    /// <summary>
    /// One quiet button for each entry of BriefPage.All, in that order. The shown page gets accent
    /// text, the accent wash behind it, and an automation item status of Selected, so assistive
    /// tools can tell the active tab without relying on colour.
    /// </summary>
    private StackPanel Tabs(BriefPage shown)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        bar.SetValue(AutomationProperties.NameProperty, "Brief");
        foreach (var page in BriefPage.All)
        {
            var target = page; // closure capture
            var tab = BriefFields.Quiet(page.Title, true, () => _presenter.ShowBriefPage(target), key: page == shown ? "WelsabexAccent" : "WelsabexInkSoft");
            if (page == shown)
            {
                Chrome.MakeQuiet(tab, "WelsabexAccentWash", "WelsabexAccentWash");
                AutomationProperties.SetItemStatus(tab, "Selected");
            }

            bar.Children.Add(tab);
        }

        return bar;
    }

    /// <summary>
    /// Lays out the sprints page from top to bottom: the off notice card, the impact box, the
    /// new-sprint button or its draft editor, an orphan editor, each open sprint, then ended
    /// sprints under a heading.
    /// </summary>
    private void BuildSprints(SprintsPagePresentation sprints)
    {
        if (sprints.OffLine is { } offLine)
        {
            // The off notice card pairs the line with its path in smaller, softer text.
            _body.Children.Add(Card(BriefFields.Line(offLine, 14, "WelsabexInk"), BriefFields.Line(sprints.OffPath!, 13, "WelsabexInkSoft")));
        }

        // The impact box appears when there is text or the person may add some; with no text it
        // shows a muted "Nothing here yet." instead.
        if (sprints.Impact is not null || sprints.CanEditImpact)
        {
            var box = new StackPanel { Spacing = 4, Children = { BriefFields.Line(BriefWords.SectionTitle(BriefSectionName.Impact), 12.5, "WelsabexInkMeta", bold: true), BriefFields.Line(sprints.Impact ?? "Nothing here yet.", 15, sprints.Impact is null ? "WelsabexInkMeta" : "WelsabexInk") } };
            if (sprints.CanEditImpact)
            {
                box.Children.Add(BriefFields.Buttons(BriefFields.Quiet("Edit", true, _presenter.EditBriefImpact, key: "WelsabexAccent")));
            }

            _body.Children.Add(box);
        }

        // The New Sprint button and the new-sprint draft exclude each other, so starting a draft
        // replaces the button with the editor card; CanStartNewSprint decides whether the button
        // can be pressed.
        if (sprints.ShowsNewSprint && sprints.NewSprint is null)
        {
            _body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { BriefFields.Accent("New Sprint…", sprints.CanStartNewSprint, _presenter.NewBriefSprint) } });
        }

        if (sprints.NewSprint is { } draft)
        {
            _body.Children.Add(Card(BriefFields.Line("New Sprint", 16, "WelsabexInk", bold: true), SprintEditor("new", draft)));
        }

        // An orphan draft gets its own editor card with no heading; its field keys start with
        // "orphan", so they never share a key with the new-sprint editor.
        if (sprints.Orphan is { } orphan)
        {
            _body.Children.Add(Card(SprintEditor("orphan", orphan)));
        }

        foreach (var sprint in sprints.Open)
        {
            _body.Children.Add(OpenSprint(sprint));
        }

        // The heading is added only when at least one ended sprint exists.
        if (!sprints.Closed.IsEmpty)
        {
            _body.Children.Add(BriefFields.Line("Ended sprints", 13, "WelsabexInkMeta", bold: true));
            foreach (var sprint in sprints.Closed)
            {
                _body.Children.Add(ClosedSprint(sprint));
            }
        }
    }

    /// <summary>
    /// Builds one open sprint card: its bar line, then either the inline editor or the goal and
    /// dates, any reported lines, an optional notice, and last either a confirmation panel or the
    /// Edit and End buttons.
    /// </summary>
    private Border OpenSprint(OpenSprintPresentation sprint)
    {
        var content = new List<UIElement> { BriefFields.Line(sprint.Bar, 17, "WelsabexInk", bold: true) };
        if (sprint.Editing is { } edit)
        {
            // The editor key embeds the sprint id in hyphenated D format, so each sprint's fields
            // get distinct keys such as sprint:<id>:goal.
            content.Add(SprintEditor("sprint:" + sprint.Id.ToString("D"), edit));
        }
        else
        {
            // A missing goal falls back to EmptyGoal in muted text, or to an empty line when that
            // is null too.
            content.Add(sprint.Goal is not null ? BriefFields.Line(sprint.Goal, 14.5, "WelsabexInk") : BriefFields.Line(sprint.EmptyGoal ?? string.Empty, 14, "WelsabexInkMeta"));
            content.Add(BriefFields.Line(sprint.Dates, 13, "WelsabexInkSoft"));
        }

        content.AddRange(sprint.Reported.Select(BriefFields.Reported));
        if (sprint.Notice is { } notice)
        {
            content.Add(BriefFields.Message(notice, centre: true));
        }

        // A pending confirmation replaces the action buttons, and no buttons show while editing,
        // so a second action can't be started on the same sprint mid-flow.
        if (sprint.Confirm is { } confirm)
        {
            content.Add(Confirm(confirm));
        }
        else if (sprint.Editing is null && (sprint.CanEdit || sprint.CanEnd))
        {
            // Both button lambdas capture this local id and pass it to the presenter when clicked.
            var id = sprint.Id;
            var actions = new List<UIElement>();
            if (sprint.CanEdit) { actions.Add(BriefFields.Quiet("Edit", true, () => _presenter.EditBriefSprint(id), key: "WelsabexAccent")); }
            if (sprint.CanEnd) { actions.Add(BriefFields.Quiet(sprint.EndTitle, true, () => _presenter.AskToEndSprint(id), key: "WelsabexCritical")); }
            // This row is reached only when at least one action is allowed, so an empty button bar
            // is never added.
            content.Add(BriefFields.Buttons([.. actions]));
        }

        return Card([.. content]);
    }

    /// <summary>
    /// Renders an ended sprint as a collapsible card whose header button toggles it through the
    /// presenter. The body is built only when IsExpanded is true, so a collapsed sprint is a single
    /// header control.
    /// </summary>
    private Border ClosedSprint(ClosedSprintPresentation sprint)
    {
        var id = sprint.Id;
        // The triangle glyph shows the state only visually; the automation name set below repeats
        // the title and dates with the word expanded or collapsed, so screen readers hear the
        // state in words.
        var title = BriefFields.Quiet((sprint.IsExpanded ? "▾ " : "▸ ") + sprint.Title + "  ·  " + sprint.Dates, true, () => _presenter.ToggleClosedSprint(id), key: "WelsabexInk");
        title.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(title, sprint.Title + ", " + sprint.Dates + ", " + (sprint.IsExpanded ? "expanded" : "collapsed"));

        var content = new List<UIElement> { title };
        if (sprint.IsExpanded)
        {
            if (sprint.Goal is not null)
            {
                content.Add(BriefFields.Line(sprint.Goal, 14, "WelsabexInk"));
            }

            content.AddRange(sprint.Reported.Select(BriefFields.Reported));
            if (sprint.Tasks is { } tasks)
            {
                // Done tasks come first with a check mark prefix; unfinished tasks follow with no
                // prefix.
                content.AddRange(tasks.Done.Select(title => BriefFields.Line("✓ " + title, 13.5, "WelsabexInkSoft")));
                content.AddRange(tasks.Unfinished.Select(title => BriefFields.Line(title, 13.5, "WelsabexInkSoft")));
            }

            // As with open sprints, a confirmation replaces the Reopen button rather than sitting
            // beside it.
            if (sprint.Confirm is { } confirm)
            {
                content.Add(Confirm(confirm));
            }
            else if (sprint.CanReopen)
            {
                content.Add(BriefFields.Buttons(BriefFields.Quiet(sprint.ReopenTitle, true, () => _presenter.AskToReopenSprint(id), key: "WelsabexAccent")));
            }
        }

        return Card([.. content]);
    }

    /// <summary>
    /// Editor shared by new, orphan and open sprints; key prefixes every text field so fields from
    /// different editors stay distinct within one rebuild. The order is goal, optional presets,
    /// start and end pickers, impact, message, the wait row, then Cancel and Done.
    /// </summary>
    private StackPanel SprintEditor(string key, SprintEditPresentation edit)
    {
        var box = new StackPanel { Spacing = 10 };
        var goal = _fields.Field(key + ":goal", edit.Goal, "Goal", _presenter.ChangeBriefGoal, BriefTextLimits.Entry, centred: false, edit.CanTypeGoal, edit.GoalPlaceholder);
        // When the goal is in conflict, the field becomes the "mine" side of a two-column
        // comparison with their text on the other side; otherwise the bare field is added.
        box.Children.Add(edit.GoalConflict is { } goalConflict ? Conflicted(goalConflict, [TheirsText(goalConflict)], goal) : (UIElement)goal);
        if (edit.ShowsPresets)
        {
            box.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    BriefFields.Quiet("1 week", edit.CanType, () => _presenter.ChooseBriefPreset(SprintPreset.OneWeek)),
                    BriefFields.Quiet("2 weeks", edit.CanType, () => _presenter.ChooseBriefPreset(SprintPreset.TwoWeeks)),
                },
            });
        }

        // Both dates are copied at build time, and each picker sends its new day together with the
        // other picker's value from this copy, so start and end always travel as a pair.
        var starts = edit.Starts;
        var ends = edit.Ends;
        box.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children =
            {
                BriefFields.DayPicker(starts, "Starts", edit.CanType, day => _presenter.ChangeBriefDates(day, ends)),
                BriefFields.DayPicker(ends, "Ends", edit.CanType, day => _presenter.ChangeBriefDates(starts, day)),
            },
        });
        var impact = _fields.Field(key + ":impact", edit.Impact, BriefWords.SectionTitle(BriefSectionName.Impact), _presenter.ChangeBriefImpact, BriefTextLimits.Entry, centred: true, edit.CanTypeImpact);
        box.Children.Add(edit.ImpactConflict is { } impactConflict ? Conflicted(impactConflict, [TheirsText(impactConflict)], impact) : (UIElement)impact);
        if (edit.Message is { } message)
        {
            box.Children.Add(BriefFields.Message(message, centre: true));
        }

        // A null wait state is treated as None and adds nothing.
        foreach (var wait in TheirsWait(edit.TheirsWait ?? BriefTheirsWait.None))
        {
            box.Children.Add(wait);
        }

        // Cancel is disabled only while saving; Done follows CanSubmit, and its async submit is
        // started without being awaited.
        box.Children.Add(BriefFields.Buttons(
            BriefFields.Quiet("Cancel", !edit.IsSaving, _presenter.CancelBriefEdit),
            BriefFields.Accent("Done", edit.CanSubmit, () => _ = _presenter.SubmitBriefEditAsync())));
        return box;
    }

    /// <summary>
    /// Builds the confirm panel used for both ending and reopening sprints: the question, an
    /// optional new end date picker, a message, then Cancel and the confirm button, both disabled
    /// while sending.
    /// </summary>
    private StackPanel Confirm(SprintConfirmPresentation confirm)
    {
        var box = new StackPanel { Spacing = 10 };
        box.Children.Add(BriefFields.Line(confirm.Question, 14.5, "WelsabexInk", bold: true));
        if (confirm.ShowsNewEnd)
        {
            // The DateOnly is shown as midnight at a zero offset, and on change only the picker's
            // date part is turned back into a DateOnly, so the time and offset never reach the
            // presenter.
            var picker = new CalendarDatePicker
            {
                Header = "New end date (optional)",
                Date = confirm.NewEnd is { } day ? new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : null,
                IsEnabled = confirm.CanChangeNewEnd,
            };
            picker.SetValue(AutomationProperties.NameProperty, "New end date (optional)");
            // Clearing the picker gives a null NewDate, which is passed on as null.
            picker.DateChanged += (_, args) => _presenter.ChangeReopenEnd(args.NewDate is { } date ? DateOnly.FromDateTime(date.Date) : null);
            box.Children.Add(picker);
        }

        if (confirm.Message is { } message)
        {
            box.Children.Add(BriefFields.Message(message, centre: true));
        }

        box.Children.Add(BriefFields.Buttons(
            BriefFields.Quiet("Cancel", !confirm.IsSending, _presenter.CancelSprintConfirm),
            BriefFields.Accent(confirm.ConfirmTitle, !confirm.IsSending, () => _ = _presenter.ConfirmSprintAsync())));
        return box;
    }

    /// <summary>
    /// A non-null Typed draft means the section is being edited and gets an editor card; otherwise
    /// the saved Read content is shown, with an Edit button when CanEdit is true.
    /// </summary>
    private void BuildSection(BriefSectionPagePresentation section)
    {
        if (section.Typed is { } typed)
        {
            var content = new List<UIElement>();
            // With a conflict, the editor controls are gathered into one panel that forms the
            // "mine" side, and the theirs version is rendered through the same read layout as a
            // saved section.
            if (section.Conflict is { } conflict)
            {
                var split = new StackPanel { Spacing = 10 };
                foreach (var element in SectionEditor(section, typed))
                {
                    split.Children.Add(element);
                }

                // Materialised so that the Count check and the later enumeration use the same
                // controls, instead of running the iterator twice and creating a second set.
                var theirs = SectionRead(conflict.Theirs, section.SprintTitles).ToList();
                content.Add(Conflicted(conflict, theirs.Count > 0 ? theirs : [BriefFields.Line("Nothing here yet.", 14, "WelsabexInkMeta")], split));
            }
            else
            {
                content.AddRange(SectionEditor(section, typed));
            }

            // The reason field follows the section fields in every section editor and uses the
            // Reason length limit rather than Entry.
            content.Add(_fields.Field("reason", section.Reason, "Why this change", _presenter.ChangeBriefReason, BriefTextLimits.Reason, centred: false, section.CanTypeReason));
            if (section.Message is { } message)
            {
                content.Add(BriefFields.Message(message, centre: true));
            }

            content.AddRange(TheirsWait(section.TheirsWait));
            content.Add(BriefFields.Buttons(
                BriefFields.Quiet("Cancel", !section.IsSaving, _presenter.CancelBriefEdit),
                BriefFields.Accent("Done", section.CanSubmit, () => _ = _presenter.SubmitBriefEditAsync())));
            _body.Children.Add(Card([.. content]));
            return;
        }

        var read = new List<UIElement>();
        read.AddRange(SectionRead(section.Read, section.SprintTitles));
        // An empty section, including an Impact with empty text, yields no read elements, so the
        // placeholder stands in.
        if (read.Count == 0)
        {
            read.Add(BriefFields.Line("Nothing here yet.", 14, "WelsabexInkMeta"));
        }

        if (section.CanEdit)
        {
            var name = section.Name;
            read.Add(BriefFields.Buttons(BriefFields.Quiet("Edit", true, () => _presenter.EditBriefSection(name), key: "WelsabexAccent")));
        }

        _body.Children.Add(Card([.. read]));
    }

    /// <summary>
    /// Static iterator that turns a saved section into read-only lines; a null section, or any
    /// value no case matches, yields nothing. Stage is bold above the text, and rules and standard
    /// items get a bullet prefix.
    /// </summary>
    private static IEnumerable<UIElement> SectionRead(BriefSection? read, IReadOnlyDictionary<Guid, string> sprintTitles)
    {
        switch (read)
        {
            // The when guard means an empty Impact matches no case at all, so it produces zero
            // elements.
            case BriefSection.Impact i when i.Text.Length > 0: yield return BriefFields.Line(i.Text, 14.5, "WelsabexInk"); break;
            case BriefSection.About a:
                if (a.Stage.Length > 0) { yield return BriefFields.Line(a.Stage, 14.5, "WelsabexInk", bold: true); }
                if (a.Text.Length > 0) { yield return BriefFields.Line(a.Text, 14, "WelsabexInk"); }
                break;
            case BriefSection.HouseRules r:
                foreach (var rule in r.Rules) { yield return BriefFields.Line("• " + rule, 14, "WelsabexInk"); }
                break;
            case BriefSection.Standards s:
                foreach (var area in s.Areas)
                {
                    yield return BriefFields.Line(area.Area, 14.5, "WelsabexInk", bold: true);
                    foreach (var item in area.Items) { yield return BriefFields.Line("• " + item, 14, "WelsabexInk"); }
                }

                break;
            case BriefSection.Decisions d:
                foreach (var row in d.Rows)
                {
                    // A decision tied to a sprint found in sprintTitles shows that sprint's title;
                    // a missing id, or one not in the map, falls back to the wording for its
                    // scope.
                    var sprint = row.SprintId is { } id && sprintTitles.TryGetValue(id, out var title) ? title : BriefWords.Scope(row.Scope);
                    yield return new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            BriefFields.Line(BriefWords.ShortDate(row.Date) + "  ·  " + sprint, 12.5, "WelsabexInkMeta"),
                            BriefFields.Line(row.Text, 14, "WelsabexInk"),
                        },
                    };
                }

                break;
            case BriefSection.Machines m:
                foreach (var machine in m.Rows)
                {
                    // Empty parts are dropped before joining. Example: Os "A" with an empty Can
                    // gives "A", not "A  ·  ", and both set gives "A  ·  B".
                    var parts = string.Join("  ·  ", new[] { machine.Os, machine.Can }.Where(part => part.Length > 0));
                    yield return new StackPanel
                    {
                        Spacing = 2,
                        Children = { BriefFields.Line(machine.Name, 14.5, "WelsabexInk", bold: true), BriefFields.Line(parts, 13, "WelsabexInkSoft") },
                    };
                }

                break;
        }
    }

    /// <summary>
    /// Lazily yields the editor controls for the typed section. Every field and button is enabled
    /// by CanType, held in midpoint, and each change reaches the presenter as a BriefSectionEdit
    /// naming the row index it applies to.
    /// </summary>
    private IEnumerable<UIElement> SectionEditor(BriefSectionPagePresentation section, BriefSection typed)
    {
        var midpoint = section.CanType;
        if (typed is BriefSection.Impact impact)
        {
            yield return _fields.Field("impact", impact.Text, BriefWords.SectionTitle(BriefSectionName.Impact), text => _presenter.ChangeBriefSection(new BriefSectionEdit.ImpactText(text)), BriefTextLimits.Entry, centred: true, midpoint);
            yield break;
        }

        if (typed is BriefSection.About about)
        {
            yield return _fields.Field("about:stage", about.Stage, "Stage", text => _presenter.ChangeBriefSection(new BriefSectionEdit.AboutStage(text)), BriefTextLimits.Entry, centred: false, midpoint);
            yield return _fields.Field("about:text", about.Text, BriefWords.SectionTitle(BriefSectionName.About), text => _presenter.ChangeBriefSection(new BriefSectionEdit.AboutText(text)), BriefTextLimits.Entry, centred: true, midpoint);
            yield break;
        }

        if (typed is BriefSection.HouseRules rules)
        {
            for (var i = 0; i < rules.Rules.Length; i++)
            {
                // The index is copied per iteration because a for loop shares one variable across
                // iterations; without the copy, every lambda would see the final count and edit or
                // remove past the end.
                var at = i;
                yield return Row(_fields.Field("rule:" + at, rules.Rules[at], "House rule", text => _presenter.ChangeBriefSection(new BriefSectionEdit.RuleText(at, text)), BriefTextLimits.Entry, centred: true, midpoint), BriefFields.Quiet("Remove", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.RemoveRule(at)), key: "WelsabexInkSoft"));
            }

            yield return BriefFields.Quiet("Add", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.AddRule()), key: "WelsabexAccent");
            yield break;
        }

        if (typed is BriefSection.Standards standards)
        {
            for (var a = 0; a < standards.Areas.Length; a++)
            {
                var areaIndex = a;
                // Indices are formatted with the invariant culture, so keys such as area:1:item:2
                // stay the same in any locale.
                var area = areaIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                yield return Row(_fields.Field("area:" + area, standards.Areas[areaIndex].Area, "Area", text => _presenter.ChangeBriefSection(new BriefSectionEdit.AreaText(areaIndex, text)), BriefTextLimits.Entry, centred: false, midpoint), BriefFields.Quiet("Remove", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.RemoveArea(areaIndex)), key: "WelsabexInkSoft"));
                for (var i = 0; i < standards.Areas[areaIndex].Items.Length; i++)
                {
                    var itemIndex = i;
                    var row = Row(_fields.Field("area:" + area + ":item:" + itemIndex.ToString(System.Globalization.CultureInfo.InvariantCulture), standards.Areas[areaIndex].Items[itemIndex], "Standard", text => _presenter.ChangeBriefSection(new BriefSectionEdit.ItemText(areaIndex, itemIndex, text)), BriefTextLimits.Entry, centred: true, midpoint), BriefFields.Quiet("Remove", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.RemoveItem(areaIndex, itemIndex)), key: "WelsabexInkSoft"));
                    // The 24-unit left margin indents each item, and the Add button below, under
                    // its area.
                    row.Margin = new Thickness(24, 0, 0, 0);
                    yield return row;
                }

                var add = BriefFields.Quiet("Add a standard", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.AddItem(areaIndex)), key: "WelsabexAccent");
                add.Margin = new Thickness(24, 0, 0, 0);
                yield return add;
            }

            yield return BriefFields.Quiet("Add an area", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.AddArea()), key: "WelsabexAccent");
            yield break;
        }

        if (typed is BriefSection.Decisions decisions)
        {
            for (var i = 0; i < decisions.Rows.Length; i++)
            {
                var at = i;
                var row = decisions.Rows[at];
                var stack = new StackPanel { Spacing = 6 };
                // Only rows without an Id get a scope chooser; rows that already have one show
                // their date and scope as a fixed line.
                if (row.Id is null)
                {
                    var scopes = new ComboBox { IsEnabled = midpoint, MinWidth = 160 };
                    scopes.SetValue(AutomationProperties.NameProperty, "Applies to");
                    foreach (var (sprint, label) in section.Scopes)
                    {
                        scopes.Items.Add(new ComboBoxItem { Content = label, Tag = sprint });
                    }

                    // The row's SprintId is looked up among the scope entries, and a miss (-1) is
                    // clamped to the first entry. The index is set before SelectionChanged is
                    // attached, so building the box sends no edit.
                    scopes.SelectedIndex = Math.Max(0, section.Scopes.Select(scope => scope.Sprint).ToList().IndexOf(row.SprintId));
                    scopes.SelectionChanged += (_, _) =>
                    {
                        if (scopes.SelectedItem is ComboBoxItem item)
                        {
                            var sprint = (Guid?)item.Tag;
                            // Only a real change of scope is forwarded, so reselecting the current
                            // scope sends nothing.
                            if (sprint != row.SprintId)
                            {
                                _presenter.ChangeBriefSection(new BriefSectionEdit.DecisionScope(at, sprint));
                            }
                        }
                    };
                    stack.Children.Add(scopes);
                }
                else
                {
                    var label = row.SprintId is { } id && section.SprintTitles.TryGetValue(id, out var title) ? title : BriefWords.Scope(row.Scope);
                    stack.Children.Add(BriefFields.Line(BriefWords.ShortDate(row.Date) + "  ·  " + label, 12.5, "WelsabexInkMeta"));
                }

                stack.Children.Add(Row(_fields.Field("decision:" + at.ToString(System.Globalization.CultureInfo.InvariantCulture), row.Text, "Decision", text => _presenter.ChangeBriefSection(new BriefSectionEdit.DecisionText(at, text)), BriefTextLimits.Entry, centred: true, midpoint), BriefFields.Quiet("Remove", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.RemoveDecision(at)), key: "WelsabexInkSoft")));
                yield return stack;
            }

            // Adding a decision goes through its own presenter method rather than through a
            // BriefSectionEdit.
            yield return BriefFields.Quiet("Add", midpoint, _presenter.AddBriefDecision, key: "WelsabexAccent");
            yield break;
        }

        if (typed is BriefSection.Machines machines)
        {
            for (var i = 0; i < machines.Rows.Length; i++)
            {
                var at = i;
                var machine = machines.Rows[at];
                var key = "machine:" + at.ToString(System.Globalization.CultureInfo.InvariantCulture);
                yield return new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Row(_fields.Field(key + ":name", machine.Name, "Name", text => _presenter.ChangeBriefSection(new BriefSectionEdit.MachineText(at, MachineField.Name, text)), BriefTextLimits.Entry, centred: false, midpoint), BriefFields.Quiet("Remove", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.RemoveMachine(at)), key: "WelsabexInkSoft")),
                        _fields.Field(key + ":os", machine.Os, "Operating system", text => _presenter.ChangeBriefSection(new BriefSectionEdit.MachineText(at, MachineField.Os, text)), BriefTextLimits.Entry, centred: false, midpoint),
                        _fields.Field(key + ":can", machine.Can, "What it can do", text => _presenter.ChangeBriefSection(new BriefSectionEdit.MachineText(at, MachineField.Can, text)), BriefTextLimits.Entry, centred: false, midpoint),
                    },
                };
            }

            yield return BriefFields.Quiet("Add", midpoint, () => _presenter.ChangeBriefSection(new BriefSectionEdit.AddMachine()), key: "WelsabexAccent");
        }
    }

    /// <summary>Two readings of one draft: nothing has been lost, only set aside.</summary>
    private Grid Conflicted<T>(BriefConflictPresentation<T> conflict, IEnumerable<UIElement> theirs, UIElement mine)
    {
        // Two equal star columns put theirs on the left and mine on the right, with the choice row
        // below spanning both; the mine control is inserted as it was built.
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var theirsPane = new StackPanel { Spacing = 6, Children = { BriefFields.Line(conflict.TheirsTitle, 12.5, "WelsabexInkMeta", bold: true) } };
        foreach (var element in theirs) { theirsPane.Children.Add(element); }

        var theirsBox = new Border { Background = Palette.Brush("WelsabexInset"), CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")), Padding = new Thickness(12), Child = theirsPane };
        var mineBox = new StackPanel { Spacing = 6, Children = { BriefFields.Line(conflict.MineTitle, 12.5, "WelsabexInkMeta", bold: true), mine } };
        Grid.SetColumn(mineBox, 1);
        var section = conflict.Section;
        var choice = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            Children =
            {
                Choice(conflict, conflict.KeepMine, BriefConflictChoice.Mine, () => _presenter.ChooseBriefConflict(section, BriefConflictChoice.Mine)),
                Choice(conflict, conflict.UseTheirs, BriefConflictChoice.Theirs, () => _presenter.ChooseBriefConflict(section, BriefConflictChoice.Theirs)),
            },
        };
        // The radio row takes the conflict label as its automation name, and each radio repeats
        // that label after its own title.
        choice.SetValue(AutomationProperties.NameProperty, conflict.Label);
        Grid.SetRow(choice, 1);
        Grid.SetColumnSpan(choice, 2);
        grid.Children.Add(theirsBox);
        grid.Children.Add(mineBox);
        grid.Children.Add(choice);
        return grid;
    }

    /// <summary>
    /// The group name comes from the section's wire key, so radios for different sections form
    /// separate groups. IsChecked is set in the initializer before Checked is attached, so only a
    /// later pick by the person calls chosen.
    /// </summary>
    private static RadioButton Choice<T>(BriefConflictPresentation<T> conflict, string title, BriefConflictChoice choice, Action chosen)
    {
        var radio = new RadioButton { Content = title, GroupName = "brief-conflict:" + BriefSectionKeys.Wire(conflict.Section), IsChecked = conflict.Choice == choice, FontSize = 13.5, Foreground = Palette.Brush("WelsabexInk") };
        radio.SetValue(AutomationProperties.NameProperty, title + ": " + conflict.Label);
        radio.Checked += (_, _) => chosen();
        return radio;
    }

    /// <summary>The draft itself, named as one control: a screen reader hears the draft, not its construction.</summary>
    private static TextBlock TheirsText(BriefConflictPresentation<string> conflict)
    {
        // Emptiness is judged on the canonical form of their text from BriefCanonical, not on the
        // raw string; when that is empty, the muted placeholder is shown instead.
        var text = BriefCanonical.Text(conflict.Theirs).Length > 0 ? BriefFields.Line(conflict.Theirs, 14, "WelsabexInk") : BriefFields.Line("Nothing here yet.", 14, "WelsabexInkMeta");
        text.SetValue(AutomationProperties.NameProperty, conflict.Label + ": " + text.Text);
        return text;
    }

    /// <summary>
    /// Maps the wait state to at most one element: nothing for None, a loading line for Loading, or
    /// a retry button for Failed.
    /// </summary>
    private IEnumerable<UIElement> TheirsWait(BriefTheirsWait wait)
    {
        switch (wait)
        {
            case BriefTheirsWait.None: yield break;
            case BriefTheirsWait.Loading: yield return BriefFields.Line("Loading the Brief…", 13, "WelsabexInkSoft"); break;
            case BriefTheirsWait.Failed: yield return BriefFields.Buttons(BriefFields.Quiet("Try Again", true, () => _ = _presenter.RefreshBriefAsync(), key: "WelsabexAccent")); break;
        }
    }

    /// <summary>
    /// The field takes all the remaining width, and the Remove button sits in an auto-sized column
    /// aligned to the top, so it stays beside the first line as the field grows.
    /// </summary>
    private static Grid Row(FrameworkElement field, Button remove)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(remove, 1);
        remove.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(field);
        grid.Children.Add(remove);
        return grid;
    }

    /// <summary>
    /// Stacks the parts with 10 units between them inside the shell's card chrome.
    /// </summary>
    private static Border Card(params UIElement[] parts)
    {
        var stack = new StackPanel { Spacing = 10 };
        foreach (var part in parts) { stack.Children.Add(part); }

        return Chrome.ShellCard(stack, 18);
    }
}
