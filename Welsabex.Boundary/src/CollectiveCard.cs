using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

// One teammate and their responsibility in the collective. It has two states,
// which nothing here folds into one: another teammate's responsibility can be
// illegible to us, and that does not mean they hold nothing.
[JsonConverter(typeof(CollectiveCardConverter))]
public abstract record CollectiveCard
{
    public abstract T Match<T>(Func<Readable, T> readable, Func<CollectiveCardDefect, T> unreadable);

    /// <summary>
    /// The private constructor means only the two nested records can derive, so Match always covers
    /// every case.
    /// </summary>
    private CollectiveCard() { }

    public sealed record Readable : CollectiveCard
    {
        public const string AvailableLabel = "Available";

        private Readable(
            string label,
            CollectiveCardAction? action,
            string? ownerUserId,
            bool isContextOnly,
            bool? mayEdit,
            string? creatorUserId)
        {
            Label = label;
            Action = action;
            OwnerUserId = ownerUserId;
            IsContextOnly = isContextOnly;
            MayEdit = mayEdit;
            CreatorUserId = creatorUserId;
        }

        public string Label { get; }
        public CollectiveCardAction? Action { get; }
        public string? OwnerUserId { get; }
        public bool IsContextOnly { get; }

        // "Written by somebody else" rather than "held by somebody else":
        // a context-only card is not held by anyone, and is nevertheless somebody
        // else's card.
        public bool IsTeammateOwned => OwnerUserId is not null || IsContextOnly;

        public bool? MayEdit { get; }
        public string? CreatorUserId { get; }

        // Refuses a card with no label, a context card that carries an action,
        // an owner or an edit right, and a card held by someone that offers to be taken.
        public static Readable? TryCreate(
            string label,
            CollectiveCardAction? action,
            string? ownerUserId,
            bool isContextOnly,
            bool? mayEdit = default,
            string? creatorUserId = default)
        {
            if (string.IsNullOrWhiteSpace(label)) return null;
            if (isContextOnly && action is not null) return null;
            if (isContextOnly && ownerUserId is not null) return null;
            // A held card may still offer Release; only Take is refused.
            if (ownerUserId is not null && action == CollectiveCardAction.Take) return null;
            if (isContextOnly && mayEdit is true) return null;
            return new Readable(label, action, ownerUserId, isContextOnly, mayEdit, creatorUserId);
        }

        public override T Match<T>(Func<Readable, T> readable, Func<CollectiveCardDefect, T> unreadable)
        {
            ArgumentNullException.ThrowIfNull(readable);
            return readable(this);
        }

        // Returns a copy whose owner reads by name rather than by identity.
        // OwnerUserId is still what decides *what* this is -- a behaviour or a
        // claim -- and swapping it out would change the card's meaning.
        public Readable ResolvingOwnerName(string? displayName)
        {
            // A card nobody holds, or a blank name, returns this same instance unchanged.
            if (OwnerUserId is null || string.IsNullOrWhiteSpace(displayName)) return this;
            return new Readable(displayName.Trim(), Action, OwnerUserId, IsContextOnly, MayEdit, CreatorUserId);
        }

        // The claim is who wrote it, not who holds it. A card nobody holds has no
        // holder to name; a card that is somebody else's does not need to be told
        // whose it is, because it reads as a responsibility of theirs already.
        public string? CreatorLine(Func<string?, string?> name)
        {
            ArgumentNullException.ThrowIfNull(name);
            // Only a free card labelled exactly "Available" that names a creator yields a line. A
            // claimed or context card, or a label resolved to a name, yields null, as does a name
            // that resolves to blank.
            if (OwnerUserId is not null || IsContextOnly || Label != AvailableLabel || CreatorUserId is null) return null;
            var resolved = name(CreatorUserId)?.Trim();
            return string.IsNullOrEmpty(resolved) ? null : $"Created by {resolved}";
        }
    }

    public sealed record Unreadable(CollectiveCardDefect Defect) : CollectiveCard
    {
        public override T Match<T>(Func<Readable, T> readable, Func<CollectiveCardDefect, T> unreadable)
        {
            ArgumentNullException.ThrowIfNull(unreadable);
            return unreadable(Defect);
        }
    }

    // An unreadable card offers nothing to take or release.
    public bool MayTake => Match(card => card.Action == CollectiveCardAction.Take, _ => false);
    public bool MayRelease => Match(card => card.Action == CollectiveCardAction.Release, _ => false);

    public bool MayBeMoved => Match(card => !card.IsContextOnly, _ => false);

