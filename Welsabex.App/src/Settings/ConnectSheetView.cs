/*
 * Shows the Connect overlay sheet: a fixed header with a title and dismiss button, over a
 * scrolling body that Render fills from a ConnectSheetPresentation. Render runs again with each
 * new presentation. It rebuilds the body only when the body value changes, and when only the new
 * project name differs it just updates the Create button, so the name box keeps its caret. Each
 * user action leaves as an event, and the dismiss button answers the overlay through the callback
 * stored by the latest Render. The name text box is made once and moved into each rebuilt body
 * rather than recreated.
 */
using Welsabex.App.Brief;
using Welsabex.App.Overlay;
using Welsabex.App.Shell;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;

namespace Welsabex.App.Settings;

/// <summary>
/// The Connect sheet (<see cref="ConnectSheetPresentation"/>), registered on the overlay layer for
/// <see cref="ConnectSheetOverlay"/>: the guidance that connects an AI app (fields and steps to copy, the
/// setup prompt, the wait for the app), or why reporting is off with its way on, or the failure.
/// Its dismiss answers the overlay Cancelled.
/// </summary>
internal sealed class ConnectSheetView : IOverlaySheet<ConnectSheetPresentation>
{
    private readonly Grid _root;
    private readonly TextBlock _title;
    private readonly Button _dismiss;
    private readonly StackPanel _body;
    /// <summary>
    /// Made once and re-parented on each rebuild, so its text and caret survive; Render writes the
    /// state's name into it while _updating is set.
    /// </summary>
    private readonly TextBox _projectName;
    /// <summary>
    /// Set only when the last rebuild offered a new project, so Render can enable or disable it
    /// without a rebuild; null otherwise.
    /// </summary>
    private Button? _create;
    /// <summary>
    /// The presentation last rendered; Render compares it with the next one to choose between a
    /// rebuild, a Create toggle, or nothing.
    /// </summary>
    private ConnectSheetPresentation? _shown;
    /// <summary>
    /// Replaced on each Render. A dismiss before the first Render does nothing, since the call is
    /// null-conditional.
    /// </summary>
    private Action<OverlayAnswer>? _answer;
    /// <summary>
    /// True while Render writes the name box, so that write does not raise ProjectNameEdited and
    /// loop back to the owner.
    /// </summary>
    private bool _updating;

    /// <summary>Copy one item (a field, a step's line, the setup prompt).</summary>
    internal event Action<ConnectSheetCopied>? CopyRequested;

    /// <summary>Open the app's own add route ("Add to …").</summary>
    internal event Action? AddRequested;

    /// <summary>Check whether the app has connected now.</summary>
    internal event Action? CheckStatusRequested;

    /// <summary>The new project's name was edited.</summary>
    internal event Action<string>? ProjectNameEdited;

    /// <summary>Turn agent reporting on for the project.</summary>
    internal event Action? TurnOnRequested;

    /// <summary>Create a project for agents with the typed name.</summary>
    internal event Action? CreateProjectRequested;

