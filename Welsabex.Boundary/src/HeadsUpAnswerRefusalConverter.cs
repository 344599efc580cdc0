/*
 * Converts the refusal union to and from JSON. Read buffers one JSON value into a document, and
 * Classify maps its shape to a case, turning any shape it does not recognise into Unreadable
 * rather than throwing. Write goes through Match, so each case chooses its own output, and an
 * Unreadable value cannot be written.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Reads and writes <c>HeadsUpAnswerRefusal</c> as the JSON the server actually
/// puts on the wire: an object whose one key is the case name,
/// <c>{"notOffered":{}}</c>, <c>{"server":{"code":"…"}}</c>.
/// </summary>
internal sealed class HeadsUpAnswerRefusalConverter : JsonConverter<HeadsUpAnswerRefusal>
{
    public override HeadsUpAnswerRefusal Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, as the serializer expects of Read, and the document
        // is disposed after Classify returns.
        using var document = JsonDocument.ParseValue(ref reader);
        return Classify(document.RootElement);
    }

    public override void Write(
        Utf8JsonWriter writer,
        HeadsUpAnswerRefusal value,
        JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);

        value.Match<object?>(
            notOffered: () =>
            {
                writer.WriteStartObject();
                writer.WriteStartObject("notOffered");
                writer.WriteEndObject();
                writer.WriteEndObject();
                return null;
            },
            server: code =>
            {
                writer.WriteStartObject();
                writer.WriteStartObject("server");
                // A null code leaves the server object empty, so Server(null) writes {"server":{}}
                // and reads back as Server(null).
                if (code is { })
                {
                    writer.WriteString("code", code);
                }

                writer.WriteEndObject();
                writer.WriteEndObject();
                return null;
            },
            unreadable: detail => throw new JsonException(
                $"An error.refusal was unreadable ({detail}) and has no wire spelling, so it " +
                "must not be sent back. If the refusal union has changed, read the new shape " +
                "in HeadsUpAnswerRefusalConverter."));
    }

    private static HeadsUpAnswerRefusal Classify(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new HeadsUpAnswerRefusal.Unreadable(
                $"expected an object, got {root.ValueKind}");
        }

        // Every property is listed, so extra or duplicate keys count against the single-key rule;
        // for example {"server":{},"x":1} gives a count of 2 and is Unreadable.
        var keys = root.EnumerateObject().ToList();
        if (keys.Count != 1)
        {
            return new HeadsUpAnswerRefusal.Unreadable($"expected one case key, got {keys.Count}");
        }

        var key = keys[0].Name;
        var content = keys[0].Value;
        // The case payload must itself be an object; {"notOffered":null} is Unreadable.
        if (content.ValueKind != JsonValueKind.Object)
        {
            return new HeadsUpAnswerRefusal.Unreadable(
                $"`{key}` is a {content.ValueKind}, not an object");
        }

        var fields = content.EnumerateObject().ToList();
        // The notOffered object must be empty, while server may be empty or hold exactly one
        // string code, and any unknown key becomes Unreadable; for example {"server":{"code":"x"}}
        // yields Server("x"), while {"server":{"code":5}} is Unreadable.
        return key switch
        {
            "notOffered" when fields.Count == 0 => HeadsUpAnswerRefusal.NotOffered.Instance,
            "notOffered" => new HeadsUpAnswerRefusal.Unreadable(
                "`notOffered` carries fields"),
            "server" when fields.Count == 0 => new HeadsUpAnswerRefusal.Server(null),
            "server" when fields is [{ Name: "code", Value.ValueKind: JsonValueKind.String } code]
                => new HeadsUpAnswerRefusal.Server(code.Value.GetString()),
            "server" => new HeadsUpAnswerRefusal.Unreadable(
                "`server` carries something other than a string `code`"),
            _ => new HeadsUpAnswerRefusal.Unreadable(
                $"`{key}` is not a refusal this build knows"),
        };
    }
}
