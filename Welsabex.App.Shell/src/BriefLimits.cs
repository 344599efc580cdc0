/*
 * Checks brief text against size limits measured in Unicode scalar values after canonicalisation,
 * and flags control characters. It applies the checks to single fields, whole documents and single
 * sections. It also swaps one section into a document and detects duplicate machine names by their
 * canonical key.
 */
using System.Globalization;
using System.Text;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public static class BriefTextLimits
{
    public const int Entry = 2000;
    public const int Reason = 500;
    public const int Revision = 32_000;

    /// <summary>
    /// Runes are counted, so a surrogate pair counts as one. A control character other than
    /// newline, such as tab or carriage return, gives ControlCharacter even when the text is within
    /// the limit.
    /// </summary>
    public static BriefTextCheck Check(string text, int limit)
    {
        ArgumentNullException.ThrowIfNull(text);
        var canonical = BriefCanonical.Text(text);
        var scalars = canonical.EnumerateRunes().Count();
        var verdict = canonical.EnumerateRunes().Any(rune =>
            rune.Value != '\n' && Rune.GetUnicodeCategory(rune) == UnicodeCategory.Control)
            ? BriefTextVerdict.ControlCharacter
            : scalars <= limit ? BriefTextVerdict.Admit : BriefTextVerdict.OverLimit;
        return new(scalars, verdict);
    }

    /// <summary>
    /// Only the count is compared here, so control characters do not make this false.
    /// </summary>
    public static bool Fits(string typed, int limit) => Check(typed, limit).Scalars <= limit;

    public static bool Admits(string next, string current, int limit)
    {
        ArgumentNullException.ThrowIfNull(next);
        ArgumentNullException.ThrowIfNull(current);
        // An over-limit value may still be edited if it does not grow. For example, with limit 500
        // and current 620, a next value of 610 is admitted but 630 is not.
        return Fits(next, limit) || Check(next, limit).Scalars <= Check(current, limit).Scalars;
    }

    public static int RevisionTotal(BriefDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // The limit int.MaxValue makes the verdict irrelevant, so only the counts are summed.
        return Texts(document).Sum(text => Check(text, int.MaxValue).Scalars);
    }

    public static BriefTextCheck CheckRevision(BriefDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Each text is checked against Entry, but only the ControlCharacter verdicts from these
        // checks are carried forward. Size is judged on the summed total against Revision.
        var checks = Texts(document).Select(text => Check(text, Entry)).ToList();
        var scalars = checks.Sum(check => check.Scalars);
        return new(
            scalars,
            checks.Exists(check => check.Verdict == BriefTextVerdict.ControlCharacter)
                ? BriefTextVerdict.ControlCharacter
                : scalars <= Revision ? BriefTextVerdict.Admit : BriefTextVerdict.OverLimit);
    }

    /// <summary>
    /// Yields every text field in a fixed order: goals, decisions, impact, about, rules, standards,
    /// then machines.
    /// </summary>
    public static IEnumerable<string> Texts(BriefDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        foreach (var goal in document.SprintGoals.Values) yield return goal;
        foreach (var decision in document.Decisions.Rows) yield return decision.Text;
        yield return document.Impact.Text;
        yield return document.About.Stage;
        yield return document.About.Text;
        foreach (var rule in document.HouseRules.Rules) yield return rule;
        foreach (var area in document.Standards.Areas)
        {
            yield return area.Area;
            foreach (var item in area.Items) yield return item;
        }

        foreach (var machine in document.Machines.Rows)
        {
            yield return machine.Name;
            yield return machine.Os;
            yield return machine.Can;
        }
    }

    /// <summary>
    /// A section type not listed here yields no texts.
    /// </summary>
    public static IEnumerable<string> Texts(BriefSection section) => section switch
    {
        BriefSection.Impact impact => [impact.Text],
        BriefSection.About about => [about.Stage, about.Text],
        BriefSection.HouseRules houseRules => houseRules.Rules,
        BriefSection.Standards standards => standards.Areas.SelectMany(area => new[] { area.Area }
            .Concat(area.Items)),
        BriefSection.Decisions decisions => decisions.Rows.Select(row => row.Text),
        BriefSection.Machines machines => machines.Rows.SelectMany(row => new[] { row.Name, row.Os, row.Can }),
        _ => [],
    };

    public static BriefDocument With(BriefDocument document, BriefSection section)
    {
        ArgumentNullException.ThrowIfNull(document);
        // An unrecognised or null section returns the document unchanged. Otherwise a record copy
        // is made with only that section replaced.
        return section switch
        {
            BriefSection.Impact s => document with { Impact = s },
            BriefSection.About s => document with { About = s },
            BriefSection.HouseRules s => document with { HouseRules = s },
            BriefSection.Standards s => document with { Standards = s },
            BriefSection.Decisions s => document with { Decisions = s },
            BriefSection.Machines s => document with { Machines = s },
            _ => document,
        };
    }
}

public static class MachineNames
{
    public static string Key(string name) => BriefCanonical.Text(name);

    public static string? Collision(IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var duplicates = new List<string>();
        // Names whose canonical key is empty are skipped, so blank rows never collide.
        foreach (var key in names.Select(Key).Where(key => key.Length > 0))
            if (!seen.Add(key) && !duplicates.Contains(key, StringComparer.Ordinal)) duplicates.Add(key);
        // Each duplicated key is listed once. The smallest by code point is returned as a
        // canonical key, not the original spelling. For example, "b", "a", "b", "a" gives "a".
        return duplicates.Count == 0 ? null : duplicates.Min(ScalarOrder.Instance);
    }

    public static Guid? Resolve(IEnumerable<BriefMachine> machines, string name)
    {
        ArgumentNullException.ThrowIfNull(machines);
        var key = Key(name);
        // Returns the first match in sequence order, or null when no canonical name matches.
        return machines.FirstOrDefault(machine => string.Equals(Key(machine.Name), key, StringComparison.Ordinal))?.Id;
    }

    private sealed class ScalarOrder : IComparer<string>
    {
        internal static ScalarOrder Instance { get; } = new();

        /// <summary>
        /// Compares by code point instead of UTF-16 unit, so supplementary characters sort after
        /// U+FFFF. Null counts as empty.
        /// </summary>
        public int Compare(string? x, string? y)
        {
            using var left = (x ?? string.Empty).EnumerateRunes().GetEnumerator();
            using var right = (y ?? string.Empty).EnumerateRunes().GetEnumerator();
            while (true)
            {
                var hasLeft = left.MoveNext();
                var hasRight = right.MoveNext();
                // When one side ends first, false.CompareTo(true) is -1, so a prefix sorts before
                // the longer string. When both end together the result is 0.
                if (!hasLeft || !hasRight) return hasLeft.CompareTo(hasRight);
                var order = left.Current.Value.CompareTo(right.Current.Value);
                if (order != 0) return order;
            }
        }
    }
}
