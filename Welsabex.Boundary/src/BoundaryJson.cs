using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// The boundary's wire contract, stated once: the options every packet is encoded or decoded with.
/// </summary>
/// <remarks>
/// Properties keep the packet's own names, written out as attributes on each card type. Absent optionals are omitted on write and
/// decoded as `null`. String escaping is relaxed; trailing commas and comments are not accepted.
/// </remarks>
public static class BoundaryJson
{
    /// <summary>The boundary's own options instance; immutable once provided and safe to share.</summary>
    public static JsonSerializerOptions Options { get; } = Create();

    private static JsonSerializerOptions Create()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = null,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            AllowTrailingCommas = false,
            ReadCommentHandling = JsonCommentHandling.Disallow,
        };

        // Freezes the shared instance so no caller can change the contract;
        // populateMissingResolver installs the default reflection resolver, without which freezing
        // would throw.
        options.MakeReadOnly(populateMissingResolver: true);

        return options;
    }
}