    internal ConnectSheetView()
    {
        _title = BriefFields.Line(string.Empty, 18, "WelsabexInk", true);
        AutomationProperties.SetHeadingLevel(_title, Microsoft.UI.Xaml.Automation.Peers.AutomationHeadingLevel.Level1);
        _dismiss = BriefFields.Quiet(string.Empty, true, () => _answer?.Invoke(OverlayAnswer.Cancelled.Instance));
        _projectName = Chrome.Field(new TextBox { PlaceholderText = "Project name" });
        AutomationProperties.SetName(_projectName, "New project name");
        _projectName.TextChanged += (_, _) => { if (!_updating) ProjectNameEdited?.Invoke(_projectName.Text); };
        _body = new StackPanel { Spacing = 12 };

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_dismiss, 1);
        header.Children.Add(_title);
        header.Children.Add(_dismiss);
        // Only the body scrolls, so the header stays in view within the sheet's 700 maximum
        // height.
        var scroll = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        _root = new Grid { Width = 474, MaxHeight = 700, RowSpacing = 16 };
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(header);
        _root.Children.Add(scroll);
    }

    public FrameworkElement Root => _root;

    /// <summary>
    /// Focus opens on the dismiss button, which exists for every body, while the body's own
    /// controls are replaced on each rebuild.
    /// </summary>
    public Control InitialFocus => _dismiss;

    public void Render(ConnectSheetPresentation presentation, Action<OverlayAnswer> answer)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        _answer = answer;
        _title.Text = presentation.Title;
        _dismiss.Content = presentation.DismissTitle;
        AutomationProperties.SetName(_root, presentation.Title);
        _updating = true;
        try
        {
            // Written only when it differs, so a name the user has just typed, echoed back by the
            // state, is not set again.
            if (presentation.Body is ConnectSheetBody.ReportingOff off && _projectName.Text != off.NewProjectName)
            {
                _projectName.Text = off.NewProjectName;
            }
        }
        finally
        {
            _updating = false;
        }

        // A keystroke in the name box changes only the name and whether Create may run: the body stays, so
        // the box keeps its caret.
        if (_shown is not null && ConnectSheetBody.OnlyTheNameChanged(_shown.Body, presentation.Body))
        {
            // _create is null when the shown body offered no new project, leaving nothing to
            // toggle.
            if (_create is not null)
            {
                _create.IsEnabled = ((ConnectSheetBody.ReportingOff)presentation.Body).CanCreate;
            }
        }
        else if (_shown?.Body != presentation.Body)
        {
            // Any other body difference rebuilds, including the first Render, when _shown is null.
            // An equal body leaves the existing controls untouched.
            Rebuild(presentation.Body);
        }

        // Stored after the comparisons above, which need the previous presentation.
        _shown = presentation;
    }

    /// <summary>
    /// Clears the body and detaches the shared name box first, because it can have only one parent
    /// and may be added again below. Resetting _create means a button from an earlier body is never
    /// toggled.
    /// </summary>
    private void Rebuild(ConnectSheetBody body)
    {
        _body.Children.Clear();
        (_projectName.Parent as Panel)?.Children.Remove(_projectName);
        _create = null;
        // A body of a kind not listed here leaves the body empty.
        switch (body)
        {
            case ConnectSheetBody.Loading:
                _body.Children.Add(new ProgressRing { IsActive = true, Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Left });
                _body.Children.Add(BriefFields.Line("Reading how to connect…", 13, "WelsabexInkSoft"));
                break;
            case ConnectSheetBody.Failed failed:
                _body.Children.Add(BriefFields.Message(failed.Message));
                break;
            case ConnectSheetBody.ReportingOff off:
                _body.Children.Add(BriefFields.Line(off.Message, 13.5));
                // The turn-on and new-project offers are independent, so either, both or neither
                // may appear. A progress ring follows while working, and then the error, if there
                // is one.
                if (off.OffersTurnOn)
                {
                    _body.Children.Add(BriefFields.Buttons(BriefFields.Accent("Turn On Agent Reporting…", off.CanTurnOn, () => TurnOnRequested?.Invoke())));
                }

                if (off.OffersNewProject)
                {
                    // Kept in _create so later Renders can enable or disable it as the name
                    // changes.
                    _create = BriefFields.Accent("Create Project…", off.CanCreate, () => CreateProjectRequested?.Invoke());
                    _body.Children.Add(_projectName);
                    _body.Children.Add(BriefFields.Buttons(_create));
                }

                if (off.IsWorking)
                {
                    _body.Children.Add(new ProgressRing { IsActive = true, Width = 16, Height = 16, HorizontalAlignment = HorizontalAlignment.Left });
                }

                if (!string.IsNullOrEmpty(off.Error))
                {
                    _body.Children.Add(BriefFields.Message(off.Error));
                }

                break;
            case ConnectSheetBody.Guidance guidance:
                Guidance(guidance);
                break;
        }
    }

    /// <summary>
    /// Lays out, in order: the copyable form rows, the numbered steps (each with an optional Add
    /// button and copy line), the footnote, the setup prompt card, the wait line and the status
    /// check button. Each part appears only when the presentation has it.
    /// </summary>
    private void Guidance(ConnectSheetBody.Guidance guidance)
    {
        foreach (ConnectFormRow row in guidance.Form)
        {
            _body.Children.Add(CopyRow(row.Label, row.Value, row.CopyTitle, row.CopyAccessibleName, row.Item));
        }

        foreach (ConnectStepPresentation step in guidance.Steps)
        {
            var panel = new StackPanel { Spacing = 6 };
            var text = Runs(step.Runs, step.IsCaption ? 12.5 : 13.5);
            // The number run goes first, so step 2 reads "2. " before its text; captions get an
            // empty run instead and read unnumbered.
            text.Inlines.Insert(0, new Run { Text = step.IsCaption ? string.Empty : $"{step.Number}. ", FontWeight = FontWeights.SemiBold });
            panel.Children.Add(text);
            if (step.AddTitle is { } add)
            {
                panel.Children.Add(BriefFields.Buttons(BriefFields.Accent(add, true, () => AddRequested?.Invoke())));
            }

            if (step.CopyLine is { } line)
            {
                panel.Children.Add(CopyRow(null, line.Value, line.CopyTitle, line.CopyAccessibleName, line.Item));
            }

            _body.Children.Add(panel);
        }

        // An empty footnote list adds nothing, rather than a blank text block.
        if (guidance.Footnote is { Count: > 0 } footnote)
        {
            _body.Children.Add(Runs(footnote, 12.5));
        }

        if (guidance.Prompt is { } prompt)
        {
            _body.Children.Add(Chrome.ShellCard(new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    BriefFields.Line(prompt.Text, 13),
                    BriefFields.Buttons(BriefFields.Quiet(prompt.ButtonTitle, true, () => CopyRequested?.Invoke(ConnectSheetCopied.Prompt.Instance), "WelsabexAccent")),
                },
            }, 14));
        }

        if (guidance.WaitLine is { } wait)
        {
            var waiting = BriefFields.Line(wait, 13, "WelsabexInkSoft");
            // The polite live setting lets screen readers announce the wait line without
            // interrupting other speech.
            AutomationProperties.SetLiveSetting(waiting, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
            _body.Children.Add(waiting);
        }

        if (guidance.CheckStatusTitle is { } check)
        {
            _body.Children.Add(BriefFields.Buttons(BriefFields.Accent(check, true, () => CheckStatusRequested?.Invoke())));
        }
    }

    /// <summary>A value to copy, with its label when it has one and its Copy button.</summary>
    private Grid CopyRow(string? label, string value, string copyTitle, string copyName, ConnectSheetCopied item)
    {
        var text = new StackPanel { Spacing = 2 };
        if (label is not null)
        {
            text.Children.Add(BriefFields.Line(label, 12, "WelsabexInkMeta"));
        }

        var shown = BriefFields.Line(value, 13);
        // Values show in a fixed-width face, and the second font in the list is used when the
        // first is missing.
        shown.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        text.Children.Add(shown);
        var copy = BriefFields.Quiet(copyTitle, true, () => CopyRequested?.Invoke(item), "WelsabexAccent");
        // The accessible name comes from copyName, separate from the visible copyTitle.
        AutomationProperties.SetName(copy, copyName);
        var row = new Grid { ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(copy, 1);
        row.Children.Add(text);
        row.Children.Add(copy);
        return row;
    }

    /// <summary>Markdown runs as one wrapped text: bold where marked, code in a fixed-width face.</summary>
    private static TextBlock Runs(IEnumerable<MarkdownRun> runs, double size)
    {
        // Starts from an empty line and appends one Run per markdown run, each bold, fixed-width,
        // both or neither. Guidance later inserts a step number in front of them.
        var text = BriefFields.Line(string.Empty, size);
        foreach (MarkdownRun run in runs)
        {
            var inline = new Run { Text = run.Text };
            if (run.IsBold)
            {
                inline.FontWeight = FontWeights.SemiBold;
            }

            if (run.IsCode)
            {
                inline.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            }

            text.Inlines.Add(inline);
        }

        return text;
    }
}
