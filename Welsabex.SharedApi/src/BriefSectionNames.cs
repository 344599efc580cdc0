using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <summary>
/// Maps each brief section name to the section key it is filed under, and back, and
/// gives its wire form.
/// </summary>
public static class BriefSectionNames
{
    /// <summary>Every section name, in declaration order.</summary>
    public static ImmutableArray<BriefSectionName> All { get; } =
        [.. Enum.GetValues<BriefSectionName>()];

    /// <summary>The brief section an entry under this name is filed as.</summary>
    public static BriefSectionKey Key(BriefSectionName name) => name switch
    {
        BriefSectionName.Decisions => BriefSectionKey.Decisions,
        BriefSectionName.Impact => BriefSectionKey.Impact,
        BriefSectionName.About => BriefSectionKey.About,
        BriefSectionName.HouseRules => BriefSectionKey.HouseRules,
        BriefSectionName.Standards => BriefSectionKey.Standards,
        BriefSectionName.Machines => BriefSectionKey.Machines,
    };

    /// <summary>
    /// Returns the first name whose key matches. No arm of Key yields Sprint or TechDebt, so those
    /// give null.
    /// </summary>
    public static BriefSectionName? Of(BriefSectionKey section) =>
        All.Where(name => Key(name) == section).Select(name => (BriefSectionName?)name).FirstOrDefault();

    public static string Wire(BriefSectionName name) =>
        BriefSectionKeys.Wire(Key(name));

    /// <summary>
    /// Case-sensitive like BriefSectionKeys.FromWire. A valid key name such as "sprint" or
    /// "tech_debt" still yields null, because no section name maps to it.
    /// </summary>
    public static BriefSectionName? FromWire(string key) =>
        BriefSectionKeys.FromWire(key) is { } section ? Of(section) : null;
}
