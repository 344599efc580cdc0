using System.Collections.Immutable;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using static Welsabex.App.Shell.BoardWords;

namespace Welsabex.App.Agents;

/// <summary>
/// The row above the inline-add affordance on a choosing board: the pill that
/// switches the surface when both are served, the filter beside it only where that
/// surface filters, and the sprint strip for the sprint workspace. Each belongs to
/// the surface that draws it, so laying them out separately is what makes a switch
/// or a sprint change rebuild nothing else.
///
/// Owns a <see cref="TaskRowPanel"/> rather than standing in one: the route that
/// hosts this row is kept while the user edits a task title inline, and that edit
/// is focused input, not a location — so the row carries its own
/// message for an edit failure instead of painting on the header above.
/// </summary>
internal sealed class TaskSurfaceControls
{
    /// <summary>The accessible name of the You/Agents switch group.</summary>
    internal const string SwitchGroupName = "Task category";

    /// <summary>
    /// Accessible name of the provider filter group; it is set once in the constructor and stays
    /// the same while the group is hidden.
    /// </summary>
    internal const string FilterGroupName = "Filter agent tasks";

    /// <summary>
    /// The pill tooltip while a switch is allowed. SwitchRefused replaces it whenever the
    /// presentation says the surface cannot switch.
    /// </summary>
    private const string SwitchHelp = "Switch between You and Agents (Ctrl+Shift+A)";
    private const string SwitchRefused = "Finish or cancel the new task before switching.";

    // Capped rather than clipped: a sprint title is the tenant's own words and need not
    // take the row's width. 220 is past a two-week sprint's "21 Jun – 4 Jul".
    private const double SprintChipMaxWidth = 220;

    // Capped for the same reason, and higher: a machine's generated name can be long,
    // and the chip trims it past this width.
    private const double MachineChipMaxWidth = 260;