    // Context-only cards are teammate-owned; the host exposes no edit for them.
    public bool MayBeEdited => Match(card => !card.IsContextOnly && !card.IsOwnerOnly, _ => false);

    /// <summary>
    /// A null MayEdit is treated as editable; only an explicit false makes the card owner-only.
    /// </summary>
    public bool IsOwnerOnly => Match(card => !card.IsContextOnly && card.MayEdit == false, _ => false);
    public string? Label => Match(card => (string?)card.Label, _ => null);
}

internal sealed class CollectiveCardConverter : JsonConverter<CollectiveCard>
{
    public override CollectiveCard Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, so the reader ends past it even when an early
        // return below hands back an Unreadable card instead of throwing.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        if (!TryReadString(root, "label", out var label)) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        if (!TryReadString(root, "ownerUserID", out var ownerUserId) || (ownerUserId is not null && !IsUuid(ownerUserId))) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        if (!TryReadBool(root, "isContextOnly", out var isContextOnly)) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        if (!TryReadBool(root, "mayEdit", out var mayEdit)) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        if (!TryReadString(root, "creatorUserID", out var creatorUserId) || (creatorUserId is not null && !IsUuid(creatorUserId))) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
        CollectiveCardAction? action = null;
        if (root.TryGetProperty("action", out var actionValue))
        {
            if (actionValue.ValueKind != JsonValueKind.String) return new CollectiveCard.Unreadable(CollectiveCardDefect.MalformedPayload);
            action = JsonSerializer.Deserialize<CollectiveCardAction>(actionValue.GetRawText(), options);
            // An action spelled in a way the options map to Unknown is kept apart from a malformed
            // payload. It is checked after every other field, so a malformed field elsewhere wins.
            if (action == CollectiveCardAction.Unknown) return new CollectiveCard.Unreadable(CollectiveCardDefect.UnknownVocabulary);
        }
        // An absent label becomes "", which TryCreate refuses, so it is reported as
        // IllegalCombination rather than MalformedPayload. An absent isContextOnly counts as
        // false.
        return CollectiveCard.Readable.TryCreate(label ?? "", action, ownerUserId, isContextOnly ?? false, mayEdit, creatorUserId) is { } readable
            ? readable
            : new CollectiveCard.Unreadable(CollectiveCardDefect.IllegalCombination);
    }

    // A reference is accepted only in its full, hyphenated 36-character form.
    internal static bool IsUuid(string value) => value.Length == 36 && value
        .Select((character, index) => index is 8 or 13 or 18 or 23
            ? character == '-'
            : char.IsAsciiHexDigit(character))
        .All(ok => ok);

    private static bool TryReadString(JsonElement root, string key, out string? value)
    {
        value = null;
        // A missing key succeeds with null, but an explicit JSON null or a non-string fails, so
        // "label": null is malformed while an absent label is not.
        return !root.TryGetProperty(key, out var element) || element.ValueKind == JsonValueKind.String && (value = element.GetString()) is not null;
    }

    private static bool TryReadBool(JsonElement root, string key, out bool? value)
    {
        value = null;
        // The assignment inside the condition only captures the value; a bool? holding true or
        // false is never null, so any JSON true or false succeeds.
        return !root.TryGetProperty(key, out var element) || element.ValueKind is JsonValueKind.True or JsonValueKind.False
            && (value = element.ValueKind == JsonValueKind.True) is not null;
    }

    public override void Write(Utf8JsonWriter writer, CollectiveCard value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);
        value.Match(card =>
        {
            writer.WriteStartObject();
            writer.WriteString("label", card.Label);
            if (card.Action is { } action)
            {
                writer.WritePropertyName("action");
                JsonSerializer.Serialize(writer, action, options);
            }
            if (card.OwnerUserId is { } owner) writer.WriteString("ownerUserID", owner);
            writer.WriteBoolean("isContextOnly", card.IsContextOnly);
            if (card.MayEdit is { } mayEdit) writer.WriteBoolean("mayEdit", mayEdit);
            if (card.CreatorUserId is { } creator) writer.WriteString("creatorUserID", creator);
            // This is derived from the owner and context flag, and Read never takes it back in.
            writer.WriteBoolean("isTeammateOwned", card.IsTeammateOwned);
            writer.WriteEndObject();
            // The value is discarded; it exists only because Match must return a T.
            return default(object?);
        }, defect => throw new JsonException(
            $"A card's responsibility was {defect} and has no wire spelling, so it must not be " +
            "sent to the host. If Core has changed the shape, add its case here."));
    }
}
