using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// Wire conversion for <see cref="SyncFreshness"/>. Core encodes the case as a bare
/// string plus a sibling field (<c>{"phase":"upToDate","since":"2026-05-15T14:00:00Z"}</c>);
/// C# models the same fact as a union. The codec lives on the concrete type,
/// so the <see cref="SyncFreshness"/> interface stays closed.
/// </summary>
internal sealed class SyncFreshnessConverter : JsonConverter<SyncFreshness>
{
    // Key names are Core's, taken from the wire vectors in HostWireCodableTests. The phase
    // spellings in the switch are the closed world Core writes; nothing else is conveyed.
    private const string PhaseKey = "phase";
    /// <summary>
    /// Every phase except upToDate is read back with an empty since, so the key only matters for
    /// that case.
    /// </summary>
    private const string SinceKey = "since";
    private const string MessageKey = "message";
    private const string ReasonKey = "reason";

    // A phase that is ABSENT and a phase that is present but `null` are INDISTINGUISHABLE
    // to a converter that declines to handle null (both arrive as `default`), so C# could
    // never raise `Unreadable(missingField)` — its reason exists only for parity with
    // Core's typed `keyNotFound`, and BoundaryReadCoordinator therefore branches on
    // `isIndeterminate` rather than the reason, so nothing in C# keys on it. Owning null
    // reads plus the wrapper is the only way to tell the two apart.
    public override bool HandleNull => true;

    public override SyncFreshness? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // A root that is not an object, including a JSON null reaching here because HandleNull is
        // true, becomes Unreadable with an empty phase rather than an exception, so callers always
        // get a value.
        if (root.ValueKind is not JsonValueKind.Object) { return new SyncFreshness.Unreadable(string.Empty, SyncFreshnessDefect.MalformedPayload); }
        if (!root.TryGetProperty(PhaseKey, out var phaseElement) || phaseElement.ValueKind is not JsonValueKind.String)
        {
            return new SyncFreshness.Unreadable(string.Empty, SyncFreshnessDefect.MalformedPayload);
        }
        // GetString cannot return null for a string element, so the fallback only keeps the type
        // non-nullable.
        var phase = phaseElement.GetString() ?? string.Empty;
        // Phase matching is ordinal and case-sensitive; "UpToDate" falls to UnknownPhase and keeps
        // its spelling for the caller.
        return phase switch
        {
            "upToDate" => ReadUpToDate(root, phase),
            "offlineRetrying" => ReadMessage(root, phase, message => new SyncFreshness.OfflineRetrying(message)),
            "authorizationRejected" => ReadMessage(root, phase, message => new SyncFreshness.AuthorizationRejected(message)),
            "idle" => ReadIdle(root, phase),
            _ => new SyncFreshness.Unreadable(phase, SyncFreshnessDefect.UnknownPhase),
        };
    }

    private static SyncFreshness ReadIdle(JsonElement root, string phase)
    {
        // An absent reason yields Idle(null), but a reason present as null or a non-string is
        // Malformed, so only omission means "no reason".
        var reason = ReadStringIfPresent(root, ReasonKey, out var reasonPresent);
        return reasonPresent && reason is null
            ? new SyncFreshness.Unreadable(phase, SyncFreshnessDefect.MalformedPayload)
            : new SyncFreshness.Idle(reason);
    }

    private static SyncFreshness ReadUpToDate(JsonElement root, string phase)
    {
        if (!root.TryGetProperty(SinceKey, out var sinceElement) || sinceElement.ValueKind is not JsonValueKind.String)
        {
            return new SyncFreshness.Unreadable(phase, SyncFreshnessDefect.MalformedPayload);
        }
        // Any offset is accepted and normalised, so "2026-05-15T16:00:00+02:00" reads as 14:00
        // UTC.
        return sinceElement.TryGetDateTimeOffset(out var since)
            ? new SyncFreshness.UpToDate(since.ToUniversalTime())
            : new SyncFreshness.Unreadable(phase, SyncFreshnessDefect.MalformedPayload);
    }

    private static SyncFreshness ReadMessage(JsonElement root, string phase, Func<string, SyncFreshness> make)
    {
        // A message that is absent, null or not a string all make the phase Unreadable, because
        // both message-bearing cases require one.
        var message = ReadStringIfPresent(root, MessageKey);
        return message is null
            ? new SyncFreshness.Unreadable(phase, SyncFreshnessDefect.MalformedPayload)
            : make(message);
    }

    /// <summary>
    /// `null` is returned when the key is ABSENT *or* present-but-`null` — the caller
    /// treats both the same way. `present` is the out-param that tells them apart, for
    /// the one field where that distinction is meaningful (Core's `reason` is OPTIONAL).
    /// </summary>
    private static string? ReadStringIfPresent(JsonElement root, string key, out bool present)
    {
        present = root.TryGetProperty(key, out var element);
        // A non-string value counts as present, which ReadIdle turns into MalformedPayload.
        return present && element.ValueKind is JsonValueKind.String ? element.GetString() : null;
    }

    private static string? ReadStringIfPresent(JsonElement root, string key) => ReadStringIfPresent(root, key, out _);

    public override void Write(Utf8JsonWriter writer, SyncFreshness value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        // Null is rejected here even though HandleNull is true, because Unreadable cannot be
        // written either.
        ArgumentNullException.ThrowIfNull(value);
        writer.WriteStartObject();
        value.Match<object?>(
            since: since =>
            {
                writer.WriteString(PhaseKey, "upToDate");
                // Whole seconds only: fractional seconds are dropped, so 14:00:00.750 goes out as
                // 14:00:00Z and does not round-trip exactly.
                writer.WriteString(SinceKey, since.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture));
                return null;
            },
            offlineRetrying: message =>
            {
                writer.WriteString(PhaseKey, "offlineRetrying");
                writer.WriteString(MessageKey, message);
                return null;
            },
            authorizationRejected: message =>
            {
                writer.WriteString(PhaseKey, "authorizationRejected");
                writer.WriteString(MessageKey, message);
                return null;
            },
            idle: reason =>
            {
                writer.WriteString(PhaseKey, "idle");
                // Omitting the key for a null reason matches ReadIdle, which would reject an
                // explicit null.
                if (reason is not null) { writer.WriteString(ReasonKey, reason); }
                return null;
            },
            unreadable: (phase, defect) => throw new JsonException(
                $"Sync freshness phase \"{phase}\" is {defect} and has no wire spelling, so it " +
                "must not be sent to the host. If Core has added a phase, add its case here.")
        );
        // Runs after every case but unreadable, closing the object opened above.
        writer.WriteEndObject();
    }
}