    private readonly AgentBoardInk _ink;
    private readonly TaskRowPanel _root;
    /// <summary>
    /// One label is reused across chip redraws, so only its text changes. It trims with an ellipsis
    /// inside the chip's MaxWidth.
    /// </summary>
    private readonly TextBlock _chipLabel = new()
        { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
    private readonly DropDownButton _chip;
    /// <summary>
    /// The last strip and chip drawn. UpdateBrief compares against them to skip redraws, and both
    /// are null until its first call.
    /// </summary>
    private BoardSprintStrip? _stripDrawn;
    private SprintChip? _chipDrawn;
    /// <summary>
    /// UpdateBrief sets this before it makes the chip or the Tech Debt control visible. The click
    /// handlers rely on that when they read it with the null-forgiving operator.
    /// </summary>
    private SprintSurface? _surface;

    /// <summary>
    /// Always You then Agents. Update restyles each entry from the surface it carries.
    /// </summary>
    private readonly (TaskSurface Surface, SelectableButton Select, Border Face, TextBlock Caption)[] _pills;
    private readonly AutomationGroup _filter = new()
        { HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };
    private readonly StackPanel _filterRow = new() { Orientation = Orientation.Horizontal, Spacing = 14 };
    /// <summary>
    /// Rebuilt together with _filterRow. The first entry is always the null "All" option.
    /// </summary>
    private readonly List<(AgentProvider? Value, SelectableButton Select, TextBlock Label, Border Underline)> _filterButtons = new();
    private readonly SelectableButton _techDebt;
    private readonly Border _techDebtFace;
    private readonly TextBlock _techDebtLabel;
    /// <summary>
    /// Null until the first Update. The click handlers pass it as it stands, so a click before then
    /// is judged against no presentation.
    /// </summary>
    private AgentBoardPresentation? _current;
    /// <summary>
    /// Null until a filter is first shown, which forces the first build of the buttons.
    /// </summary>
    private AgentProviderFilter? _shownFilter;
    /// <summary>
    /// Starts empty, so an empty first list matches it and draws nothing.
    /// </summary>
    private ImmutableArray<MachineChip> _machinesDrawn = [];

    internal TaskSurfaceControls(AgentBoardInk ink)
    {
        _ink = ink;
        _pills = new[] { Pill(TaskSurface.You, "You"), Pill(TaskSurface.Agents, "Agents") };

        StackPanel pills = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        foreach (var pill in _pills)
            pills.Children.Add(pill.Select);
        AutomationGroup switchPill = new()
        {
            Padding = new Thickness(2),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Background = ink[AgentInkRole.Track],
            HorizontalAlignment = HorizontalAlignment.Left,
            Children = { pills },
        };
        AutomationProperties.SetName(switchPill, SwitchGroupName);

        _filter.Children.Add(_filterRow);
        AutomationProperties.SetName(_filter, FilterGroupName);

        _chip = new DropDownButton
        {
            Content = _chipLabel,
            MaxWidth = SprintChipMaxWidth,
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Visibility = Visibility.Collapsed,
        };

        // A control, not a link: it owns its own face and its own selected ink.
        _techDebtLabel = new TextBlock { FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold };
        _techDebtFace = new Border
        {
            Child = _techDebtLabel,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        _techDebt = new SelectableButton
        {
            Content = _techDebtFace,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
            Visibility = Visibility.Collapsed,
        };
        Chrome.Clear(_techDebt);
        // The control stays collapsed until UpdateBrief has set _surface, so a click always finds
        // a surface.
        _techDebt.Click += (_, _) => TechDebtToggled?.Invoke(_surface!.Value);

        _root = new TaskRowPanel(
            new FrameworkElement[] { switchPill, _chip },
            new FrameworkElement[] { _techDebt, _filter });
    }

    /// <summary>The row that fills its host; adding it attaches all of this.</summary>
    internal FrameworkElement Root => _root;

    /// <summary>Replaces this row's message (see class remarks). Not a part — passing
    /// null takes it back off without a separate clear.</summary>
    internal void SetMessage(FrameworkElement? message) => _root.SetMessage(message);

    /// <summary>The user asked to move the surface; the host decides whether it can.</summary>
    internal event Action? SwitchRequested;

    /// <summary>The user chose a provider in the filter; only offered when there is one to choose.</summary>
    internal event Action<AgentProvider?>? ProviderChosen;

    /// <summary>The user picked an entry from the sprint chip's menu.</summary>
    internal event Action<SprintSurface, SprintFilter>? SprintChosen;

    /// <summary>The Tech Debt scope control was pressed on this surface.</summary>
    internal event Action<SprintSurface>? TechDebtToggled;

    /// <summary>Moves keyboard focus to the Tech Debt control — the only routing the
    /// surfaces over this row can give, since one does not know a control it never drew.
    /// Enqueued because the draw that makes the control enabled runs in the same handler
    /// as this point, and a control cannot take focus while it is disabled.</summary>
    internal void FocusTechDebt() => _techDebt.DispatcherQueue.TryEnqueue(
        Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
        () => _techDebt.Focus(FocusState.Programmatic));

    /// <summary>
    /// Repaints the machine chips and the sprint strip only when they changed; a redraw
    /// on every keystroke would churn the row.
    /// </summary>
    internal void UpdateBrief(TaskRowBrief row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The lens the menu was drawn for; reopening it from there would offer the old one again.
        if (row.Surface != _surface)
            _chip.Flyout?.Hide();
        _surface = row.Surface;
        // Checked before the strip's early return, so new machines still show when the strip is
        // unchanged.
        DrawMachines(row.Machines);
        BoardSprintStrip strip = row.Strip;
        // An unchanged strip leaves the chip, the Tech Debt control and the layout untouched.
        if (Equals(strip, _stripDrawn)) return;
        _stripDrawn = strip;
        // Redrawn only when the chip changed: drawing it hides its menu, and a keystroke
        // must not dismiss one the user has open.
        if (!Equals(strip.Chip?.Label, _chipDrawn?.Label) ||
            !(strip.Chip?.Entries ?? []).SequenceEqual(_chipDrawn?.Entries ?? []))
        {
            _chipDrawn = strip.Chip;
            DrawChip(strip.Chip);
        }
        // A null Tech Debt label hides the control and also blanks its text and accessible name.
        _techDebt.Visibility = strip.TechDebt is null ? Visibility.Collapsed : Visibility.Visible;
        _techDebtLabel.Text = strip.TechDebt ?? string.Empty;
        AutomationProperties.SetName(_techDebt, strip.TechDebt ?? string.Empty);
        _techDebt.IsChosen = strip.TechDebtOpen;
        _techDebtFace.Background = strip.TechDebtOpen
            ? _ink[AgentInkRole.Chosen]
            : _ink[AgentInkRole.Track];
        _techDebtLabel.Foreground = strip.TechDebtOpen
            ? _ink[AgentInkRole.OnChosen]
            : _ink[AgentInkRole.Soft];
        // The chip or the Tech Debt control may have appeared, vanished or changed width.
        _root.InvalidateMeasure();
    }

    private void DrawChip(SprintChip? chip)
    {
        _chip.Visibility = chip is null ? Visibility.Collapsed : Visibility.Visible;
        if (chip is null)
        {
            _chip.Flyout?.Hide();
            return;
        }
        _chipLabel.Text = chip.Label;
        AutomationProperties.SetName(_chip, ChipName(chip.Label));
        ToolTipService.SetToolTip(_chip, chip.Label);
        // Any open menu is closed before it is replaced, so it never stays up listing the old
        // entries.
        _chip.Flyout?.Hide();
        MenuFlyout flyout = new();
        foreach (SprintMenuEntry entry in chip.Entries)
        {
            // The shared group name makes the entries exclusive, so only the one marked current
            // shows checked.
            RadioMenuFlyoutItem item = new()
            {
                Text = entry.Label,
                IsChecked = entry.IsCurrent,
                GroupName = "sprint-picker",
            };
            SprintFilter filter = entry.Filter;
            // _surface is read when the item is clicked, not when it is drawn. The menu is hidden
            // when the surface changes, so it cannot act for the old one.
            item.Click += (_, _) => SprintChosen?.Invoke(_surface!.Value, filter);
            flyout.Items.Add(item);
        }
        _chip.Flyout = flyout;
    }

    // Drawn once per distinct list, like the strip: a refresh that restates the same
    // machines rebuilds nothing.
    private void DrawMachines(ImmutableArray<MachineChip> machines)
    {
        if (machines.AsSpan().SequenceEqual(_machinesDrawn.AsSpan())) return;
        _machinesDrawn = machines;
        _root.SetMachines(machines.Select(chip =>
        {
            Border border = new()
            {
                Child = new TextBlock
                {
                    Text = chip.Label,
                    FontSize = 12.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = Palette.Brush(chip.IsConfirmed
                        ? "WelsabexInk"
                        : "WelsabexInkSoft"),
                },
                MaxWidth = MachineChipMaxWidth,
                Padding = new Thickness(10, 4, 10, 4),
                CornerRadius = new CornerRadius(999),
                Background = Palette.Brush("WelsabexInset"),
            };
            AutomationProperties.SetName(border, chip.Label);
            ToolTipService.SetToolTip(border, chip.Label);
            return border;
        }));
    }

    /// <summary>Repaints the switch for the surface now shown; reads no store.</summary>
    internal void Update(AgentBoardPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        _current = presentation;
        foreach (var pill in _pills)
        {
            bool chosen = presentation.Surface == pill.Surface;
            pill.Select.IsChosen = chosen;
            // Enablement comes from PillEnabled. CanSwitch only picks the tooltip and the
            // caption's ink.
            pill.Select.IsEnabled = AgentBoardChrome.PillEnabled(presentation, pill.Surface);
            // A disabled pill keeps its tip: it says why the switch is refused.
            ToolTipService.SetToolTip(pill.Select,
                presentation.CanSwitch ? SwitchHelp : SwitchRefused);
            pill.Face.Background = chosen ? _ink[AgentInkRole.Chosen] : Chrome.Transparent;
            pill.Caption.Foreground = _ink[chosen
                ? AgentInkRole.OnChosen
                : presentation.CanSwitch
                    ? AgentInkRole.Soft
                    : AgentInkRole.Disabled];
        }

        AgentProviderFilter? filter = AgentBoardChrome.Filter(presentation);
        // A null filter only hides the group. The built buttons and _shownFilter stay, so showing
        // the same options again reuses them.
        _filter.Visibility = filter == null ? Visibility.Collapsed : Visibility.Visible;
        if (filter != null)
            ShowFilter(filter);
        _root.InvalidateMeasure();
    }

    // The row is rebuilt only when the project's list of agents changes; a poll or a
    // switch back to a surface re-checks which entry is chosen.
    private void ShowFilter(AgentProviderFilter filter)
    {
        // Only a change in options rebuilds the buttons. A change of selection alone just restyles
        // them.
        if (_shownFilter is null ||
            !_shownFilter.Options.SequenceEqual(filter.Options))
        {
            _filterRow.Children.Clear();
            _filterButtons.Clear();
            // "All" carries null, so a null selection highlights it.
            AddFilter(null, "All", "Filter: All agents");
            foreach (AgentProviderOption option in filter.Options)
                AddFilter(option.Provider, option.Title, "Filter: " + option.Title);
        }
        _shownFilter = filter;
        foreach (var entry in _filterButtons)
        {
            var select = entry.Select;
            var label = entry.Label;
            var underline = entry.Underline;
            // If the selection matches no option, no button is highlighted.
            bool isChosen = entry.Value == filter.Selected;
            select.IsChosen = isChosen;
            label.FontWeight = isChosen
                ? Microsoft.UI.Text.FontWeights.SemiBold
                : Microsoft.UI.Text.FontWeights.Normal;
            label.Foreground = _ink[isChosen ? AgentInkRole.Accent : AgentInkRole.Soft];
            underline.Background = isChosen ? _ink[AgentInkRole.Accent] : Chrome.Transparent;
        }
    }

    private void AddFilter(AgentProvider? provider, string title, string name)
    {
        TextBlock label = new()
        {
            Text = title,
            FontSize = 13,
            Margin = new Thickness(2, 8, 2, 8),
        };
        Border underline = new()
        {
            Height = 2,
            CornerRadius = new CornerRadius(1),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // A transparent background, unlike none, lets the whole face take hits, not only the text.
        Grid face = new()
        {
            Background = Chrome.Transparent,
            Children = { label, underline },
        };
        SelectableButton select = new()
        {
            Content = face,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
        };
        Chrome.Clear(select);
        AutomationProperties.SetName(select, name);
        select.Click += (_, _) => ChooseProvider(provider);
        _filterButtons.Add((provider, select, label, underline));
        _filterRow.Children.Add(select);
    }

    // The cached presentation knows which provider choices the surface still offers,
    // so the handlers need no predicate of their own and could not drift from the
    // buttons the user can see.
    private void ChooseProvider(AgentProvider? provider)
    {
        // Rechecked against the cached presentation at click time, so a stale button cannot choose
        // a provider that is no longer offered.
        if (AgentBoardChrome.ProviderOffered(_current, provider))
            ProviderChosen?.Invoke(provider);
    }

    private void ChooseSurface(TaskSurface surface)
    {
        // The event carries no surface. The host decides what the switch does.
        if (AgentBoardChrome.SwitchesTo(_current, surface))
            SwitchRequested?.Invoke();
    }

    private (TaskSurface Surface, SelectableButton Select, Border Face, TextBlock Caption) Pill(
        TaskSurface surface,
        string title)
    {
        TextBlock caption = new()
        {
            Text = title,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
        };
        var face = new Border
        {
            Child = caption,
            Padding = new Thickness(14, 7, 14, 7),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        var select = new SelectableButton
        {
            Content = face,
            Padding = new Thickness(0),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(Chrome.Metric("WelsabexControlRadius")),
        };
        Chrome.Clear(select);
        // The accessible name is the visible title.
        AutomationProperties.SetName(select, title);
        select.Click += (_, _) => ChooseSurface(surface);
        return (surface, select, face, caption);
    }
}
