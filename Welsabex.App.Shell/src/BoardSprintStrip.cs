namespace Welsabex.App.Shell;

using System.Collections.Immutable;
using System.Linq;

/// <summary>
/// The board's sprint strip state — the chip in the toolbar, the pull bar
/// under it, the tech-debt count on the far right and the drawer beneath
/// the grid.
/// </summary>
public sealed record BoardSprintStrip(
    SprintChip? Chip,
    SprintBar? Bar,
    string? TechDebt,
    bool TechDebtOpen,
    ImmutableArray<TechDebtRow> Drawer,
    ImmutableArray<SprintMenuEntry> PullChoices,
    BoardNotice? Notice)
{
    /// <summary>Nothing to draw — no sprint control, no debt pill.</summary>
    public static BoardSprintStrip Empty { get; } =
        new(Chip: null, Bar: null, TechDebt: null, TechDebtOpen: false,
            Drawer: ImmutableArray<TechDebtRow>.Empty,
            PullChoices: ImmutableArray<SprintMenuEntry>.Empty,
            Notice: null);

    /// <summary>True when the strip draws nothing at all.</summary>
    public bool IsEmpty => Chip is null && Bar is null && TechDebt is null && Notice is null;

    /// <summary>True when there is a row below the toolbar to draw.</summary>
    public bool ShowsUnderRow => Bar is not null || Notice is not null;

    /// <summary>
    /// True while a hydrate is in flight — chiefly a pull, which drops out
    /// of the drawer into refine. The debt pill dims and dead-ends its
    /// click while set so a second click can't double-pull the card.
    /// </summary>
    public bool Busy { get; init; }

    /// <summary>
    /// The chip is compared by label and entries rather than as a whole, and a missing chip counts
    /// as no entries. The arrays are compared element by element, so a rebuilt strip with identical
    /// rows and choices still equals the old one.
    /// </summary>
    public bool Equals(BoardSprintStrip? other) =>
        other is not null &&
        object.Equals(Chip?.Label, other.Chip?.Label) &&
        (Chip?.Entries ?? ImmutableArray<SprintMenuEntry>.Empty)
            .SequenceEqual(other.Chip?.Entries ?? ImmutableArray<SprintMenuEntry>.Empty) &&
        object.Equals(Bar, other.Bar) &&
        TechDebt == other.TechDebt &&
        TechDebtOpen == other.TechDebtOpen &&
        Drawer.AsSpan().SequenceEqual(other.Drawer.AsSpan()) &&
        PullChoices.AsSpan().SequenceEqual(other.PullChoices.AsSpan()) &&
        object.Equals(Notice, other.Notice) &&
        Busy == other.Busy;

    /// <summary>
    /// Only values Equals also checks are hashed, and the drawer only by its length, so two one-row
    /// drawers with different titles hash alike. PullChoices and Busy are left out.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Chip?.Label, Bar, TechDebt, TechDebtOpen, Drawer.AsSpan().Length, Notice);
}
