using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The wire spelling of a `dropRequest`, classified.
///
/// The wire is internally tagged: `dropRequest.request` is `ask` or `request`, and a request's `dropRequest.state` is
/// `requested`, `declined` or `heldByPerson`. An ask is `state` `asked` with no `then` and no `dueAt`; decoding pins
/// each case closed, because a value the union has no case for has to be preserved as something else rather than read
/// as an invalid document. Such a value becomes <see cref="HeadsUpDropRequest.Unreadable"/>, and writing it back is refused.
/// </summary>
internal sealed class HeadsUpDropRequestConverter : JsonConverter<HeadsUpDropRequest>
{
    /// <summary>The `then` words this build reads. Each maps from one wire spelling.</summary>
    private static readonly IReadOnlyDictionary<string, HeadsUpDropRequestThen> Thens =
        new Dictionary<string, HeadsUpDropRequestThen>(StringComparer.Ordinal)
        {
            ["relegate"] = HeadsUpDropRequestThen.Relegate,
            ["free"] = HeadsUpDropRequestThen.Free,
        };

    /// <summary>
    /// Spelling looks each member up by value with Single, so every member must appear here exactly
    /// once. A second spelling for one state would make writing throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, HeadsUpDropRequestState> States =
        new Dictionary<string, HeadsUpDropRequestState>(StringComparer.Ordinal)
        {
            ["requested"] = HeadsUpDropRequestState.Requested,
            ["declined"] = HeadsUpDropRequestState.Declined,
            ["heldByPerson"] = HeadsUpDropRequestState.HeldByPerson,
        };

    /// <summary>
    /// A detail key is removed from the key set before the shape check, even when its value is
    /// null. Details therefore never make an ask or a request fail SetEquals.
    /// </summary>
    private static readonly IReadOnlySet<string> DetailKeys =
        new HashSet<string>(StringComparer.Ordinal) { "taskTitle", "agentLabel", "reason" };

    private static readonly IReadOnlySet<string> AskKeys =
        new HashSet<string>(StringComparer.Ordinal) { "request", "state" };

    /// <summary>
    /// These are compared with SetEquals, so a missing key or an extra one makes the value
    /// Unreadable rather than being ignored.
    /// </summary>
    private static readonly IReadOnlySet<string> RequestKeys =
        new HashSet<string>(StringComparer.Ordinal) { "request", "state", "then", "dueAt" };

