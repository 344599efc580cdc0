using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// A wire instant: a UTC time to the second, such as <c>2026-06-04T20:31:00Z</c>, or JSON null.
/// Any other text is a malformed reply.
/// </summary>
public sealed class WireDateConverter : JsonConverter<DateTimeOffset?>
{
    private const string Format = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>
    /// With this set, null values also reach Read and Write, so the converter reads and writes JSON
    /// null itself.
    /// </summary>
    public override bool HandleNull => true;

    public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        // Only a string token is parsed. "2026-06-04T20:31:00Z" reads as 20:31 with a zero offset.
        // Fractional seconds or a "+02:00" offset do not match the format and fall through to the
        // throw.
        if (reader.TokenType == JsonTokenType.String
            && DateTimeOffset.TryParseExact(
                reader.GetString(),
                Format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out DateTimeOffset instant))
        {
            return instant;
        }

        // The message names the token type, not the text that was received.
        throw new JsonException($"Expected an instant in {Format}, got {reader.TokenType}.");
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
    {
        if (value is not { } instant)
        {
            writer.WriteNullValue();
            return;
        }

        // The value is converted to UTC before formatting, so 22:31+02:00 is written as 20:31:00Z.
        // Anything below a second is dropped by the format.
        writer.WriteStringValue(instant.ToUniversalTime().ToString(Format, CultureInfo.InvariantCulture));
    }
}
