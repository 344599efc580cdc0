/*
 * Turns System.Text.Json elements into brief, settings and sprint records, returning null for the
 * whole input as soon as any required field is missing or has the wrong JSON kind. Read and
 * Settings check top-level fields, then pass sections to Document and sprint arrays to Array and
 * Rows, which apply per-row mappers such as OpenSprint. Small helpers like Text, OptionalText,
 * Long and Date each test one property's kind and format, so the parsers chain them with && and
 * null checks.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Welsabex.SharedApi;

internal static class BriefJson
{
    /// <summary>
    /// Every field is required: a missing property, a wrong kind, a section that fails Document or
    /// any sprint row that fails its mapper makes the result null, so callers never get a partly
    /// filled BriefRead.
    /// </summary>
    internal static BriefRead? Read(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        if (Long(root, "document_revision") is not { } revision)
            return null;
        if (Long(root, "brief_revision") is not { } editedIn)
            return null;
        if (Bool(root, "works_in_sprints") is not { } works)
            return null;
        if (Bool(root, "can_write") is not { } write)
            return null;
        if (!root.TryGetProperty("sections", out JsonElement sections))
            return null;
        if (Document(sections) is not { } document)
            return null;
        if (Array(root, "sprints_open", OpenSprint) is not { } open)
            return null;
        if (Array(root, "sprints_closed", ClosedSprint) is not { } closed)
            return null;
        return new BriefRead
        {
            DocumentRevision = revision,
            BriefRevision = editedIn,
            Sections = document,
            WorksInSprints = works,
            SprintsOpen = open,
            SprintsClosed = closed,
            CanWrite = write
        };
    }

    /// <summary>
    /// An unrecognized rule kind still succeeds as AgentRule.Unknown, but a missing coordinate or
    /// propose object yields null.
    /// </summary>
    internal static BriefSettings? Settings(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return null;
        if (Bool(root, "works_in_sprints") is not { } works)
            return null;
        if (Rule(root, "coordinate") is not { } coordinate)
            return null;
        if (Rule(root, "propose") is not { } propose)
            return null;
        return new BriefSettings(works, coordinate, propose);
    }

    internal static BriefDocument? Document(JsonElement sections)
    {
        if (sections.ValueKind != JsonValueKind.Object)
            return null;
        // Each recognized property replaces one section in a with-copy, so sections absent from
        // the JSON keep whatever Empty holds.
        BriefDocument document = BriefDocument.Empty;
        foreach (JsonProperty property in sections.EnumerateObject())
        {
            // Keys that FromWire maps to null, and TechDebt, leave the document unchanged; a
            // recognized section whose body fails to parse gives null, which aborts the whole
            // document. A missing or null Impact text or About stage becomes an empty string.
            BriefDocument? next = BriefSectionKeys.FromWire(property.Name) switch
            {
                null or BriefSectionKey.TechDebt => document,
                BriefSectionKey.Sprint =>
                    Goals(property.Value) is { } goals ? document with { SprintGoals = goals } : null,
                BriefSectionKey.Impact =>
                    Object(property.Value) && OptionalText(property.Value, "text", out string? text)
                        ? document with { Impact = new BriefSection.Impact(text ?? string.Empty) } : null,
                BriefSectionKey.About =>
                    Object(property.Value)
                        && OptionalText(property.Value, "stage", out string? stage)
                        && OptionalText(property.Value, "text", out string? text)
                        ? document with
                        {
                            About = new BriefSection.About(stage ?? string.Empty, text ?? string.Empty)
                        } : null,
                BriefSectionKey.HouseRules =>
                    Texts(property.Value) is { } values
                        ? document with { HouseRules = new BriefSection.HouseRules(values) } : null,
                BriefSectionKey.Standards =>
                    Standards(property.Value) is { } areas
                        ? document with { Standards = new BriefSection.Standards(areas) } : null,
                BriefSectionKey.Decisions =>
                    Decisions(property.Value) is { } rows
                        ? document with { Decisions = new BriefSection.Decisions(rows) } : null,
                BriefSectionKey.Machines =>
                    Machines(property.Value) is { } rows
                        ? document with { Machines = new BriefSection.Machines(rows) } : null,
            };
            if (next == null)
                return null;
            document = next;
        }
        return document;
    }

    /// <summary>
    /// Each GUID-named property must hold an object whose goal is a string, null or absent; entries
    /// without a goal are left out, while a non-GUID key or non-object value fails the whole map. A
    /// repeated key overwrites the earlier one.
    /// </summary>
    private static ImmutableDictionary<Guid, string>? Goals(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return null;
        ImmutableDictionary<Guid, string>.Builder builder = ImmutableDictionary.CreateBuilder<Guid, string>();
        foreach (JsonProperty item in value.EnumerateObject())
        {
            if (!Guid.TryParse(item.Name, out Guid date)
                || !Object(item.Value)
                || !OptionalText(item.Value, "goal", out string? goal))
                return null;
            if (goal != null)
                builder[date] = goal;
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// A single non-string element, e.g. ["a", null], rejects the array; an empty array gives an
    /// empty result.
    /// </summary>
    private static ImmutableArray<string>? Texts(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array)
            return null;
        ImmutableArray<string>.Builder builder = ImmutableArray.CreateBuilder<string>();
        foreach (JsonElement element in value.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
                return null;
            builder.Add(element.GetString()!);
        }
        return builder.ToImmutable();
    }

    private static ImmutableArray<BriefStandard>? Standards(JsonElement value) =>
        Rows(
            value,
            row => Text(row, "area") is { } area
                   && row.TryGetProperty("items", out JsonElement itemsValue)
                   && Texts(itemsValue) is { } items
                ? new BriefStandard(area, items)
                : null);

    /// <summary>
    /// OptionalGuid returns null both when an id is absent and when it doesn't parse, so the
    /// TryGetProperty checks tell these apart: an absent or null id or sprint_id is allowed, but a
    /// present value such as "abc" or 7 rejects the row.
    /// </summary>
    private static ImmutableArray<BriefDecision>? Decisions(JsonElement value) =>
        Rows(
            value,
            row => Text(row, "scope") is { } scope
                   && Text(row, "text") is { } text
                   && Date(row, "date") is { } date
                   && OptionalGuid(row, "id") is var id
                   && OptionalGuid(row, "sprint_id") is var sprint
                   && (!row.TryGetProperty("id", out JsonElement valueId)
                       || valueId.ValueKind == JsonValueKind.Null
                       || id.HasValue)
                   && (!row.TryGetProperty("sprint_id", out JsonElement valueSprint)
                       || valueSprint.ValueKind == JsonValueKind.Null
                       || sprint.HasValue)
                ? new BriefDecision(id, scope, sprint, date, text)
                : null);

    /// <summary>
    /// os and can default to empty strings; the id isn't cross-checked as in Decisions, so a
    /// missing or unparseable id gives a null id instead of rejecting the row.
    /// </summary>
    private static ImmutableArray<BriefMachine>? Machines(JsonElement value) =>
        Rows(
            value,
            row => Text(row, "name") is { } name
                   && OptionalText(row, "os", out string? os)
                   && OptionalText(row, "can", out string? can)
                ? new BriefMachine(OptionalGuid(row, "id"), name, os ?? string.Empty, can ?? string.Empty)
                : null);

    /// <summary>
    /// goal, started_by and dates_changed_by may be absent or null, but any other non-string kind
    /// rejects the row.
    /// </summary>
    private static OpenSprint? OpenSprint(JsonElement row)
    {
        return Id(row, "id") is { } id
               && Int(row, "number") is { } number
               && Date(row, "starts") is { } starts
               && Date(row, "ends") is { } ends
               && Text(row, "time_zone") is { } zone
               && row.TryGetProperty("work_week", out JsonElement week)
               && Texts(week) is { } weekdays
               && OptionalText(row, "goal", out string? goal)
               && OptionalText(row, "started_by", out string? started)
               && OptionalText(row, "dates_changed_by", out string? changed)
            ? new OpenSprint(id, number, goal, starts, ends, zone, weekdays, started, changed)
            : null;
    }

    /// <summary>
    /// AssumeUniversal makes a closed_at timestamp without an offset read as UTC.
    /// </summary>
    private static ClosedSprint? ClosedSprint(JsonElement row)
    {
        return Id(row, "id") is { } id
               && Int(row, "number") is { } number
               && Date(row, "starts") is { } starts
               && Date(row, "ends") is { } ends
               && Text(row, "closed_at") is { } closedText
               && DateTimeOffset.TryParse(closedText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset closedAt)
               && OptionalText(row, "goal", out string? goal)
               && OptionalText(row, "ended_by", out string? ended)
            ? new ClosedSprint(id, number, goal, starts, ends, closedAt, ended)
            : null;
    }

    /// <summary>
    /// agent_ids defaults to empty, but when present must be a string array even for rules that
    /// ignore it. For listed, every id must parse as a GUID or the rule is null.
    /// </summary>
    private static AgentRule? Rule(JsonElement root, string name)
    {

        return root.TryGetProperty(name, out JsonElement value)
               && Object(value)
               && Text(value, "rule") is { } kind
               && (value.TryGetProperty("agent_ids", out JsonElement identifiers) ? Texts(identifiers) : ImmutableArray<string>.Empty) is { } ids
            ? kind switch
            {
                "owners_agents" => AgentRule.OwnersAgents.Instance,
                "listed" => ids.All(id => Guid.TryParse(id, out _)) ? new AgentRule.Listed(ids.Select(Guid.Parse).ToArray().ToImmutableArray()) : null,
                _ => new AgentRule.Unknown(kind)
            }
            : null;
    }

    /// <summary>
    /// A missing property counts as failure, not as an empty list.
    /// </summary>
    private static ImmutableArray<T>? Array<T>(
        JsonElement root,
        string name,
        Func<JsonElement, T?> row)
        where T : class =>
        root.TryGetProperty(name, out JsonElement array) ? Rows(array, row) : null;

    /// <summary>
    /// Each element must be an object that the mapper turns into a non-null item; one bad element
    /// makes the whole array null.
    /// </summary>
    private static ImmutableArray<T>? Rows<T>(JsonElement value, Func<JsonElement, T?> row)
        where T : class
    {
        if (value.ValueKind != JsonValueKind.Array)
            return null;
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>();
        foreach (JsonElement element in value.EnumerateArray())
        {
            if (!Object(element) || row(element) is not { } item)
                return null;
            builder.Add(item);
        }
        return builder.ToImmutable();
    }

    private static bool Object(JsonElement value) => value.ValueKind == JsonValueKind.Object;

    private static string? Text(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns false only when the property holds a kind other than string or null; absent and null
    /// both succeed with text null, so callers can chain it with &amp;&amp; and default afterwards.
    /// </summary>
    private static bool OptionalText(JsonElement row, string name, out string? text)
    {
        text = null;
        if (!row.TryGetProperty(name, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return true;
        if (value.ValueKind != JsonValueKind.String)
            return false;
        text = value.GetString();
        return true;
    }

    /// <summary>
    /// TryGetInt64 fails for fractions or out-of-range numbers, so 1.5 reads as missing.
    /// </summary>
    private static long? Long(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt64(out long result)
            ? result
            : null;

    /// <summary>
    /// A value such as 3000000000 exceeds int range and yields null.
    /// </summary>
    private static int? Int(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out int result)
            ? result
            : null;

    /// <summary>
    /// Only JSON true and false count; the string "true" or 1 gives null.
    /// </summary>
    private static bool? Bool(JsonElement row, string name) =>
        row.TryGetProperty(name, out JsonElement value)
        && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;

    private static Guid? Id(JsonElement row, string name) =>
        Text(row, name) is { } text && Guid.TryParse(text, out Guid result) ? result : null;

    /// <summary>
    /// The kind is checked first because JsonElement.TryGetProperty throws on anything that isn't
    /// an object.
    /// </summary>
    internal static Guid? OptionalGuid(JsonElement row, string name)
    {
        if (row.ValueKind != JsonValueKind.Object)
            return null;
        return Id(row, name);
    }

    /// <summary>
    /// A value with a time part or a single-digit month fails the exact format.
    /// </summary>
    private static DateOnly? Date(JsonElement row, string name) =>
        Text(row, name) is { } text
        && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly result)
            ? result
            : null;
}
