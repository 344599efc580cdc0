using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Welsabex.SharedApi;

/// <summary>
/// What an apply wrote.
/// </summary>
public sealed record BriefWriteResult(Guid? SprintId, int? FactCount = null)
{
    /// <summary>Nothing known.</summary>
    public static BriefWriteResult None { get; } = new(null, null);
}

/// <summary>
/// Canonicalizes a rich string the way the server does: all three line
/// endings become LF, the string is normal under form C, and leading and
/// trailing whitespace is trimmed.
/// </summary>
public static class BriefCanonical
{
    /// <summary>Every line break becomes LF.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static string Lines(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Order matters here. CRLF is replaced first so it becomes a single LF. Replacing lone CR
        // first would turn "a\r\nb" into "a\n\nb".
        return text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
    }

    /// <summary>The full canonical form of a rich string.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public static string Text(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Trimming runs after line endings and NFC are applied, so it works on the same text the
        // result is built from.
        var lines = Lines(text).Normalize(NormalizationForm.FormC);

        // A canonical form never starts or ends with whitespace.
        var scalars = lines.EnumerateRunes().ToList();
        // Trimming walks runes, not chars, so a surrogate pair is never split. It uses
        // IsWhiteSpace below, not string.Trim's set.
        var start = 0;
        var end = scalars.Count;
        while (start < end && IsWhiteSpace(scalars[start].Value))
        {
            start++;
        }
        // Stopping at start means an all-whitespace input yields an empty string.
        while (end > start && IsWhiteSpace(scalars[end - 1].Value))
        {
            end--;
        }
        // The normalized length is an upper bound on the trimmed result.
        var builder = new StringBuilder(lines.Length);
        for (var i = start; i < end; i++)
        {
            builder.Append(scalars[i].ToString());
        }
        return builder.ToString();
    }

    /// <summary>The server's whitespace predicate.</summary>
    public static bool IsWhiteSpace(int scalar) => scalar switch
    {
        >= '\u0009' and <= '\u000d' => true,
        ' ' or '\u0085' or '\u00a0' or '\u1680' => true,
        >= '\u2000' and <= '\u200a' => true,
        '\u2028' or '\u2029' or '\u202f' or '\u205f' or '\u3000' => true,
        _ => false,
    };

    /// <summary>
    /// Every rich string in a section's body, canonicalized — a copy, the
    /// argument is never changed; object members whose string becomes
    /// empty are dropped.
    /// </summary>
    internal static JsonNode Of(JsonNode node) => node switch
    {
        JsonObject obj => new JsonObject(obj
            .Select(pair => KeyValuePair.Create(pair.Key, Of(pair.Value)))
            .Where(pair => pair.Value is not JsonValue value
                || !value.TryGetValue<string>(out var text)
                || text.Length > 0)),
        JsonArray arr => new JsonArray([.. arr.Select(Of)]),
        JsonValue value when value.TryGetValue<string>(out var text) => JsonValue.Create(Text(text)),
        null => null!,
        _ => node.DeepClone(),
    };
}
