using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The Boundary's one set of <see cref="JsonSerializerOptions"/>: property names as given by
/// their attributes, omitted nulls, relaxed escaping and <em>not</em> indented.
///
/// <b>Not indented is load-bearing, not cosmetic.</b> Hashes computed over the serialized body
/// depend on these exact bytes, so the layout must never be changed "for readability".
///
/// Reading is strict: trailing commas and comments are rejected.
/// </summary>
public static class BoundaryJson
{
    /// <summary>The shared, read-only options.</summary>
    public static JsonSerializerOptions Options { get; } = Create();

    /// <summary>
    /// Built once and frozen, so every writer and reader shares identical settings and none can
    /// alter the wire bytes later.
    /// </summary>
    private static JsonSerializerOptions Create()
    {
        // A null naming policy means each property's JsonPropertyName is the only source of its
        // wire name; a property without one is written under its C# name.
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
        };

        // After this, setting any option throws; populating the resolver here lets the options
        // serialize these types without a caller supplying one.
        options.MakeReadOnly(populateMissingResolver: true);

        return options;
    }
}
