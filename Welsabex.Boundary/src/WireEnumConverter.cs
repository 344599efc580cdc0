using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Writes and reads a closed wire enum through its declared wire spelling.
///
/// Every spelling is declared exactly once, on the member itself
/// (<see cref="WireNameAttribute"/>). There is no second table of strings to
/// keep in agreement with the enum: the attribute <i>is</i> the contract, so
/// the wire name cannot drift from the case that carries it.
///
/// Unknown spellings decode to the enum's own `Unknown` member. An enum used
/// on the wire must declare one, so a viewer built before a host learns a new
/// case reads it as `Unknown` rather than failing the whole envelope. A value
/// without a declared spelling is rejected when encoding, because sending a
/// placeholder the host never agreed to would silently change what was said.
/// </summary>
public sealed class WireEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, System.Enum
{
    /// <summary>
    /// Keys compare ordinally, so a spelling that differs only in case from a declared name is
    /// unknown and reads as UnknownValue.
    /// </summary>
    private static readonly Dictionary<string, TEnum> FromWire = new(System.StringComparer.Ordinal);
    private static readonly Dictionary<TEnum, string> ToWire = new();

    /// <summary>The value an unrecognised spelling is read as.</summary>
    private static readonly TEnum UnknownValue;

    /// <summary>Every spelling this build of the viewer can produce and accept.</summary>
    public static IReadOnlyCollection<string> KnownWireNames => FromWire.Keys;

    /// <summary>
    /// Runs once per closed enum type, before the first Read or Write. If it throws, every later
    /// use of this converter for that enum fails with a TypeInitializationException.
    /// </summary>
    static WireEnumConverter()
    {
        foreach (FieldInfo field in typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // Members without a WireNameAttribute are left out of both maps. Reading never yields
            // them, and writing them throws.
            string? name = field.GetCustomAttribute<WireNameAttribute>()?.Name;
            if (name is null)
            {
                continue;
            }

            TEnum value = (TEnum)field.GetValue(null)!;
            // If two members declare the same spelling, the later field wins when decoding, while
            // both members still encode to it.
            FromWire[name] = value;
            // Members that share a numeric value map to a single key, so the last one declared
            // sets the spelling that is sent.
            ToWire[value] = name;
        }

        // The lookup is by member name, not by wire spelling, and is case-sensitive. The `Unknown`
        // member may carry a wire name of its own or none.
        if (!System.Enum.TryParse("Unknown", out UnknownValue))
        {
            throw new System.InvalidOperationException(
                $"{typeof(TEnum).Name} is used on the wire and must declare an `Unknown` member.");
        }
    }

    public override TEnum Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null or a number is rejected outright, not read as UnknownValue. Only a string
        // token can fall back.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException($"Expected a string for {typeof(TEnum).Name}, got {reader.TokenType}.");
        }

        string? wire = reader.GetString();
        // A string that is not a declared spelling, including an empty one, decodes to
        // UnknownValue rather than throwing.
        return wire is not null && FromWire.TryGetValue(wire, out TEnum value)
            ? value
            : UnknownValue;
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
    {
        // This covers `Unknown` as well, unless it declares a spelling: a value that was read back
        // as Unknown cannot be echoed to the host.
        if (!ToWire.TryGetValue(value, out string? wire))
        {
            throw new JsonException(
                $"{typeof(TEnum).Name}.{value} has no wire spelling and must not be sent to the host.");
        }

        writer.WriteStringValue(wire);
    }
}
