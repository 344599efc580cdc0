using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>One proposal shown on the Heads-Up card: the change, its spoken form and its display text.</summary>
public sealed record HeadsUpProposalRun
{
    [JsonPropertyName("change")] public HeadsUpProposalChange Change { get; init; }
    [JsonPropertyName("spoken")] public string Spoken { get; init; } = string.Empty;
    [JsonPropertyName("text")] public string Text { get; init; } = string.Empty;
}

/// <summary>Durable handle to a Heads-Up item.</summary>
public sealed record HeadsUpRefId
{
    /// <summary>
    /// "_0" is the wire name and must not change; renaming it breaks existing payloads.
    /// </summary>
    [JsonPropertyName("_0")] public string Value { get; init; } = string.Empty;
}

/// <summary>An inline sentence made of bold/plain runs; <see cref="PlainText"/> is its plain text.</summary>
public sealed record HeadsUpSentence
{
    /// <summary>
    /// Nothing here derives PlainText from Runs, so whoever builds a sentence must keep the two in
    /// step.
    /// </summary>
    [JsonPropertyName("plainText")] public string PlainText { get; init; } = string.Empty;
    [JsonPropertyName("runs")] public IReadOnlyList<HeadsUpRun> Runs { get; init; } = [];
}

/// <summary>One segment of a <see cref="HeadsUpSentence"/>: optionally bold (<see cref="Strong"/>) with its literal text.</summary>
public sealed record HeadsUpRun
{
    [JsonPropertyName("strong")] public bool Strong { get; init; }
    [JsonPropertyName("text")] public string Text { get; init; } = string.Empty;
}

/// <summary>A selectable kind: its <see cref="Id"/> and its display <see cref="Title"/>.</summary>
public sealed record HeadsUpKindOption
{
    [JsonPropertyName("id")] public HeadsUpItemKind Id { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}

/// <summary>What "drop a note" asks for: a note to file, a question back, or a dictation that couldn't be read.</summary>
[JsonConverter(typeof(HeadsUpDropRequestConverter))]
public abstract record HeadsUpDropRequest
{
    /// <summary>
    /// JSON for every case goes through HeadsUpDropRequestConverter, so the converter, not property
    /// attributes, decides how Details is read and written.
    /// </summary>
    public HeadsUpDropRequestDetails Details { get; init; }

    private protected abstract void Seal();

    /// <summary>
    /// Each case calls exactly one of the three callbacks and returns its result. Ask passes no
    /// payload, and Unreadable passes only its Detail.
    /// </summary>
    public abstract T Match<T>(
        System.Func<Request, T> request,
        System.Func<T> ask,
        System.Func<string, T> unreadable);

    /// <summary>A note to file, with its <paramref name="Then"/>, <paramref name="State"/> and <paramref name="DueAt"/>.</summary>
    public sealed record Request(HeadsUpDropRequestThen Then, HeadsUpDropRequestState State, System.DateTimeOffset DueAt)
        : HeadsUpDropRequest
    {
        private protected override void Seal()
        {
        }

        /// <inheritdoc />
        public override T Match<T>(
            System.Func<Request, T> request,
            System.Func<T> ask,
            System.Func<string, T> unreadable) => request(this);
    }

    /// <summary>A question back to the user.</summary>
    public sealed record Ask : HeadsUpDropRequest
    {
        /// <summary>
        /// This shared instance carries the default Details.
        /// </summary>
        public static Ask Instance { get; } = new();

        private protected override void Seal()
        {
        }

        /// <inheritdoc />
        public override T Match<T>(System.Func<Request, T> request, System.Func<T> ask, System.Func<string, T> unreadable) => ask();
    }

    /// <summary>A dictation that couldn't be turned into a note, with its <paramref name="Detail"/>.</summary>
    public sealed record Unreadable(string Detail) : HeadsUpDropRequest
    {
        private protected override void Seal()
        {
        }

        /// <inheritdoc />
        public override T Match<T>(
            System.Func<Request, T> request,
            System.Func<T> ask,
            System.Func<string, T> unreadable) => unreadable(Detail);
    }

    /// <summary>
    /// The private constructor means only the nested records can derive from this type. That keeps
    /// Match exhaustive: every instance is a Request, Ask or Unreadable.
    /// </summary>
    private HeadsUpDropRequest()
    {
    }
}
