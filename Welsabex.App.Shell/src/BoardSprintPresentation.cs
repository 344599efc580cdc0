/*
 * Builds the work browser's card and toolbar overlays from ShellState and SurfaceBrief data: card
 * briefs with kind badges and sprint, tech-debt, kind and machine menus, plus the sprint chip and
 * bar, pull targets and machine chips. Card methods find rows by ordinal ID among the shared
 * board's active and blocked items. A pending kind pick in PendingKinds overrides the row's own
 * kind. Most sprint outputs pass through Chip, so a surface with no picker entries, or whose brief
 * says it does not work in sprints, shows no bar and no card sprint menu. Sprint filters are
 * sorted by Match into all, none, a specific sprint or unreadable, and only the specific-sprint
 * case counts as a place to file work.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// Work browser presentation overlays: card menus, strip, and agent chips.
/// </summary>
public static partial class BoardSprintPresentation
{
    /// <summary>Add per-card menus to a board presentation from the shared board.</summary>
    public static BoardPresentation Dressed(BoardPresentation board, ShellState state)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(state);

        // The Board surface brief is read once and shared by every card, so all cards get the same
        // menus and the same Busy state.
        var you = state.BriefOf(SprintSurface.Board);
        var clear = ClearDone(you);
        // TryAdd keeps the first card seen for an ID, so a later duplicate in another column is
        // ignored. A null SharedBoard leaves the map empty, and every card comes back unchanged.
        var rows = new Dictionary<string, WorkItemCard>(StringComparer.Ordinal);
        foreach (var card in (state.SharedBoard ?? Array.Empty<BoardColumn>()).SelectMany(column => column.ActiveItems.Concat(column.BlockedItems)))
        {
            rows.TryAdd(card.Id, card);
        }

        // The sprint menu depends only on the surface brief, so it is built once outside the
        // per-card projections.
        var sprintMenu = SprintMenu(you);
        // A card with no matching row, or whose BriefOf is null, keeps the Brief it already had.
        // Every column gets the same ClearsAllSprints value.
        return board with
        {
            Columns = [.. board.Columns.Select(column => column with
            {
                ActiveCards = [.. column.ActiveCards.Select(card => rows.TryGetValue(card.Id, out var row) && BriefOf(you, state.PendingKinds, row, sprintMenu) is { } brief
                    ? card with { Brief = brief }
                    : card)],
                BlockedCards = [.. column.BlockedCards.Select(card => rows.TryGetValue(card.Id, out var row) && BriefOf(you, state.PendingKinds, row, sprintMenu) is { } brief
                    ? card with { Brief = brief }
                    : card)],
                ClearsAllSprints = clear,
            })],
        };
    }

    /// <summary>One work-item brief for a card ID (for example drag confirmation).</summary>
    public static CardBrief? CardBrief(ShellState state, string taskId)
    {
        ArgumentNullException.ThrowIfNull(state);
        var you = state.BriefOf(SprintSurface.Board);
        // This uses the same columns as Dressed, but FirstOrDefault takes the first match.
        // Tech-debt drawer items are not searched, so an ID found only in the drawer gives null
        // here, although RowKind would find it.
        var row = (state.SharedBoard ?? Array.Empty<BoardColumn>())
            .SelectMany(column => column.ActiveItems.Concat(column.BlockedItems))
            .FirstOrDefault(card => string.Equals(card.Id, taskId, StringComparison.Ordinal));
        return row is null ? null : BriefOf(you, state.PendingKinds, row, SprintMenu(you));
    }

    /// <summary>Brief for one work-item card, or null when it has nothing to show.</summary>
    private static CardBrief? BriefOf(SurfaceBrief you, ImmutableDictionary<string, PendingKind> pending, WorkItemCard row, SprintMenu? sprintMenu)
    {
        // A card counts as tech debt by either the flag or the status. Such a card gets neither
        // the move-to-tech-debt action nor the sprint menu.
        var isTechDebt = row.TechDebt == true || row.Status == Welsabex.Boundary.WorkStatus.TechDebt;
        var kind = KindGlyph(pending, row.Id, row.TaskKindGlyph, row.TaskKindTitle);
        var brief = new CardBrief(
            kind?.Icon,
            kind?.Title,
            OffersTechDebt(you) && !isTechDebt ? row.MoveToTechDebt : null,
            isTechDebt ? null : sprintMenu,
            you.Picker is null ? ImmutableArray<KindMenuEntry>.Empty : KindMenuOf(pending, row.Id, row.TaskKind))
        {
            Busy = you.Ui.Write is BoardWritePhase.Sending,
        };
        // The brief is dropped only when it has no icon and no actions. A card with a badge but no
        // actions still gets one.
        return brief.KindIcon is null && !brief.HasActions ? null : brief;
    }

    /// <summary>The shared strip presentation for a surface, or null when sprints are unsourced/not worked in.</summary>
    public static BoardSprintStrip? Strip(ShellState state, SprintSurface surface, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(state);
        return Strip(state.BriefOf(surface), now);
    }

    /// <summary>Sprint chip line + filter menu (read-shell), or null when hidden.</summary>
    public static SprintChip? Chip(SurfaceBrief board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // The chip is hidden when the picker is missing or empty, or when the brief explicitly has
        // WorksInSprints false. A null Brief alone does not hide it.
        if (board.Picker is not { Picker.Count: > 0 } echo || board.Brief is { WorksInSprints: false })
        {
            return null;
        }

        var choices = echo.Picker.Select(entry => new SprintMenuEntry(
            entry.Label,
            entry.Filter,
            entry.Filter == echo.Pick)).ToImmutableArray();
        // The label falls back to "Sprint" when no entry's filter equals the current pick, for
        // example when the pick is unreadable.
        var current = choices.FirstOrDefault(entry => entry.IsCurrent);
        return new SprintChip(current?.Label ?? "Sprint", choices);
    }

    /// <summary>Bound sprint: line + optional goal for the *sprint* strip.</summary>
    public static SprintBar? Bar(SurfaceBrief board, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Beyond a visible chip, the bar also needs a non-null Brief to read the open sprint and
        // its impact text from.
        if (Chip(board) is null || board is not { Picker: { } echo, Brief: { } read })
        {
            return null;
        }

        // Only a specific-sprint pick whose ID parses as a GUID can resolve to an open sprint.
        // All, none and unreadable picks give no bar.
        var open = OpenSprintOf(echo.Pick, read);
        return open is null
            ? null
            : new SprintBar(
                BriefWords.SprintBar(open.Number, open.Starts, open.Ends, open.TimeZone, open.WorkWeek, now),
                open.Goal,
                BriefWords.ImpactFirstLine(read.Sections.Impact.Text));
    }

    /// <summary>Clear done work for everyone button.</summary>
    public static bool ClearDone(SurfaceBrief board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // This needs a picker and a non-null brief with WorksInSprints true. That is stricter than
        // Chip about the brief but, unlike Chip, it does not require any picker entries.
        return board is { Picker: not null, Brief.WorksInSprints: true };
    }

    /// <summary>Tech debt drawer button label (null when none).</summary>
    public static string? TechDebtButton(SurfaceBrief board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // A present but empty drawer still yields a label, built with a count of 0. Only a null
        // drawer gives null.
        return board.Drawer is { } rows ? BoardWords.TechDebt(rows.Length) : null;
    }

    /// <summary>Every sprint you could file into (board queue dialog).</summary>
    public static ImmutableArray<SprintMenuEntry> PullChoices(SurfaceBrief board)
    {
        ArgumentNullException.ThrowIfNull(board);
        if (board.Picker is not { } echo)
        {
            return ImmutableArray<SprintMenuEntry>.Empty;
        }

        // Only specific-sprint entries are offered, and none is marked current because this list
        // is for choosing where to file.
        return [.. echo.Picker
            .Where(entry => NamesASprint(entry.Filter))
            .Select(entry => new SprintMenuEntry(entry.Label, entry.Filter, false))];
    }

    /// <summary>Chosen sprint row, only target, or Clear row — else null (must pick in queue).</summary>
    public static Welsabex.Boundary.SprintFilter? PullTarget(SurfaceBrief board, Welsabex.Boundary.SprintFilter? chosen)
    {
        // PullChoices throws on a null board, so this method does too.
        var choices = PullChoices(board);
        if (chosen is not null)
        {
            // A chosen filter is returned only if it equals one of the sprint choices, and
            // otherwise the result is null.
            return choices.Any(entry => entry.Filter == chosen) ? chosen : null;
        }

        // With no chosen filter: zero sprints gives None (file outside any sprint), exactly one
        // gives that sprint, and two or more give null so the queue dialog must ask.
        return choices.Length switch
        {
            0 => Welsabex.Boundary.SprintFilter.None,
            1 => choices[0].Filter,
            _ => null,
        };
    }

    /// <summary>The sprint menu on a card — current sprint plus the rest — or null.</summary>
    public static SprintMenu? SprintMenu(SurfaceBrief you)
    {
        ArgumentNullException.ThrowIfNull(you);
        if (Chip(you) is not null && you.Picker is { } echo)
        {
            // Specific sprints come first, then "Not in a sprint" is appended last. If the pick is
            // all or unreadable, no entry is marked current.
            var choices = echo.Picker
                .Where(entry => NamesASprint(entry.Filter))
                .Select(entry => new SprintMenuEntry(entry.Label, entry.Filter, entry.Filter == echo.Pick))
                .Append(new SprintMenuEntry("Not in a sprint", Welsabex.Boundary.SprintFilter.None, echo.Pick == Welsabex.Boundary.SprintFilter.None));
            return new SprintMenu(echo.Pick, choices.ToImmutableArray());
        }

        return null;
    }

    /// <summary>Resolve the card's current kind.</summary>
    public static RowKind? RowKind(ShellState state, string taskId)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Board columns are searched before the tech-debt drawer, and the first ordinal ID match
        // wins.
        var row = (state.SharedBoard ?? Array.Empty<BoardColumn>())
            .SelectMany(column => column.ActiveItems.Concat(column.BlockedItems))
            .Concat(state.SharedTechDebtDrawer ?? Array.Empty<WorkItemCard>())
            .FirstOrDefault(row => string.Equals(row.Id, taskId, StringComparison.Ordinal));
        return row is null ? null : new RowKind(row.TaskKind);
    }

    /// <summary>The card's kind menu: Clear last (track work only), else null.</summary>
    public static ImmutableArray<KindMenuEntry>? KindMenu(ShellState state, string taskId)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Kinds ride along with tracked work — a board with no sprints has no menu to sit on.
        if (state.BriefOf(SprintSurface.Board).Picker is null || RowKind(state, taskId) is not { } kind)
        {
            return null;
        }

        // Reaching this point means the picker exists and the card was found on the board or in
        // the drawer.
        return KindMenuOf(state.PendingKinds, taskId, kind.Raw);
    }

    /// <summary>The kind menu for a card, given the row's confirmed kind (Clear last).</summary>
    private static ImmutableArray<KindMenuEntry> KindMenuOf(
        ImmutableDictionary<string, PendingKind> pendingKinds,
        string taskId,
        string rowKind)
    {
        // A pending pick replaces the row's kind when deciding which entry is checked. "No kind"
        // is checked only when this value is null.
        string? current = pendingKinds.TryGetValue(taskId, out var pending) ? pending.Choice.Raw : rowKind;
        // Every entry carries the confirmed row kind, whatever the pending pick is.
        var shown = new RowKind(rowKind);
        return
        [
            .. TaskKinds.All.Select(kind => new KindMenuEntry(
                new KindChoice.Set(kind),
                kind.Title,
                string.Equals(kind.Raw, current, StringComparison.Ordinal),
                shown)),
            new KindMenuEntry(KindChoice.Clear.Instance, "No kind", current is null, shown),
        ];
    }

    /// <summary>The icon and name for one card (updated glyph or confirmed pending pick).</summary>
    public static (string Icon, string Title)? KindGlyph(ShellState state, string taskId, string? glyph, string? title)
    {
        ArgumentNullException.ThrowIfNull(state);
        return KindGlyph(state.PendingKinds, taskId, glyph, title);
    }

    /// <summary>Icon + title for a card's badge (pending pick or row glyph).</summary>
    private static (string Icon, string Title)? KindGlyph(
        ImmutableDictionary<string, PendingKind> pendingKinds,
        string taskId,
        string? glyph,
        string? title)
    {
        // A pending pick takes precedence over the row's glyph. A pending Clear, or a kind whose
        // glyph has no icon, hides the badge instead of falling back to the row.
        if (pendingKinds.TryGetValue(taskId, out var pending))
        {
            if (pending.Choice is not KindChoice.Set { Kind: { } kind } || TaskKinds.IconFor(kind.Glyph) is not { } icon)
            {
                return null;
            }

            return (icon, kind.Title);
        }

        // With no pending pick, the row's glyph must map to an icon and its title must be
        // non-blank, or there is no badge.
        return TaskKinds.IconFor(glyph) is { } glyphIcon && !string.IsNullOrWhiteSpace(title) ? (glyphIcon, title) : null;
    }

    /// <summary>Machine chips on the line for the work browser.</summary>
    public static ImmutableArray<MachineChip> Machines(SurfaceBrief board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // The last flag is true only for machines that have a MachineId.
        return board.Machines is not { } chips
            ? ImmutableArray<MachineChip>.Empty
            : [.. chips.Select(chip => new MachineChip(
                chip.Machine.ReportedName,
                chip.Working,
                chip.Quiet,
                chip.Waiting,
                chip.Machine.MachineId is not null))];
    }

    /// <summary>The card's machine menu: known machines plus "Any machine" (clears). Null when there is no machine list.</summary>
    public static ImmutableArray<RunsOnEntry>? RunsOnMenu(SurfaceBrief board, TaskRunsOn? current)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Entries come from the brief's Machines section, not from the chips. The chips only gate
        // whether a menu exists.
        if (board is not { Machines: not null, Brief: { } read })
        {
            return null;
        }

        return read.Sections.Machines.Rows
            .Select(machine =>
            {
                // Machines without an ID return null here and are removed by the OfType filter
                // that follows.
                if (machine.Id is not { } id)
                {
                    return null;
                }

                // The machine GUID is formatted in "D" form and compared with the current Id
                // case-insensitively, so the letter case of the stored string does not matter.
                return new RunsOnEntry(id, machine.Name, string.Equals(id.ToString("D"), current?.Id, StringComparison.OrdinalIgnoreCase));
            })
            .OfType<RunsOnEntry>()
            .Append(new RunsOnEntry(null, "Any machine", current is null))
            .ToImmutableArray();
    }

    /// <summary>A work-browser card brief for one agent-dashboard card.</summary>
    public static AgentCardBrief? AgentCard(SurfaceBrief agents, ImmutableDictionary<string, PendingKind> pendingKinds, Welsabex.Boundary.AgentCard card, AgentCardLane lane)
    {
        ArgumentNullException.ThrowIfNull(agents);
        ArgumentNullException.ThrowIfNull(pendingKinds);
        ArgumentNullException.ThrowIfNull(card);

        // Done cards get no tech-debt action and an empty machine menu, but they can still show
        // their badge and machine line.
        var done = lane == AgentCardLane.Done;
        var kind = KindGlyph(pendingKinds, card.Id, card.TaskKindGlyph, card.TaskKindTitle);
        var brief = new AgentCardBrief(
            kind?.Icon,
            kind?.Title,
            card.RunsOn is { } runsOn ? BoardWords.RunsOnLine(runsOn.Name) : null,
            OffersTechDebt(agents) && card.TechDebt != true && !done ? card.MoveToTechDebt : null,
            done ? ImmutableArray<RunsOnEntry>.Empty : RunsOnMenu(agents, card.RunsOn) ?? ImmutableArray<RunsOnEntry>.Empty)
        {
            Busy = agents.Ui.Write is BoardWritePhase.Sending,
        };
        // The brief is dropped only when there is no icon, no machine line and no action.
        return brief.KindIcon is null && brief.Machine is null && !brief.HasActions ? null : brief;
    }

    /// <summary>
    /// read.Open is consulted only for a parseable sprint GUID, and its own result may still be
    /// null.
    /// </summary>
    private static Welsabex.SharedApi.OpenSprint? OpenSprintOf(Welsabex.Boundary.SprintFilter pick, Welsabex.SharedApi.BriefRead read) =>
        pick.Match(
            all: () => null,
            none: () => null,
            sprint: id => Guid.TryParse(id, out var guid) ? read.Open(guid) : null,
            unreadable: _ => null);

    /// <summary>
    /// A sprint filter counts even when its ID would not parse as a GUID, so such entries still
    /// appear in the menus.
    /// </summary>
    private static bool NamesASprint(Welsabex.Boundary.SprintFilter filter) =>
        filter.Match(all: () => false, none: () => false, sprint: _ => true, unreadable: _ => false);
}
