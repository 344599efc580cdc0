/*
 * Computes an ordered list of index-based edits that turns one card list into another, matching
 * cards by ordinal Id, and replays those edits onto a mutable list. Between runs every edit on a
 * copy, so each index refers to the list as it stands after the edits before it. Apply must
 * therefore run the edits in order on a list equal to current.
 */
namespace Welsabex.App.Shell;

public static class CardListReconciliation
{
    public static IReadOnlyList<CardListEdit> Between(
        IReadOnlyList<CardPresentation> current,
        IReadOnlyList<CardPresentation> next)
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(next);

        var edits = new List<CardListEdit>();
        var simulated = new List<CardPresentation>(current);
        var nextIds = next.Select(card => card.Id).ToHashSet(StringComparer.Ordinal);

        // Walks backwards so that each removal leaves the indexes still to be visited unchanged;
        // removing index 3 and then index 1 keeps index 1 valid.
        for (var index = simulated.Count - 1; index >= 0; index--)
        {
            if (!nextIds.Contains(simulated[index].Id))
            {
                edits.Add(new CardListEdit.Remove(index));
                simulated.RemoveAt(index);
            }
        }

        for (var index = 0; index < next.Count; index++)
        {
            var desired = next[index];

            // When the same Id is already in place, the card is replaced only if the records
            // differ by value equality, so unchanged cards produce no edit.
            if (index < simulated.Count &&
                string.Equals(simulated[index].Id, desired.Id, StringComparison.Ordinal))
            {
                if (simulated[index] != desired)
                {
                    edits.Add(new CardListEdit.Replace(index, desired));
                    simulated[index] = desired;
                }

                continue;
            }

            // The search starts at index because positions before it already match next. A card
            // found further on is moved as a Remove followed by an Insert.
            var existing = IndexOfId(simulated, desired.Id, index);
            if (existing >= 0)
            {
                edits.Add(new CardListEdit.Remove(existing));
                simulated.RemoveAt(existing);
            }

            edits.Add(new CardListEdit.Insert(index, desired));
            simulated.Insert(index, desired);
        }

        // Removes leftovers caused by duplicate Ids. With current [A, A] and next [A], the first
        // pass keeps both copies of A, so the second one is removed here at index 1.
        while (simulated.Count > next.Count)
        {
            edits.Add(new CardListEdit.Remove(next.Count));
            simulated.RemoveAt(next.Count);
        }

        return edits;
    }

    public static void Apply(
        IList<CardPresentation> list,
        IReadOnlyList<CardListEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(list);
        ArgumentNullException.ThrowIfNull(edits);

        foreach (var edit in edits)
        {
            // Each branch returns 0 only because Match needs a result type; the value is
            // discarded.
            _ = edit.Match(
                index =>
                {
                    list.RemoveAt(index);
                    return 0;
                },
                (index, card) =>
                {
                    list.Insert(index, card);
                    return 0;
                },
                (index, card) =>
                {
                    list[index] = card;
                    return 0;
                });
        }
    }

    /// <summary>
    /// Returns the first position at or after from whose Id matches ordinally, or -1 if none does.
    /// </summary>
    private static int IndexOfId(List<CardPresentation> list, string id, int from)
    {
        for (var index = from; index < list.Count; index++)
        {
            if (string.Equals(list[index].Id, id, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return -1;
    }
}
