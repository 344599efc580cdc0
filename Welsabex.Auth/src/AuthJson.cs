using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Auth;

/// <summary>The JSON settings every account route is read and written with.</summary>
public static class AuthJson
{
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>
/// Reads an instant written as an ISO 8601 string or as Unix seconds, for
/// <see cref="DateTimeOffset"/> and <see cref="Nullable{DateTimeOffset}"/> alike. A value that
/// cannot be read becomes <see cref="DateTimeOffset.MinValue"/>; a JSON null stays null.
/// </summary>
public sealed class FlexibleInstantConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(DateTimeOffset) || typeToConvert == typeof(DateTimeOffset?);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        typeToConvert == typeof(DateTimeOffset) ? new Instant() : new NullableInstant();

    internal static DateTimeOffset Read(ref Utf8JsonReader reader)
    {
        if (reader.TokenType == JsonTokenType.String
            && DateTimeOffset.TryParse(reader.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed;
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out var seconds)
            && seconds >= -62135596800 && seconds <= 253402300799)
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        // An object or array is skipped whole, so the rest of the document still reads.
        reader.Skip();
        return DateTimeOffset.MinValue;
    }

    private sealed class Instant : JsonConverter<DateTimeOffset>
    {
        public override bool HandleNull => true;

        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? DateTimeOffset.MinValue : FlexibleInstantConverter.Read(ref reader);

        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString("O", CultureInfo.InvariantCulture));
    }

    private sealed class NullableInstant : JsonConverter<DateTimeOffset?>
    {
        public override bool HandleNull => true;

        public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? null : FlexibleInstantConverter.Read(ref reader);

        public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
        {
            if (value is { } instant) writer.WriteStringValue(instant.ToString("O", CultureInfo.InvariantCulture));
            else writer.WriteNullValue();
        }
    }
}