    public override HeadsUpDropRequest Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader ends past it even when the result is
        // Unreadable, and the surrounding document keeps loading.
        using var document = JsonDocument.ParseValue(ref reader);
        return Classify(document.RootElement);
    }

    public override void Write(Utf8JsonWriter writer, HeadsUpDropRequest value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);

        // Each wire property has an explicit JsonPropertyName, so the option's naming policy does
        // not rename it. WhenWritingNull drops the missing details, and an ask's `then` and
        // `dueAt`.
        JsonSerializer.Serialize(writer, Spelled(value), options);
    }

    /// <summary>The wire spelling of a typed value, which is what <c>Write</c> serializes.</summary>
    /// <param name="value">Never <see langword="null"/>.</param>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
    /// <exception cref="JsonException">
    /// <paramref name="value"/> is <see cref="HeadsUpDropRequest.Unreadable"/>, which by definition has no wire spelling.
    /// </exception>
    internal static HeadsUpDropRequestWire Spelled(HeadsUpDropRequest value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var details = value.Details;
        return value.Match(
            request => new HeadsUpDropRequestWire(
                TaskTitle: details?.TaskTitle,
                AgentLabel: details?.AgentLabel,
                DueAt: request.DueAt.ToUniversalTime().ToString(
                    "yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture),
                Reason: details?.Reason?.Wire,
                Request: "request",
                State: Spelling(States, request.State),
                Then: Spelling(Thens, request.Then)),
            () => new HeadsUpDropRequestWire(
                TaskTitle: details?.TaskTitle,
                AgentLabel: details?.AgentLabel,
                DueAt: null,
                Reason: details?.Reason?.Wire,
                Request: "ask",
                State: "asked",
                Then: null),
            detail => throw new JsonException(
                "A dropRequest was unreadable (" + detail + ") and has no wire spelling, so it must not be sent back. " +
                "If the Brief wire has changed, read the new shape in HeadsUpDropRequestConverter."));
    }

    /// <summary>The wire word for a typed member, taken from the table the reading went in on.</summary>
    private static string Spelling<TEnum>(IReadOnlyDictionary<string, TEnum> table, TEnum member)
        where TEnum : struct, Enum
        => table.Single(entry => EqualityComparer<TEnum>.Default.Equals(entry.Value, member)).Key;

    /// <summary>
    /// A wrong shape never throws here. Each mismatch becomes Unreadable, with a message naming the
    /// rule it broke.
    /// </summary>
    private static HeadsUpDropRequest Classify(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new HeadsUpDropRequest.Unreadable($"expected an object, got {root.ValueKind}");
        }

        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var field in root.EnumerateObject())
        {
            // JsonDocument keeps both copies of a repeated property. Keeping either copy would
            // change what gets written back, so the value is refused.
            if (!fields.TryAdd(field.Name, field.Value))
            {
                return new HeadsUpDropRequest.Unreadable($"duplicate key `{field.Name}`");
            }
        }

        // Details are checked before the type, so a bad detail makes even a well-formed ask
        // unreadable.
        if (!ReadDetails(fields, out var details))
        {
            return new HeadsUpDropRequest.Unreadable(
                "a drop request's details are `taskTitle` and `agentLabel` together, each text, with `reason` text and only beside them");
        }

        var keys = fields.Keys.Where(key => !DetailKeys.Contains(key)).ToHashSet(StringComparer.Ordinal); // Details' keys belong to it, not to the type.
        var request = Text(fields, "request");
        var state = Text(fields, "state");

        // For example, request `ask`, state `asked`, plus taskTitle and agentLabel leaves the keys
        // {request, state} and reads as Ask. Adding `then` makes it Unreadable.
        HeadsUpDropRequest typed = request switch
        {
            "ask" when keys.SetEquals(AskKeys) && state == "asked"
                => HeadsUpDropRequest.Ask.Instance,
            "ask" =>
                new HeadsUpDropRequest.Unreadable("an ask is `asked`, with no `then` and no `dueAt`"),

            "request"
                when keys.SetEquals(RequestKeys)
                && Text(fields, "then") is { } then
                && Thens.TryGetValue(then, out var readThen)
                && state is { } readState
                && States.TryGetValue(readState, out var readRequestState)
                && Date(fields, "dueAt") is { } dueAt
                => new HeadsUpDropRequest.Request(readThen, readRequestState, dueAt),
            "request" =>
                new HeadsUpDropRequest.Unreadable(
                    "a request carries `then`, `dueAt` and a request's `state`, each one this build names, and nothing else"),

            var spelling => new HeadsUpDropRequest.Unreadable($"`{spelling}` is not a drop request this build reads"),
        };

        // An Unreadable value never carries details. Details are attached only to a case that was
        // read.
        return typed is not HeadsUpDropRequest.Unreadable && details is not null
            ? typed with { Details = details }
            : typed;
    }

    /// <summary>The details keys beside a drop request: the task's title, the agent's label and an optional reason.</summary>
    /// <returns>
    /// <see langword="false"/> when a detail is present as anything but a string, or when the title and the label are
    /// not both there.
    /// </returns>
    private static bool ReadDetails(
        IReadOnlyDictionary<string, JsonElement> fields,
        out HeadsUpDropRequestDetails? details)
    {
        details = null;

        // `null` is the absent case, so it is not here.
        var present = DetailKeys.Where(key => fields.TryGetValue(key, out var field)
            && field.ValueKind != JsonValueKind.Null).ToList();
        // All three detail keys may be absent together.
        if (present.Count == 0)
        {
            return true;
        }

        // Reason is included in present, so a non-string reason fails here even when the title and
        // the label are text.
        if (present.Any(key => Text(fields, key) is null))
        {
            return false;
        }

        // A reason on its own, or a title without a label, fails here.
        if (Text(fields, "taskTitle") is not { } taskTitle
            || Text(fields, "agentLabel") is not { } agentLabel)
        {
            return false;
        }

        var reason = Text(fields, "reason") is { } wire ? new HeadsUpDropRequestReason(wire) : null;
        details = new HeadsUpDropRequestDetails(taskTitle, agentLabel, reason);
        return true;
    }

    private static string? Text(IReadOnlyDictionary<string, JsonElement> fields, string key)
    {
        // A missing key, a JSON null and a number all come back as null. Callers treat that as
        // absent or as a wrong shape.
        if (!fields.TryGetValue(key, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        // A failure to decode the text also becomes null, so the caller reports Unreadable instead
        // of throwing.
        try
        {
            return value.GetString();
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// A UTC instant to the second, such as <c>2026-06-04T20:31:00Z</c>.
    /// </summary>
    private static DateTimeOffset? Date(IReadOnlyDictionary<string, JsonElement> fields, string key)
        => Text(fields, key) is { } text
            && DateTimeOffset.TryParseExact(
                text,
                "yyyy-MM-ddTHH:mm:ssZ",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed)
            ? parsed
            : null;
}
