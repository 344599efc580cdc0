using System;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// The stored text typed into a task editor when it differs from the card's Title or Summary; null when it has a
/// title and nothing differs, or when it has no title.
public sealed record UnsentText
{
    private UnsentText(string title, string summary)
    {
        Title = title;
        Summary = summary;
    }

    public string Title { get; }
    public string Summary { get; }

    public static UnsentText? Over(TaskEditorText typed, WorkItemCard card)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(card);
        // The comparison uses the stored form, so typed text is judged as it would be saved.
        TaskEditorText stored = typed.Stored();
        // Without a title nothing is reported, even when the Summary differs.
        return stored.HasTitle && (stored.Title != card.Title || stored.Summary != card.Summary)
            ? new(stored.Title, stored.Summary)
            : null;
    }
}
