using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// A sprint filter as the Brief's filter wire carries it: every sprint, no
/// sprint, one sprint by ID, or a shape this build could not read. Reading is
/// lenient, so an older sprint runner survives a newer Brief.
public abstract record SprintFilter
{
    /// <summary>
    /// With the private constructor, this keeps every case nested here, so Match's four arms cover
    /// every filter.
    /// </summary>
    private protected abstract void Seal();

    public abstract T Match<T>(
        Func<T> all,
        Func<T> none,
        Func<string, T> sprint,
        Func<string, T> unreadable);

    private SprintFilter()
    {
    }

    /// Every sprint. It has no wire spelling: a field holding it writes no key.
    public static SprintFilter All { get; } = new SprintFilter.AllCase();

    /// Tasks in no sprint. Its wire form is `{"none":{}}`.
    public static SprintFilter None { get; } = new SprintFilter.NoneCase();

    /// Tasks in the sprint with this ID. Blank or whitespace IDs are not
    /// constructible.
    public static SprintFilter Sprint(string id)
    {
        // Null, empty and whitespace IDs throw here, so a SprintCase built this way always has a
        // usable ID.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return new SprintFilter.SprintCase(id);
    }

    /// A picker entry whose filter this host could not read but still renders.
    /// Every direction refuses it.
    internal static SprintFilter Unreadable(string detail)
        => new SprintFilter.UnreadableCase(detail);

    /// This pick as it crosses INTO the host: `All` goes as no filter at all,
    /// and an unreadable pick has no wire spelling, so a caller checks
    /// `IsUnreadable` before sending.
    internal SprintFilter OnTheWire => Match(
        all: () => (SprintFilter?)null,
        none: () => this,
        sprint: _ => this,
        unreadable: detail => throw new InvalidOperationException(
            $"An unreadable sprint pick ({detail}) has no wire spelling and " +
            "must not be sent to the host."));

    /// Reads one. The spelled shapes come out as themselves; a shape this build
    /// does not spell comes out null.
    public static SprintFilter? Restore(JsonElement element)
    {
        var filter = FromJson(element);
        // An unreadable result is folded to null, so no unreadable filter leaves through this
        // public door.
        return filter is null || filter.IsUnreadable ? null : filter;
    }

    /// Writes this pick back out. An unreadable one cannot be: it has no
    /// spelling to write, so writing one is refused.
    public void Store(Utf8JsonWriter writer) => SprintFilterWriter.Write(writer, this);

    /// A pick this host could not read. It renders, and every direction refuses it.
    internal bool IsUnreadable => this is { } u && u is SprintFilter.UnreadableCase;

    /// The `none` key: an empty object for `None`, absent for a sprint. No
    /// other case has a spelling, so asking for one is refused.
    [JsonInclude, JsonPropertyName("none")]
    internal WireEmptyObject? NoneKey => this switch
    {
        SprintFilter.NoneCase => WireEmptyObject.Instance,
        SprintFilter.SprintCase => null,
        var none => throw new JsonException(
            $"{none} has no wire spelling and must not be written: a field holding {nameof(All)} writes no " +
            "key, and an unreadable pick is never sent."),
    };

    /// <summary>
    /// Unlike NoneKey it never throws: every case but a sprint yields null, and Sprint("s1") yields
    /// `{"id":"s1"}`.
    /// </summary>
    [JsonInclude, JsonPropertyName("sprint")]
    internal WireIdPayload? SprintKey => this is SprintFilter.SprintCase sprint
        ? new WireIdPayload(sprint.Id)
        : null;

    /// The wire spelling in, leniently: an object naming exactly one case key,
    /// `none` with an empty object and `sprint` with one string `id`. A shape
    /// this build does not read, `all` included, comes out unreadable, never as
    /// an exception and never as `All`.
    internal static SprintFilter FromJson(JsonElement element)
    {
        // Each check below returns Unreadable instead of throwing, so one odd filter never fails
        // the whole read. For example, `{"none":null}` stops at the payload check.
        if (element.ValueKind is not JsonValueKind.Object)
            return Unreadable($"expected an object, got {element.ValueKind}");
        var keys = element.EnumerateObject().ToList();
        // Zero keys or two, as in `{"none":{},"sprint":{"id":"s1"}}`, are both unreadable rather
        // than a guess at one case.
        if (keys.Count != 1)
            return Unreadable($"expected one key naming the case, got {keys.Count}");
        var name = keys[0].Name;
        var payload = keys[0].Value;
        if (payload.ValueKind is not JsonValueKind.Object)
            return Unreadable($"`{name}` is a {payload.ValueKind}, not an object");
        var fields = payload.EnumerateObject().ToList();
        return name switch
        {
            "none" when fields.Count is 0 => None,
            "none" => Unreadable("`none` carries fields"),
            "sprint" when fields is [{ Name: "id", Value.ValueKind: JsonValueKind.String } id]
                => SprintFrom(id.Value),
            "sprint" => Unreadable("`sprint` carries something other than one string `id`"),
            "all" => Unreadable($"`all` has no spelling; an absent key is the whole board"),
            _ => Unreadable($"`{name}` is not a sprint filter this build reads"),
        };
    }

    private static SprintFilter SprintFrom(JsonElement id)
    {
        string? text;
        try
        {
            // The kind is already String, so a throw here comes from decoding the text, not from
            // its kind.
            text = id.GetString();
        }
        catch (InvalidOperationException)
        {
            // An id that cannot be decoded leaves the sender with no id to send.
            return Unreadable("a sprint's id is a string that is not valid UTF-16");
        }

        // Mirrors Sprint's guard, so reading never builds a sprint ID that Sprint would refuse.
        return string.IsNullOrWhiteSpace(text) ? Unreadable("a sprint's id is blank") : new SprintFilter.SprintCase(text);
    }

    private sealed record AllCase : SprintFilter
    {
        private protected override void Seal()
        {
        }

        public override T Match<T>(
            Func<T> all,
            Func<T> none,
            Func<string, T> sprint,
            Func<string, T> unreadable) => all();

        /// <summary>
        /// Shown in exception text such as NoneKey's, where `{none}` formats the case.
        /// </summary>
        public override string ToString() => "SprintFilter.All";
    }

    private sealed record NoneCase : SprintFilter
    {
        private protected override void Seal()
        {
        }

        public override T Match<T>(
            Func<T> all,
            Func<T> none,
            Func<string, T> sprint,
            Func<string, T> unreadable) => none();

        public override string ToString() => "SprintFilter.None";
    }

    private sealed record SprintCase(string Id) : SprintFilter
    {
        private protected override void Seal()
        {
        }

        public override T Match<T>(
            Func<T> all,
            Func<T> none,
            Func<string, T> sprint,
            Func<string, T> unreadable) => sprint(Id);

        public override string ToString() => "SprintFilter.Sprint(" + Id + ")";
    }

    /// Compared by reference: two unreadable picks are never the same pick.
    private sealed record UnreadableCase(string Detail) : SprintFilter
    {
        private protected override void Seal()
        {
        }

        /// <summary>
        /// Replaces the record's value equality: two picks with the same Detail are still unequal.
        /// </summary>
        public bool Equals(UnreadableCase? other) => ReferenceEquals(this, other);

        /// <summary>
        /// Identity hash, matching the reference Equals above; it ignores Detail.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override T Match<T>(
            Func<T> all,
            Func<T> none,
            Func<string, T> sprint,
            Func<string, T> unreadable) => unreadable(Detail);

        public override string ToString() => "SprintFilter.Unreadable(" + Detail + ")";
    }
}
