/*
 * Defines the JSON shapes for the list of things a viewer is waiting on: a HeadsUpWaitingOn holds
 * the items, the kind options and who the viewer is. Each HeadsUpItem carries its text, a numeric
 * impact, a kind, a sentence split into runs, and references to related records. Optional
 * properties default to empty strings or empty lists rather than null when the JSON leaves them
 * out.
 */
using System.Text.Json.Serialization;
using Welsabex.Boundary.Wire;

namespace Welsabex.Boundary;

/// <summary>What the viewer is currently waiting on, across surfaces.</summary>
public sealed record HeadsUpWaitingOn
{
    [JsonPropertyName("items")]
    public IReadOnlyList<HeadsUpItem> Items { get; init; } = Array.Empty<HeadsUpItem>();

    [JsonPropertyName("kindOptions")]
    public IReadOnlyList<HeadsUpKindOption> KindOptions { get; init; } = Array.Empty<HeadsUpKindOption>();

    /// <summary>
    /// Because this is marked required, System.Text.Json rejects a payload that lacks "resolvedBy".
    /// </summary>
    [JsonPropertyName("resolvedBy")]
    public required ViewerResolution ResolvedBy { get; init; }

    [JsonPropertyName("viewer")]
    public PersonReference Viewer { get; init; } = new();
}

public sealed record HeadsUpItem
{
    [JsonPropertyName("accessibilityText")]
    public string AccessibilityText { get; init; } = string.Empty;

    [JsonPropertyName("detail")]
    public required string Detail { get; init; }

    [JsonPropertyName("detailPrompt")]
    public required string DetailPrompt { get; init; }

    /// <summary>
    /// Required on input, but no range is checked here.
    /// </summary>
    [JsonPropertyName("impact")]
    public required int Impact { get; init; }

    [JsonPropertyName("kind")]
    public required HeadsUpItemKind Kind { get; init; }

    [JsonPropertyName("metaFragments")]
    public IReadOnlyList<string> MetaFragments { get; init; } = Array.Empty<string>();

    [JsonPropertyName("ref")]
    public HeadsUpRef Ref { get; init; } = new();

    [JsonPropertyName("sentence")]
    public HeadsUpSentence Sentence { get; init; } = new();

    /// <summary>
    /// Stays null when the key is absent. When present, the value is read and written through
    /// WireDateConverter rather than the default date handling.
    /// </summary>
    [JsonPropertyName("waitingSince")]
    [JsonConverter(typeof(WireDateConverter))]
    public DateTimeOffset? WaitingSince { get; init; }
}

public sealed record HeadsUpRef
{
    [JsonPropertyName("assumption")]
    public HeadsUpRefId? Assumption { get; init; }

    [JsonPropertyName("blocker")]
    public HeadsUpRefId? Blocker { get; init; }

    [JsonPropertyName("challengeResponse")]
    public HeadsUpRefId? ChallengeResponse { get; init; }
}

public sealed record HeadsUpRefId
{
    /// <summary>
    /// The single id string travels under the key "_0", not "value".
    /// </summary>
    [JsonPropertyName("_0")]
    public string Value { get; init; } = string.Empty;
}

public sealed record HeadsUpSentence
{
    [JsonPropertyName("plainText")]
    public string PlainText { get; init; } = string.Empty;

    [JsonPropertyName("runs")]
    public IReadOnlyList<HeadsUpRun> Runs { get; init; } = Array.Empty<HeadsUpRun>();
}

public sealed record HeadsUpRun
{
    [JsonPropertyName("strong")]
    public bool Strong { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;
}

public sealed record HeadsUpKindOption
{
    /// <summary>
    /// Uses the same kind type as HeadsUpItem.Kind, so an option can be compared directly with an
    /// item's kind.
    /// </summary>
    [JsonPropertyName("id")]
    public required HeadsUpItemKind Id { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; } = string.Empty;
}
