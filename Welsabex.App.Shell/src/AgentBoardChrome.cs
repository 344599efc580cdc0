/*
 * Turns a ShellState into an immutable Agents board presentation, and supplies pure helpers that
 * format lane headings, split width between two lanes, decide which controls are enabled or
 * offered, and compose and compare packed ARGB colors. For builds the record once from the state.
 * The chrome predicates then read only that record's Surface, CanSwitch, Body and Now, and never
 * the state itself. Skeleton titles come from an embedded JSON resource during static
 * initialization and are checked against the skeleton card counts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Welsabex.App.Shell;

/// <summary>
/// Agents board presentation derived from explicit <see cref="ShellState" /> inputs.  It never reads storage,
/// environment, culture or a view-model class.
/// </summary>
public sealed record AgentBoardPresentation(
    TaskSurface Surface,
    bool CanSwitch,
    AgentBoardBody Body,
    AgentInspector Inspector,
    DateTimeOffset Now)
{
    /// <summary>The stable visible heading.</summary>
    public const string Heading = "Tasks";

    /// <summary>The Agents scope statement shown once.</summary>
    public const string AgentsSubtitle = "Plans and progress from your agents.";

    /// <summary>
    /// The scope statement appears only on the Agents surface; on You this is null, so nothing is
    /// shown.
    /// </summary>
    public string? Subtitle => Surface == TaskSurface.Agents ? AgentsSubtitle : null;

    /// <summary>The one recessive accommodation control; never rendered on You.</summary>
    public string SwitchLabel => Surface == TaskSurface.You ? "Switch to Agents" : "Switch to You";

    /// <summary>Capture remains a pure You-surface affordance; switching to Agents leaves the tray.</summary>
    public bool ShowsCapture => Surface == TaskSurface.You;

    /// <summary>Whether the Hold Steady sheet is in its paired Expanded presentation.</summary>
    public bool SheetExpanded => Inspector.Match(() => false, opened => opened.Expanded);

    /// <summary>
    /// A host fault wins whenever a project is active but AgentQuery() returns null; only otherwise
    /// is the body derived from the board. The inspector gets the board's Ready value, which
    /// InspectorFor treats as possibly null.
    /// </summary>
    public static AgentBoardPresentation For(ShellState state)
    {
        // Throws before any member of the state is read.
        ArgumentNullException.ThrowIfNull(state);
        return new(
            state.TaskSurface,
            state.CanSwitchTaskSurface,
            state.ActiveProjectId is not null && state.AgentQuery() is null ? AgentBoardBody.HostFault : BodyFor(state),
            InspectorFor(state.AgentSelection, state.AgentBoard.Ready),
            state.Now);
    }

    /// <summary>
    /// Match lambdas are positional, so their order decides the mapping. The parameterless case
    /// becomes HostFault when the board load or the active project is unavailable, and Waiting
    /// otherwise. The second case is always HostFault. The third case maps availability in order to
    /// Loading, the Unavailable, UpdateRequired and NoAccess panels, and then Ready.
    /// </summary>
    private static AgentBoardBody BodyFor(ShellState state) =>
        state.AgentBoard.Match(
            () => state.BoardLoad is BoardLoadState.Unavailable || state.ActiveProjectUnavailable
                ? AgentBoardBody.HostFault
                : AgentBoardBody.Waiting,
            _ => AgentBoardBody.HostFault,
            board => board.Board.Availability.Match<AgentBoardBody>(
                loading => new AgentBoardBody.Loading(loading.Spoken),
                panel => new AgentBoardBody.Panel(AgentPanelKind.Unavailable, panel.Title, panel.Detail),
                panel => new AgentBoardBody.Panel(AgentPanelKind.UpdateRequired, panel.Title, panel.Detail),
                panel => new AgentBoardBody.Panel(AgentPanelKind.NoAccess, panel.Title, panel.Detail),
                ready => new AgentBoardBody.Ready(ready.Board)));

    /// <summary>
    /// Opens only when a ready board still holds a card with the requested id; otherwise, including
    /// a null ready, the inspector stays Closed. Detail is attached only if the board's selected
    /// detail belongs to that same task, and the requested Expanded flag is carried through.
    /// </summary>
    private static AgentInspector InspectorFor(
        AgentTaskSelection selection,
        Welsabex.Boundary.AgentBoardAvailability.Ready? ready) =>
        selection.Match(
            () => AgentInspector.Closed,
            requested => ready is not null
                && AgentCards.Of(ready.Board).FirstOrDefault(card => card.Id == requested.Id) is { } card
                ? new AgentInspector.Opened(card, ready.Board.Selected is { } detail && detail.TaskId == requested.Id ? detail.Detail : null, requested.Expanded)
                : AgentInspector.Closed);
}

/// <summary>Pure Agents board chrome and cross-surface predicates.</summary>
public static class AgentBoardChrome
{
    public const double LaneInkOpacity = 0.88;
    public const double LaneFillOpacity = 0.62;
    /// <summary>
    /// A minimum ratio on the 1 to 21 scale that Contrast returns.
    /// </summary>
    public const double LaneContrastFloor = 4.5;
    public const string HostFaultTitle = "Agents can't be shown";
    public const string HostFaultDetail = "Welsabex couldn't read this project's agent work.";
    /// <summary>
    /// The fraction of room that Share keeps for the secondary lane when both lanes overflow.
    /// </summary>
    public const double SecondaryShare = 0.4;

    /// <summary>The small skeleton card counts used while no project is active.</summary>
    public static IReadOnlyList<int> SkeletonCards { get; } = [2, 1, 1];

    /// <summary>Authored skeleton titles embedded in the source of truth for the Shell resource loader.</summary>
    public static IReadOnlyList<string> SkeletonTitles { get; } = LoadSkeletonTitles();

    /// <summary>
    /// Runs during static initialization. SkeletonCards is declared above SkeletonTitles, so it is
    /// already set when the count check reads it. Any exception here surfaces as a
    /// TypeInitializationException on first use of the class.
    /// </summary>
    private static IReadOnlyList<string> LoadSkeletonTitles()
    {
        using var stream = typeof(AgentBoardChrome).Assembly.GetManifestResourceStream("Welsabex.App.Shell.AgentLaneTitles.json")
            ?? throw new InvalidOperationException("The embedded Agents lane titles are missing.");
        using var document = JsonDocument.Parse(stream);
        // GetProperty throws if rules, lane_title, expected or title is absent. A null title
        // becomes empty so that the check below rejects it.
        var titles = document.RootElement
            .GetProperty("rules")
            .GetProperty("lane_title")
            .EnumerateArray()
            .Select(lane => lane.GetProperty("expected").GetProperty("title").GetString() ?? string.Empty)
            .ToArray();
        // Needs exactly one non-blank title per skeleton lane, which is three for [2, 1, 1].
        if (titles.Length != SkeletonCards.Count || titles.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("The embedded Agents lane titles must name each skeleton lane.");
        // Wrapping the array keeps callers from casting it back and mutating it.
        return Array.AsReadOnly(titles);
    }

    /// <summary>The Base text ink at publication opacity.</summary>
    public static uint LaneInk => LaneInkOf(0xFF40454Fu);

    /// <summary>The Base text ink at publication opacity for one supplied exact ink.</summary>
    public static uint LaneInkOf(uint ink) => WithOpacity(ink, LaneInkOpacity);

    /// <summary>
    /// Shares room between two optional lanes: an overflowing pair leaves at least the carried 40% to the
    /// secondary and never widens the available box.
    /// </summary>
    public static (double Primary, double Secondary) Share(double room, double primaryWanted, double secondaryWanted)
    {
        // NaN, infinite and negative widths all count as 0.
        primaryWanted = NonNegative(primaryWanted);
        secondaryWanted = NonNegative(secondaryWanted);
        // Infinite room means no constraint, so each lane gets what it asks for.
        room = double.IsPositiveInfinity(room) ? primaryWanted + secondaryWanted : NonNegative(room);
        if (primaryWanted + secondaryWanted <= room) return (primaryWanted, secondaryWanted);
        // Example: with room 100, primary 80 and secondary 50, the wanted total is 130. The
        // secondary gets min(50, max(20, 40)) = 40 and the primary gets min(80, 60) = 60. The two
        // results never add up to more than room.
        var secondary = Math.Min(secondaryWanted, Math.Max(room - primaryWanted, room * SecondaryShare));
        return (Math.Min(primaryWanted, room - secondary), secondary);
    }

    /// <summary>
    /// A screen reader alone is enough to reveal the chip, so it is never hidden from assistive
    /// technology.
    /// </summary>
    public static bool RevealsDoneChip(bool rowHovered, bool chipFocused, bool menuOpen, bool screenReader) =>
        rowHovered || chipFocused || menuOpen || screenReader;

    /// <summary>
    /// A lane heading's drawn format and accessible name.  The drawn title is uppercased with invariant casing.
    /// A loading lane shows and speaks no count, while a loaded lane shows and speaks its count.
    /// </summary>
    public static AgentLaneTitleText LaneTitle(string title, int? count, bool loading)
    {
        ArgumentNullException.ThrowIfNull(title);
        // A loading lane drops any supplied count from both the drawn text and the spoken name.
        var shown = loading ? null : count;
        var name = LaneName(title, shown);
        // Example: ("In progress", 1, false) gives Drawn "IN PROGRESS", Count "1" and Name "In
        // progress, 1 task". The name keeps the original casing.
        return new(title.ToUpperInvariant(), shown?.ToString(System.Globalization.CultureInfo.InvariantCulture), name);
    }

    /// <summary>
    /// A null count speaks the title alone. A count of 1 uses "task" and any other count, including
    /// 0, uses "tasks". Invariant culture keeps the digits stable.
    /// </summary>
    public static string LaneName(string title, int? count) =>
        count is null ? title : string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{title}, {count.Value} task{(count.Value == 1 ? string.Empty : "s")}");

    /// <summary>
    /// Zero or negative gives no marker; 3 gives "+3".
    /// </summary>
    public static string? More(int more) =>
        more <= 0 ? null : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"+{more}");

    public static int FocusedWindowIndex(Welsabex.Boundary.AgentDoneWindowChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // IndexOf returns -1 when the selection is not among the options, or when there are no
        // options. The clamp then focuses the first position.
        var index = choice.Options.Select(option => option.Value).ToList().IndexOf(choice.Selected);
        return Math.Max(0, index);
    }

    public static string? DoneWindowTitle(Welsabex.Boundary.AgentDoneWindowChoice choice)
    {
        ArgumentNullException.ThrowIfNull(choice);
        // Null when the selected value is not among the options.
        return choice.Options.FirstOrDefault(option => option.Value == choice.Selected)?.Title;
    }

    /// <summary>
    /// Age is measured against the presentation's Now rather than the system clock. A missing zone
    /// yields an empty string, and a null presentation throws.
    /// </summary>
    public static string Age(DateTimeOffset reportedAt, AgentBoardPresentation presentation, TimeZoneInfo? zone) =>
        presentation is { } ? zone is not null ? AgentRelativeTime.BucketOf(reportedAt, presentation.Now, zone).Text : string.Empty
            : throw new ArgumentNullException(nameof(presentation));

    /// <summary>
    /// An unknown zone id, or the non-valid environment case, yields null, which makes Age blank.
    /// </summary>
    public static TimeZoneInfo? Zone(AgentQueryEnvironment environment) =>
        environment is { } ? environment.Match(
            valid => TimeZoneInfo.TryFindSystemTimeZoneById(valid.TimeZone, out var zone) ? zone : null,
            _ => null)
            : throw new ArgumentNullException(nameof(environment));

    /// <summary>
    /// False for a null presentation or any body other than Ready.
    /// </summary>
    public static bool CardOnBoard(AgentBoardPresentation presentation, string taskId) =>
        Ready(presentation) is { } ready && AgentCards.Of(ready.Board).Any(card => card.Id == taskId);

    /// <summary>
    /// The currently selected window is never offered; only other windows listed among the options
    /// are.
    /// </summary>
    public static bool WindowOffered(AgentBoardPresentation presentation, Welsabex.Boundary.AgentDoneWindow window) =>
        Ready(presentation) is { } ready
        && ready.DoneWindow.Selected != window
        && ready.DoneWindow.Options.Any(option => option.Value == window);

    /// <summary>
    /// False when there is no filter, which happens off the Agents surface or without a ready body,
    /// and false when the provider is already selected. A null provider skips the options check.
    /// </summary>
    public static bool ProviderOffered(AgentBoardPresentation presentation, Welsabex.Boundary.AgentProvider? provider)
    {
        var filter = Filter(presentation);
        return filter is not null
            && filter.Selected != provider
            && (provider is null || filter.Options.Any(option => option.Provider == provider));
    }

    /// <summary>
    /// The current surface's pill is always enabled. The other pill is enabled only when switching
    /// is allowed.
    /// </summary>
    public static bool PillEnabled(AgentBoardPresentation presentation, TaskSurface pill) =>
        (presentation ?? throw new ArgumentNullException(nameof(presentation))).Surface == pill || presentation.CanSwitch;

    public static bool SwitchesTo(AgentBoardPresentation? presentation, TaskSurface surface) =>
        presentation?.CanSwitch == true && presentation.Surface != surface;

    public static Welsabex.Boundary.AgentProviderFilter? Filter(AgentBoardPresentation? presentation) =>
        presentation?.Surface == TaskSurface.Agents ? Ready(presentation)?.Filter : null;

    /// <summary>WCAG contrast ratio of opaque <paramref name="background" /> against <paramref name="foreground" />.</summary>
    public static double Contrast(uint foreground, uint background)
    {
        // The foreground is composited first, so translucent ink is measured as drawn. The pair is
        // then ordered lighter over darker, which keeps the ratio at 1 or more; for example, black
        // on white gives 1.05 / 0.05 = 21.
        var fore = Luminance(Over(foreground, background));
        var back = Luminance(background);
        (fore, back) = (Math.Max(fore, back), Math.Min(fore, back));
        return (fore + 0.05) / (back + 0.05);
    }

    /// <summary>Standard non-premultiplied source-over composition of an sRGB color over an opaque one.</summary>
    public static uint Over(uint top, uint under)
    {
        // The under color's alpha is ignored and the result is always opaque. Example: 0x80FF0000
        // over 0xFF0000FF has alpha 128/255, so red is 128 and blue is 127, giving 0xFF80007F.
        var alpha = (top >> 24) / 255d;
        uint Channel(int shift) => (uint)Math.Round(
            alpha * ((top >> shift) & 0xffu) + (1 - alpha) * ((under >> shift) & 0xffu),
            MidpointRounding.AwayFromZero);
        return 0xff000000 | Channel(16) << 16 | Channel(8) << 8 | Channel(0);
    }

    /// <summary>
    /// The existing alpha is scaled, not replaced, and the opacity is clamped to 0..1. For LaneInk,
    /// 255 × 0.88 = 224.4 rounds to 0xE0, giving 0xE040454F.
    /// </summary>
    public static uint WithOpacity(uint argb, double opacity) =>
        (uint)Math.Round((argb >> 24) * Math.Clamp(opacity, 0d, 1d), MidpointRounding.AwayFromZero) << 24
        | (argb & 0xffffffu);

    private static double NonNegative(double value) => double.IsFinite(value) ? Math.Max(0, value) : 0;

    /// <summary>
    /// Alpha is ignored; each channel is linearized from sRGB and then weighted by the Rec. 709
    /// coefficients.
    /// </summary>
    private static double Luminance(uint argb)
    {
        static double Linear(uint channel)
        {
            var value = channel / 255d;
            return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear((argb >> 16) & 0xffu) + 0.7152 * Linear((argb >> 8) & 0xffu) + 0.0722 * Linear(argb & 0xffu);
    }

    /// <summary>
    /// Only the last Match case yields a board; every other body, and a null presentation, give
    /// null.
    /// </summary>
    private static AgentBoardBody.Ready? Ready(AgentBoardPresentation? presentation) =>
        presentation?.Body.Match(() => null, () => null, _ => null, _ => null, ready => ready);
}

/// <summary>One lane heading split for rendering plus the explicit accessible name it speaks.</summary>
public sealed record AgentLaneTitleText(string Drawn, string? Count, string Name);
