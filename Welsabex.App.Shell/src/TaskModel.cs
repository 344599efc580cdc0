using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// Flattens a boundary BlockerKindOption into plain data for the shell, keeping its Id as Kind.
/// </summary>
public sealed record BlockerKindChoice(
    BlockerKind Kind,
    string Title,
    bool TakesWhat)
{
    public static BlockerKindChoice From(BlockerKindOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        return new BlockerKindChoice(option.Id, option.Title, option.TakesWhat);
    }
}

/// <summary>
/// Plain-data view of one person, ready for the shell's pickers and meta
/// lines. Folding a <see cref="PersonReference"/> into this keeps the
/// composition UI working from the same shape everywhere it names a person.
/// </summary>
public sealed record PersonPresentation(string Id, string Name)
{
    public static PersonPresentation From(PersonReference person)
    {
        ArgumentNullException.ThrowIfNull(person);
        return new PersonPresentation(person.Id, person.DisplayName);
    }
}

/// <summary>
/// Plain-data view of one assumption bound to an assignment. A closed
/// assumption keeps its state, visibly, rather than vanishing - closure is a
/// fact, not a deletion.
/// </summary>
public sealed record AssumptionPresentation(
    string Id,
    string Title,
    string State,
    string? LeaderName)
{
    public static AssumptionPresentation From(AssumptionRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row with no person gives a null LeaderName, which MetaLine treats as no leader.
        return new AssumptionPresentation(row.Id, row.Title, row.State, row.Person?.DisplayName);
    }

    /// <summary>The supporting line: who it is with, and where it stands.</summary>
    public static string MetaLine(AssumptionPresentation assumption)
    {
        ArgumentNullException.ThrowIfNull(assumption);
        // A null or empty leader name drops the separator and shows the state alone. Otherwise the
        // line reads "<leader> · <state>".
        return string.IsNullOrEmpty(assumption.LeaderName)
            ? assumption.State
            : $"{assumption.LeaderName} · {assumption.State}";
    }
}

/// <summary>
/// One task the uploaded content links to. Raw task payloads stay in the data
/// boundary; the shell only gets titles, short summaries, and private markers.
/// </summary>
public sealed record RelatedTaskPresentation(string Id, string Title)
{
    /// <summary>A genuinely short sentence, or null when the row has nothing worth showing.</summary>
    public string? Summary { get; init; }

    /// <summary>True for a linked object this user cannot read. The shell says it is private - it never pretends to know what it is.</summary>
    public bool IsUnresolved { get; init; }

    public static RelatedTaskPresentation From(RelatedWorkItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A blank or whitespace-only summary becomes null rather than an empty line. Any other
        // summary is trimmed, so "  Fix login  " shows as "Fix login".
        return new RelatedTaskPresentation(item.Id, item.Title)
        {
            Summary = string.IsNullOrWhiteSpace(item.Summary) ? null : item.Summary!.Trim(),
            IsUnresolved = item.IsUnresolved,
        };
    }

    public static string? PrivateNote(IReadOnlyList<RelatedTaskPresentation> tasks)
    {
        ArgumentNullException.ThrowIfNull(tasks);
        int unresolved = tasks.Count(task => task.IsUnresolved);
        // Zero yields null, so a list with no private links gets no note at all. One gets singular
        // wording, and three give "3 linked tasks are private."
        return unresolved switch
        {
            0 => null,
            1 => "One linked task is private.",
            _ => $"{unresolved} linked tasks are private.",
        };
    }
}

/// <summary>
/// The fixed vocabulary of assignment kinds and how each is drawn: its raw
/// key, the name of its glyph, a short label, and a title.
/// </summary>
public static class TaskKinds
{
    public sealed record Kind(string Raw, string Glyph, string ShortLabel, string Title);

    /// <summary>
    /// Every Glyph here must be a key in Segoe, or IconFor returns null for that kind. Of returns
    /// the first entry whose Raw matches ordinally, so Raw keys should stay distinct.
    /// </summary>
    public static ImmutableArray<Kind> All { get; } = ImmutableArray.Create(
        new Kind("feature", "sparkle", "Feature", "Feature"),
        new Kind("bug", "bug", "Bug", "Bug"),
        new Kind("security", "shield", "Security", "Security"),
        new Kind("performance", "gauge", "Perf", "Performance"),
        new Kind("refactor", "rearrange", "Refactor", "Refactor"),
        new Kind("chore", "wrench", "Chore", "Chore"),
        new Kind("docs", "document", "Docs", "Docs"),
        new Kind("design", "palette", "Design", "Design"),
        new Kind("research", "magnifier", "Research", "Research"));

    /// <summary>Segoe MDL2 / Fluent codepoints, keyed by glyph name.</summary>
    public static ImmutableDictionary<string, string> Segoe { get; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sparkle"] = "\uE734",         // feature: new capability
        ["bug"] = "\uEBE8",             // bug
        ["shield"] = "\uEA18",          // security: protect
        ["gauge"] = "\uEC4A",           // performance
        ["rearrange"] = "\uE8CB",       // refactor: restructure
        ["wrench"] = "\uE90F",          // chore: maintenance
        ["document"] = "\uE8A5",        // docs
        ["palette"] = "\uE790",         // design: UI/UX
        ["magnifier"] = "\uE721",       // research
    }.ToImmutableDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Lookup is ordinal and case-sensitive. A null or unlisted glyph name gives null rather than
    /// throwing.
    /// </summary>
    public static string? IconFor(string? glyph)
        => glyph is not null && Segoe.TryGetValue(glyph, out string? codepoint) ? codepoint : null;

    /// <summary>Null for a kind this shell does not know.</summary>
    public static Kind? Of(string? raw)
        => raw is null ? null : All.FirstOrDefault(kind => string.Equals(kind.Raw, raw, StringComparison.Ordinal));
}

/// <summary>
/// Where an assignment sits in the listing's paint, named rather than carried
/// as a bare pair.
/// </summary>
public readonly record struct TaskRowSlot(double X, int Line);
