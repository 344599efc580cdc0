using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <summary>
/// The wire form of <see cref="BriefSectionKey"/> — the single place a section's lowercase
/// name appears.
/// </summary>
public static class BriefSectionKeys
{
    /// <summary>Every key in <see cref="BriefSectionKey"/> order.</summary>
    public static ImmutableArray<BriefSectionKey> All { get; } =
        [.. Enum.GetValues<BriefSectionKey>()];

    /// <summary>Wire name → key, ordinal — the wire contract is case-sensitive.</summary>
    private static readonly FrozenDictionary<string, BriefSectionKey> ByWire =
        Enum.GetValues<BriefSectionKey>().ToFrozenDictionary(Wire, StringComparer.Ordinal);

    /// <summary>The wire name for a key — <c>sprint</c>, <c>decisions</c>, <c>house_rules</c>, …</summary>
    public static string Wire(BriefSectionKey section) => section switch
    {
        BriefSectionKey.Sprint => "sprint",
        BriefSectionKey.Decisions => "decisions",
        BriefSectionKey.Impact => "impact",
        BriefSectionKey.About => "about",
        BriefSectionKey.HouseRules => "house_rules",
        BriefSectionKey.Standards => "standards",
        BriefSectionKey.Machines => "machines",
        BriefSectionKey.TechDebt => "tech_debt",
    };

    /// <summary>
    /// The key a wire name names, or null. The lookup is ordinal — <c>Decisions</c> and
    /// <c>decisions</c> name different things, and a case-insensitive match would quietly
    /// accept the wrong one.
    /// </summary>
    public static BriefSectionKey? FromWire(string? wire) =>
        wire is not null && ByWire.TryGetValue(wire, out var section) ? section : null;

    /// <summary>
    /// Every key the wire names resolve to, in <see cref="BriefSectionKey"/> order
    /// regardless of how the list came in. Unrecognized names drop.
    /// </summary>
    public static ImmutableArray<BriefSectionKey> FromWireList(IEnumerable<string> wires)
    {
        ArgumentNullException.ThrowIfNull(wires);
        // FromWire turns null and unknown names into null, and OfType drops them. Case counts:
        // ["decisions", "Decisions", "decisions"] yields only Decisions.
        return InOrder(wires.Select(FromWire).OfType<BriefSectionKey>());
    }

    /// <summary>
    /// Reorders keys into <see cref="BriefSectionKey"/> sequence, deduplicated.
    /// </summary>
    public static ImmutableArray<BriefSectionKey> InOrder(IEnumerable<BriefSectionKey> sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        // The set collapses duplicates and keeps only membership, so the caller's order is
        // discarded.
        var wanted = sections.ToHashSet();
        // Walking All fixes the output order and drops values the enum does not define. Empty
        // input gives an empty array.
        return [.. All.Where(wanted.Contains)];
    }
}
