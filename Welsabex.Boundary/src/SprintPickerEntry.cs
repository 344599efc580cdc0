using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// One row of the host's filter picker: the filter it applies and the label
/// shown for it. An entry that carries no filter holds an unreadable one.
public sealed record SprintPickerEntry
{
    /// <summary>
    /// Used when the wire omits `filter`, so a missing key reads as unreadable, not as All.
    /// </summary>
    private readonly SprintFilter filter = SprintFilter.Unreadable("the entry carries no filter");

    [JsonPropertyName("filter")]
    [JsonConverter(typeof(SprintFilterConverter))]
    public SprintFilter Filter
    {
        get => filter;
        // A null assigned here becomes unreadable too, so Filter is never null.
        init => filter = value ?? SprintFilter.Unreadable("the entry carries no filter");
    }

    /// The label shown for the entry, verbatim off the Brief's wire.
    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;
}

/// The filter pick and the picker it was chosen from, carried back up with the
/// Brief. Built only through `From`.
public sealed record SprintPickEcho
{
    private SprintPickEcho(SprintFilter pick, IReadOnlyList<SprintPickerEntry> picker)
    {
        Pick = pick;
        Picker = picker;
    }

    public SprintFilter Pick { get; }

    public IReadOnlyList<SprintPickerEntry> Picker { get; }

    /// Copies the host's picker into a new echo. Unreadable picker entries are
    /// dropped because every direction would refuse them, and a missing pick is
    /// echoed as `All`. Returns null while the pick is unreadable or the picker
    /// has not arrived.
    public static SprintPickEcho? From(
        SprintFilter? pick,
        IReadOnlyList<SprintPickerEntry>? picker)
    {
        if (picker is null || pick is { IsUnreadable: true })
            return null;

        var reflected = pick ?? SprintFilter.All;
        var entries = new List<SprintPickerEntry>();
        // Copies into a new list, so later changes to the host's list do not reach the echo.
        entries.AddRange(picker.Where(entry => !entry.Filter.IsUnreadable));
        return new SprintPickEcho(reflected, entries.AsReadOnly());
    }

    /// <summary>
    /// SequenceEqual compares entries in order by value; the record default would compare the lists
    /// by reference.
    /// </summary>
    public bool Equals(SprintPickEcho? other)
        => other is not null && Pick == other.Pick && Picker.SequenceEqual(other.Picker);

    public override int GetHashCode()
        => Picker.Aggregate(Pick.GetHashCode(), (hash, entry) => HashCode.Combine(hash, entry));
}
