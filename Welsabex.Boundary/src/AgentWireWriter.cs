using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// Writes one wire object's fields, the counterpart of <see cref="AgentWireObject"/>: optional values are left off
/// rather than written as "null", which is what the reader reads as absent.
/// </summary>
internal static class AgentWireWriter
{
    /// <summary>Writes the "kind" property every sum arm carries: this shape's name as its wire kind.</summary>
    public static void Kind(Utf8JsonWriter writer, string kind) => writer.WriteString("kind", kind);

    /// <summary>Writes an optional string, leaving the property off rather than writing "null": absence is what the reader defaults.</summary>
    public static void OptionalString(Utf8JsonWriter writer, string key, string? value)
    {
        // Null is left off, but an empty string is still written and reads back as an empty
        // string, not as absent.
        if (value is not null)
        {
            writer.WriteString(key, value);
        }
    }

    /// <summary>
    /// Writes an optional boolean, leaving it off when it has no value, so absence means "not known yet".
    /// </summary>
    public static void OptionalBool(Utf8JsonWriter writer, string key, bool? value)
    {
        if (value is { } flag)
        {
            writer.WriteBoolean(key, flag);
        }
    }

    /// <summary>
    /// Writes a flag whose only two spellings are present-and-true and absent: the reader reads absence as false and
    /// refuses a present false, so writing the absent spelling for false is what keeps that refusal from ever firing on
    /// a payload this build wrote itself.
    /// </summary>
    public static void TrueOrAbsent(Utf8JsonWriter writer, string key, bool flag)
    {
        // False writes nothing. AgentWireObject.TrueOrAbsent refuses a present false as
        // IllegalCombination, so this must never write false.
        if (flag)
        {
            writer.WriteBoolean(key, true);
        }
    }

    /// <summary>Writes an optional 32-bit integer, leaving it off when there is nothing to say.</summary>
    public static void OptionalInt(Utf8JsonWriter writer, string key, int? value)
    {
        if (value is { } number)
        {
            writer.WriteNumber(key, number);
        }
    }

    /// <summary>
    /// Writes an instant as UTC in the wire's own format, "yyyy-MM-ddTHH:mm:ssZ", with the invariant culture; the
    /// reader parses the same format.
    /// </summary>
    public static void Date(Utf8JsonWriter writer, string key, DateTimeOffset value)
    {
        // The value is converted to UTC first so that the trailing Z holds. Fractions of a second
        // are not written, so a value read back equals the input truncated to whole seconds.
        writer.WriteString(key, value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes an optional instant, leaving it off when there is no instant to say.
    /// </summary>
    public static void OptionalDate(Utf8JsonWriter writer, string key, DateTimeOffset? value)
    {
        if (value is not null)
        {
            Date(writer, key, value.Value);
        }
    }

    /// <summary>
    /// Writes an enum-valued field through the boundary's serializer options, which give it its wire name.
    /// </summary>
    public static void Enum<TEnum>(Utf8JsonWriter writer, string key, TEnum value)
        where TEnum : struct, System.Enum
    {
        // The name must be written before the serializer writes the value. Serialize writes
        // exactly that one value through the converter in BoundaryJson.Options.
        writer.WritePropertyName(key);
        JsonSerializer.Serialize(writer, value, BoundaryJson.Options);
    }

    /// <summary>Writes an optional enum-valued field, leaving it off rather than writing a name that was never said.</summary>
    public static void OptionalEnum<TEnum>(Utf8JsonWriter writer, string key, TEnum? value)
        where TEnum : struct, System.Enum
    {
        if (value is { } member)
        {
            Enum(writer, key, member);
        }
    }

    /// <summary>Writes a sub-object field as a nested wire object.</summary>
    public static void Object<T>(Utf8JsonWriter writer, string key, T value, Action<Utf8JsonWriter, T> write)
    {
        // write must emit exactly one JSON value after this name, and AgentWireObject reads it
        // back only if that value is an object.
        writer.WritePropertyName(key);
        write(writer, value);
    }

    /// <summary>Writes an optional sub-object field, leaving it off when the producer had nothing to say.</summary>
    public static void OptionalObject<T>(Utf8JsonWriter writer, string key, T? value, Action<Utf8JsonWriter, T> write)
        where T : class
    {
        if (value is not null)
        {
            Object(writer, key, value, write);
        }
    }

    /// <summary>Writes an optional list as a JSON array, leaving the property off when it is absent rather than writing "[]".</summary>
    public static void OptionalList<T>(Utf8JsonWriter writer, string key, IReadOnlyList<T>? items, Action<Utf8JsonWriter, T> write)
    {
        if (items is not null)
        {
            List(writer, key, items, write);
        }
    }

    /// <summary>Writes a list as a JSON array, one element per item, in order.</summary>
    public static void List<T>(Utf8JsonWriter writer, string key, IReadOnlyList<T> items, Action<Utf8JsonWriter, T> write)
    {
        // An empty list writes "[]". Only OptionalList leaves the property off, and only when the
        // list is null.
        writer.WriteStartArray(key);
        foreach (T item in items)
        {
            write(writer, item);
        }

        writer.WriteEndArray();
    }
}
