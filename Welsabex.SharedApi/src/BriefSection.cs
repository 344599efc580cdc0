/*
 * Each kind of brief-pack section is modelled as a nested record that builds its own JSON with
 * ToWire. Most text fields pass through BriefCanonical.Lines before they are written, and optional
 * ids are left out when absent. SameContent compares two sections by their names and by deep JSON
 * equality of their wire forms after BriefCanonical.Of, so two sections match whenever their wire
 * output matches.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Welsabex.SharedApi;

/// <summary>
/// One concrete section of a project brief pack.
/// </summary>
public abstract record BriefSection
{
    /// <summary>
    /// The private constructor means only records nested here can derive, so the section kinds
    /// declared below are the full set.
    /// </summary>
    private BriefSection()
    {
    }

    /// <summary>
    /// Narrow wire discriminator.
    /// </summary>
    public abstract BriefSectionName Name { get; }

    /// <summary>
    /// Section object, without adapter <c>type</c> / <c>data</c> wrapper.
    /// </summary>
    public abstract JsonNode ToWire();

    /// <summary>
    /// Whether two sections carry the same domain payload.
    /// </summary>
    public bool SameContent(BriefSection other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Names are compared first, and because && short-circuits, neither wire form is built when
        // the kinds differ; comparing wire forms also lets sections with separately built arrays
        // of equal items match, which record equality on ImmutableArray fields, comparing array
        // references, would not.
        return Name == other.Name
            && JsonNode.DeepEquals(BriefCanonical.Of(ToWire()), BriefCanonical.Of(other.ToWire()));
    }

    /// <summary>
    /// Project <c>impact</c> block.
    /// </summary>
    public sealed record Impact(string Text) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.Impact;

        /// <summary>
        /// The result is a single object whose one key, text, holds the processed text.
        /// </summary>
        public override JsonNode ToWire() => new JsonObject
        {
            ["text"] = BriefCanonical.Lines(Text),
        };
    }

    /// <summary>
    /// One “about vision beyond impact” paragraph.
    /// </summary>
    public sealed record About(string Stage, string Text) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.About;

        public override JsonNode ToWire() => new JsonObject
        {
            ["stage"] = BriefCanonical.Lines(Stage),
            ["text"] = BriefCanonical.Lines(Text),
        };
    }

    /// <summary>
    /// House rules bullets, document order.
    /// </summary>
    public sealed record HouseRules(ImmutableArray<string> Rules) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.HouseRules;

        /// <summary>
        /// Each rule becomes one string value at the same position, so an empty Rules array writes
        /// an empty JSON array.
        /// </summary>
        public override JsonNode ToWire() =>
            new JsonArray(Rules.Select(rule => (JsonNode?)JsonValue.Create(BriefCanonical.Lines(rule))).ToArray());
    }

    /// <summary>
    /// Coding standards, area headings in document order.
    /// </summary>
    public sealed record Standards(ImmutableArray<BriefStandard> Areas) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.Standards;

        public override JsonNode ToWire() =>
            new JsonArray(
                Areas.Select(area => (JsonNode)new JsonObject
                {
                    // Both the heading and every item of an area pass through Lines, and items
                    // keep their order inside the area's own array.
                    ["area"] = BriefCanonical.Lines(area.Area),
                    ["items"] = new JsonArray(
                        area.Items.Select(item => (JsonNode?)JsonValue.Create(BriefCanonical.Lines(item))).ToArray()),
                }).ToArray());
    }

    /// <summary>
    /// Decision ledger, insertion order.
    /// </summary>
    public sealed record Decisions(ImmutableArray<BriefDecision> Rows) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.Decisions;

        public override JsonNode ToWire() =>
            new JsonArray(
                Rows.Select(row =>
                {
                    var node = new JsonObject();
                    // When Id is null the id key is left out entirely rather than written as JSON
                    // null, and the same holds for sprint_id below.
                    if (row.Id is { } id)
                    {
                        node["id"] = id.ToString("D");
                    }

                    // Scope is assigned as it stands, without passing through BriefCanonical.Lines
                    // as the text fields do.
                    node["scope"] = row.Scope;
                    if (row.SprintId is { } sprintId)
                    {
                        node["sprint_id"] = sprintId.ToString("D");
                    }

                    // The invariant culture keeps the output free of the thread's culture, so a
                    // month of 3 and a day of 7 are always written as 03 and 07.
                    node["date"] = row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    node["text"] = BriefCanonical.Lines(row.Text);
                    return (JsonNode)node;
                }).ToArray());
    }

    /// <summary>
    /// Machine roster, insertion order.
    /// </summary>
    public sealed record Machines(ImmutableArray<BriefMachine> Rows) : BriefSection
    {
        public override BriefSectionName Name => BriefSectionName.Machines;

        public override JsonNode ToWire() =>
            new JsonArray(
                Rows.Select(row =>
                {
                    var node = new JsonObject();
                    // A missing machine id is omitted here in the same way as decision ids, while
                    // name, os and can are written for every row.
                    if (row.Id is { } id)
                    {
                        node["id"] = id.ToString("D");
                    }

                    node["name"] = BriefCanonical.Lines(row.Name);
                    node["os"] = BriefCanonical.Lines(row.Os);
                    node["can"] = BriefCanonical.Lines(row.Can);
                    return (JsonNode)node;
                }).ToArray());
    }
}
