namespace Welsabex.App.Shell;

using System.Collections.Immutable;
using Welsabex.Boundary;

/// <summary>
/// The shape a card wears in the shell — its kind (icon and title) and the
/// lifecycle actions its button offers. Behind one forest line so a surface
/// says WHICH brief to draw, never how to assemble it.
/// </summary>
public sealed record CardBrief(
    string KindIcon,
    string KindTitle,
    TechDebtMoveOffer MoveToTechDebt,
    SprintMenu Sprint,
    ImmutableArray<KindMenuEntry> Kinds)
{
    /// <summary>
    /// Whether the surface should render a lifecycle button at all: true
    /// when there is a tech-debt move, a sprint menu or any kinds entry.
    /// </summary>
    public bool HasActions =>
        MoveToTechDebt is not null ||
        Sprint is not null ||
        !Kinds.IsDefaultOrEmpty;

    /// <summary>
    /// True while the shell is stamping this card back into refine. The
    /// lifecycle button disables while set.
    /// </summary>
    public bool Busy { get; init; }

    /// <summary>
    /// Replaces the record's generated equality, which would compare the ImmutableArray by its
    /// backing array; Kinds is compared entry by entry, so rebuilt briefs with the same content
    /// stay equal.
    /// </summary>
    public bool Equals(CardBrief? other) =>
        other is not null &&
        KindIcon == other.KindIcon &&
        KindTitle == other.KindTitle &&
        object.Equals(MoveToTechDebt, other.MoveToTechDebt) &&
        object.Equals(Sprint, other.Sprint) &&
        Kinds.AsSpan().SequenceEqual(other.Kinds.AsSpan()) &&
        Busy == other.Busy;

    /// <summary>
    /// Hashes only a subset of what Equals compares, and Kinds only by length, so briefs differing
    /// just in KindTitle or Busy hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(KindIcon, MoveToTechDebt, Sprint?.Current, Kinds.IsDefault ? 0 : Kinds.Length);
}
