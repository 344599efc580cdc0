namespace Welsabex.App.Shell;

using System;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.Boundary;
using Welsabex.SharedApi;

/// <summary>
/// One selectable row of the Sprint menu: a filter, what it is called, and whether
/// it is the one already loaded. Pure and ready to render — the view draws it.
/// </summary>
public sealed record SprintMenuEntry(
    string Label,
    SprintFilter Filter,
    bool IsCurrent);

/// <summary>
/// The chip in the top bar: the Sprint selector it stands for and the filters it
/// carries. Pure and ready to render.
/// </summary>
public sealed record SprintChip(string Label, ImmutableArray<SprintMenuEntry> Entries);

/// <summary>
/// The Sprint bar: what the Sprint is trying to get done, and what gets easier if
/// it lands. Pure and ready to render.
/// </summary>
public sealed record SprintBar(string Line, string Goal, string Impact);

/// <summary>
/// The Sprint this shell is showing and the filters it can be opened with. Pure and
/// ready to render.
/// </summary>
public sealed record SprintMenu(
    SprintFilter Current,
    ImmutableArray<SprintMenuEntry> Entries)
{
    /// <summary>
    /// The generated record equality would compare Entries by array reference, so two menus built
    /// separately from the same rows would differ. Here rows are compared one by one and in order,
    /// each by SprintMenuEntry's record equality on Label, Filter and IsCurrent. The same rows in
    /// another order make unequal menus. The == operator also goes through this method.
    /// </summary>
    public bool Equals(SprintMenu? other) =>
        other is not null
        && Current == other.Current
        && Entries.SequenceEqual(other.Entries);

    // ImmutableArray does not hash by value, so only the length is folded in
    // to stay consistent with the element-wise Equals above.
    public override int GetHashCode() => HashCode.Combine(Current, Entries.Length);
}

/// <summary>
/// Why a Work Item exists — the one thing every row says, so the eye never has to.
/// Opaque to the shell: a vocabulary term, a fixed fallback, or a whole sentence.
/// </summary>
public sealed record RowKind(string Raw);

/// <summary>
/// One chosen reason to work a Work Item and what it records — a vocabulary term,
/// a whole sentence, or nothing at all. Pure and ready to render.
/// </summary>
public sealed record KindMenuEntry(
    KindChoice Choice,
    string Title,
    bool IsCurrent,
    RowKind Shown);
