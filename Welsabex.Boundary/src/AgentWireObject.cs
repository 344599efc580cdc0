using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// Reads one wire object, with its position for error messages. There is no CLR type discriminator to dispatch on: the
/// kind is a "kind" property the caller reads and switches on. The reader checks each field's JSON kind itself, so a
/// payload anything but this vocabulary's is a diagnosed protocol exchange: a "MalformedPayload", or an
/// "UnknownVocabulary" naming a kind or value this build has no member for.
/// </summary>
internal readonly struct AgentWireObject
{
    private readonly JsonElement element;

    /// <summary>
    /// Private so that At is the only way in. Every instance wraps an element already checked to be
    /// a JSON object, with Path naming where it sits.
    /// </summary>
    private AgentWireObject(JsonElement element, string path)
    {
        Path = path;
        this.element = element;
    }

    /// <summary>Gets the path, from the payload root, that a defective field is reported against.</summary>
    public string Path { get; }

    /// <summary>
    /// Reads an object root. A payload whose root is not an object is rejected here, the first place the contract's
    /// assumption is checked.
    /// </summary>
    public static AgentWireObject Root(JsonElement element, string path)
    {
        // A root that is an array, a string or any other non-object is reported as
        // MalformedPayload against the given path.
        return At(element, path);
    }

    /// <summary>
    /// Reads this object as whichever kind it claims: the "kind" property's value, and the accessor for the arm, which
    /// carries that arm's own properties. An unknown kind is "AgentWireDefect.UnknownVocabulary", never a kind guessed
    /// close to the right one; kind names are matched ordinally.
    /// </summary>
    public T Sum<T>(params ReadOnlySpan<(string Name, Func<AgentWireObject, T> Read)> cases)
    {
        // A missing, null or non-string "kind" is MalformedPayload, not UnknownVocabulary, and it
        // is raised before any case is tried.
        string kind = String("kind");
        // Cases are tried in order and the first ordinal match wins, so a name listed twice only
        // ever reaches its first reader. An empty case list makes every kind unknown.
        foreach ((string name, Func<AgentWireObject, T> read) in cases)
        {
            if (string.Equals(name, kind, StringComparison.Ordinal))
            {
                return read(this);
            }
        }

        // The defect points at the property itself. With a root path of "payload", a bad kind in
        // the third element of "items" is reported as "payload.items[2].kind".
        throw new AgentWireException(
            AgentWireDefect.UnknownVocabulary,
            Path + ".kind",
            "\"" + kind + "\" is not a kind this build reads.");
    }

    /// <summary>Reads a required string; a missing one is a defective payload.</summary>
    public string String(string key) => Text(key, Required(key, JsonValueKind.String));

    /// <summary>Reads an optional string; an absent or "null" field is <c>null</c>, and defaulting happens where the contract says so, not here.</summary>
    public string? OptionalString(string key) => Optional(key, JsonValueKind.String) is { } value ? Text(key, value) : null;

    /// <summary>Reads a required boolean; one that is not a <see cref="JsonValueKind.True"/> or <see cref="JsonValueKind.False"/> is malformed.</summary>
    public bool Bool(string key) => Required(key).ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        var wrong => throw Malformed(key, $"expected a boolean, got {wrong}"),
    };

    /// <summary>
    /// Reads an optional boolean, where absence and a present value are different facts.
    /// </summary>
    public bool? OptionalBool(string key) => Optional(key) is { } value
        ? value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            var wrong => throw Malformed(key, $"expected a boolean, got {wrong}"),
        }
        : null;

    /// <summary>
    /// Reads an optional flag whose field the producer only ever writes as <see cref="JsonValueKind.True"/> or leaves
    /// absent. A present <see cref="JsonValueKind.False"/> is not a third spelling of absent and is refused as an
    /// illegal combination. <see cref="AgentWireWriter.TrueOrAbsent"/> is what writes one of these fields, and the two
    /// have to agree on the one value the field can hold.
    /// </summary>
    public bool TrueOrAbsent(string key) => OptionalBool(key) switch
    {
        true => true,
        null => false,
        false => throw Illegal("`" + key + "` is true or absent, never false."),
    };

    /// <summary>Reads a required integer within the 32-bit range the wire promises.</summary>
    public int Int(string key) => ReadInt(key, Required(key, JsonValueKind.Number));

    /// <summary>Reads an optional 32-bit integer; absence and "null" are both "not given", never zero.</summary>
    public int? OptionalInt(string key) => Optional(key, JsonValueKind.Number) is { } value ? ReadInt(key, value) : null;

    /// <summary>Reads a required integer in the full 64-bit range — the one field width the wire admits beyond 32 bits.</summary>
    public long Long(string key)
    {
        // TryGetInt64 fails on a fraction or a number past long's range, so 1.5 is malformed and
        // is never rounded or clamped.
        return Required(key, JsonValueKind.Number).TryGetInt64(out long value)
            ? value
            : throw Malformed(key, "expected a 64-bit integer");
    }

    /// <summary>
    /// Reads a required instant. It arrives as a string, because JSON has no instant kind, in the format
    /// "yyyy-MM-ddTHH:mm:ssZ", read with the invariant culture as UTC.
    /// </summary>
    public DateTimeOffset Date(string key)
    {
        // Date and ReadDate parse the same way, and AgentWireWriter.Date writes the same format,
        // so a change to the format has to be made in all three.
        string text = Text(key, Required(key, JsonValueKind.String));
        // The exact format takes whole seconds and a trailing Z, with no fraction and no numeric
        // offset. AssumeUniversal with AdjustToUniversal leaves the result at offset zero.
        return DateTimeOffset.TryParseExact(
            text,
            "yyyy-MM-ddTHH:mm:ssZ",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTimeOffset value)
            ? value
            : throw Malformed(key, "\"" + text + "\" is not an instant in yyyy-MM-ddTHH:mm:ssZ");
    }

    /// <summary>Reads an optional instant in the same format as <see cref="Date"/>.</summary>
    public DateTimeOffset? OptionalDate(string key) => Optional(key, JsonValueKind.String) is { } value
        ? ReadDate(key, value)
        : null;

    /// <summary>
    /// Reads a required enum value. The text is checked against the enum's known wire names before conversion, so a
    /// value this build has no member for is "AgentWireDefect.UnknownVocabulary" rather than a generic converter error.
    /// </summary>
    public TEnum Enum<TEnum>(string key) where TEnum : struct, System.Enum
    {
        return ReadEnum<TEnum>(key, Required(key, JsonValueKind.String));
    }

    /// <summary>
    /// Reads an optional enum value; absent means the producer had nothing to say, same as <see cref="OptionalString"/>.
    /// </summary>
    public TEnum? OptionalEnum<TEnum>(string key) where TEnum : struct, System.Enum =>
        Optional(key, JsonValueKind.String) is { } value ? ReadEnum<TEnum>(key, value) : null;

    /// <summary>Reads a required sub-object as a nested wire object, which owns its own fields and defaults.</summary>
    public T Object<T>(string key, Func<AgentWireObject, T> read) =>
        read(At(Required(key, JsonValueKind.Object), Path + "." + key));

    /// <summary>Reads an optional sub-object; a reference type because absence is a fact of this contract, not null-reference sloppiness.</summary>
    public T? OptionalObject<T>(string key, Func<AgentWireObject, T> read) where T : class =>
        Optional(key, JsonValueKind.Object) is { } value ? read(At(value, Path + "." + key)) : null;

    /// <summary>
    /// Reads a required JSON array as a list, reading each element as its own object. The path a defective element is
    /// reported against carries its index, because of two defective entries in a list with no index the second could
    /// only be told apart by re-reading the whole payload.
    /// </summary>
    public IReadOnlyList<T> List<T>(string key, Func<AgentWireObject, T> read)
    {
        JsonElement array = Required(key, JsonValueKind.Array);
        // Capacity is the exact array length. MoveToImmutable requires Count to equal Capacity,
        // which holds because every element is either added or its read throws and the builder is
        // dropped.
        ImmutableArray<T>.Builder builder = ImmutableArray.CreateBuilder<T>(array.GetArrayLength());
        int index = 0;
        foreach (JsonElement item in array.EnumerateArray())
        {
            // The index counts from zero, so the fourth element of "steps" under "payload" is
            // reported as "payload.steps[3]".
            builder.Add(read(At(item, $"{Path}.{key}[{index}]")));
            index++;
        }

        return builder.MoveToImmutable();
    }

    /// <summary>Reads an optional JSON array; absence stays absence, since an empty default is a decision a caller makes, not the wire.</summary>
    public IReadOnlyList<T>? OptionalList<T>(string key, Func<AgentWireObject, T> read) =>
        Optional(key, JsonValueKind.Array) is not null ? List(key, read) : null;

    /// <summary>Gets the underlying JSON element, for the one reading an arm-specific shape without a generic path for it yet.</summary>
    public JsonElement Element => element;

    /// <summary>
    /// Builds the defect for a combination of fields the contract rules out, reported against this object's path.
    /// </summary>
    public AgentWireException Illegal(string problem) =>
        new(AgentWireDefect.IllegalCombination, Path, problem);

    private static AgentWireObject At(JsonElement element, string path)
    {
        // Every nested read passes through here, so a sub-object or list element that is not an
        // object fails at its own path before its reader runs.
        return element.ValueKind == JsonValueKind.Object
            ? new AgentWireObject(element, path)
            : throw new AgentWireException(
                AgentWireDefect.MalformedPayload,
                path,
                "expected an object, got " + element.ValueKind);
    }

    /// <summary>
    /// Reads a required property; an absent or "null" one is a malformed payload reported against its key's path.
    /// </summary>
    private JsonElement Required(string key, JsonValueKind? kind = null)
    {
        // An absent field and an explicit null both end here as "is required and absent". A
        // present field of the wrong kind has already thrown in Optional with its own message.
        return Optional(key, kind)
                ?? throw Malformed(key, "is required and absent");
    }

    /// <summary>Reads an optional property, treating an absent field and a "null" one the same: nothing was said.</summary>
    private JsonElement? Optional(string key, JsonValueKind? kind = null)
    {
        // Null is folded into absence before the kind check, so a null field never reports a kind
        // mismatch.
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        // With no kind given, any non-null value passes. Bool and OptionalBool rely on this and
        // check True and False themselves.
        return kind is { } expected && value.ValueKind != expected
            ? throw Malformed(key, $"expected {kind}, got {value.ValueKind}")
            : value;
    }

    private string Text(string key, JsonElement value)
    {
        try
        {
            // Callers only pass elements already checked to be strings with null excluded, so the
            // result is not null here.
            return value.GetString()!;
        }
        catch (InvalidOperationException)
        {
            throw Malformed(key, "is a string that is not valid UTF-16");
        }
    }

    private int ReadInt(string key, JsonElement value)
    {
        // TryGetInt32 refuses fractions and anything outside int's range, so 2147483648 or 2.5 is
        // malformed and never truncated.
        return value.TryGetInt32(out int result)
            ? result
            : throw Malformed(key, "expected a 32-bit integer");
    }

    private DateTimeOffset ReadDate(string key, JsonElement value)
    {
        string text = Text(key, value);
        return DateTimeOffset.TryParseExact(
            text,
            "yyyy-MM-ddTHH:mm:ssZ",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out DateTimeOffset result)
            ? result
            : throw Malformed(key, "\"" + text + "\" is not an instant in yyyy-MM-ddTHH:mm:ssZ");
    }

    private TEnum ReadEnum<TEnum>(string key, JsonElement value)
        where TEnum : struct, System.Enum
    {
        string text = Text(key, value);
        // Known wire names are checked first, so an unrecognised value reports UnknownVocabulary
        // at Path.key. Only names in that set reach the serializer.
        return WireEnumConverter<TEnum>.KnownWireNames.Contains(text)
            ? JsonSerializer.Deserialize<TEnum>(value, BoundaryJson.Options)
            : throw new AgentWireException(
                AgentWireDefect.UnknownVocabulary,
                Path + "." + key,
                "\"" + text + "\" is not a " + typeof(TEnum).Name + " this build has a member for.");
    }

    private AgentWireException Malformed(string key, string problem) =>
        new(AgentWireDefect.MalformedPayload, Path + "." + key, problem);
}
