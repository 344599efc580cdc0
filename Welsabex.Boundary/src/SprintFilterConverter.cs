using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// The one way a Brief filter crosses: read from its wire spelling, and
/// written back only when it has one. An unreadable filter is never an input
/// shape; it is what reading an unrecognised spelling yields, and it cannot be
/// written back.
internal sealed class SprintFilterConverter : JsonConverter<SprintFilter>
{
    /// Reads one shape out, WITHOUT keeping the element it read.
    public override SprintFilter Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value and moves the reader past it, even when the shape
        // turns out unreadable. The document is disposed on return, and FromJson's results hold
        // only strings copied out of it.
        using var document = JsonDocument.ParseValue(ref reader);
        return SprintFilter.FromJson(document.RootElement);
    }

    public override void Write(
        Utf8JsonWriter writer,
        SprintFilter value,
        JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        SprintFilterWriter.Write(writer, value);
    }
}

/// The one place a `SprintFilter` leaves this build, so neither `All` nor an
/// unreadable filter ever reaches the wire.
internal static class SprintFilterWriter
{
    /// Refuses `All`, which writes no key, and an unreadable filter, which has
    /// no spelling; writes every other case with the boundary's options. This is
    /// keyed on the VALUE being written rather than on any one caller.
    public static void Write(Utf8JsonWriter writer, SprintFilter value)
    {
        // Both refusals throw before anything is written, so a refused value leaves the writer
        // untouched.
        var filter = value.Match(
            all: () => throw new JsonException(
                $"{nameof(SprintFilter)}.{nameof(SprintFilter.All)} has no wire spelling: a field holding it " +
                $"writes no key, so it must not be written."),
            none: () => value,
            sprint: _ => value,
            unreadable: detail => throw new JsonException(
                $"A sprint pick was unreadable ({detail}) and has no wire spelling, so it must not be sent " +
                $"back. If the Brief wire has changed, read the new shape in {nameof(SprintFilter)}.{nameof(SprintFilter.FromJson)}."));
        // The caller's options are not used, so every path spells a filter the same way.
        JsonSerializer.Serialize(writer, filter, BoundaryJson.Options);
    }
}
