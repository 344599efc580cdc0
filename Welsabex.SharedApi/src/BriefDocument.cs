/*
 * Holds a project brief as an immutable record: sprint goals keyed by Guid, plus one typed section
 * per name, each defaulting to an empty value. Section maps a BriefSectionName to the matching
 * property.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace Welsabex.SharedApi;

/// <summary>
/// The project's brief: goals per sprint, and the current sections.
/// </summary>
public sealed record BriefDocument
{
    /// <summary>A brief with no sprint goals and every section empty.</summary>
    public static BriefDocument Empty { get; } = new();

    /// <summary>
    /// Starts SprintGoals as an empty dictionary, so a brief built without an initializer, like
    /// Empty, has no goals rather than null.
    /// </summary>
    public BriefDocument() => SprintGoals = ImmutableDictionary<Guid, string>.Empty;

    public ImmutableDictionary<Guid, string> SprintGoals { get; init; }

    public BriefSection.Decisions Decisions { get; init; } = new(ImmutableArray<BriefDecision>.Empty);

    public BriefSection.Impact Impact { get; init; } = new(string.Empty);

    public BriefSection.About About { get; init; } = new(string.Empty, string.Empty);

    public BriefSection.HouseRules HouseRules { get; init; } = new(ImmutableArray<string>.Empty);

    public BriefSection.Standards Standards { get; init; } = new(ImmutableArray<BriefStandard>.Empty);

    public BriefSection.Machines Machines { get; init; } = new(ImmutableArray<BriefMachine>.Empty);

    /// <summary>
    /// With no discard arm, a value outside the six names throws SwitchExpressionException instead
    /// of returning null.
    /// </summary>
    public BriefSection Section(BriefSectionName name) => name switch
    {
        BriefSectionName.Decisions => Decisions,
        BriefSectionName.Impact => Impact,
        BriefSectionName.About => About,
        BriefSectionName.HouseRules => HouseRules,
        BriefSectionName.Standards => Standards,
        BriefSectionName.Machines => Machines,
    };
}
