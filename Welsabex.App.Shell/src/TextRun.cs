namespace Welsabex.App.Shell;

/// <summary>
/// What the editor holds for one card's text between two writes. <see cref="Base"/> is the card as it was read when the
/// edit started, which is what tells silence apart from change; <see cref="Title"/>/<see cref="Summary"/> are what is typed now,
/// null where the edit did not read the field; <see cref="SentTitles"/>/<see cref="SentSummaries"/> are the values this run wrote
/// back, so its own write-back is recognisable as our own rather than as somebody else's.
/// </summary>
/// <remarks>
/// Storing a resolution straight into the draft would throw on this run's own write-back the next time the edit is built, and
/// report <i>"another agent"</i> about something that is us. The base is a <see cref="TaskEditorText"/> rather than a
/// <see cref="Welsabex.Boundary.WorkItemCard"/> because the display-tidied shape is what the read gives back, so one read is one
/// thing, not two.
/// </remarks>
public sealed record TextRun(
    TaskEditorText? Base,
    string? Title,
    string? Summary,
    IReadOnlyList<string> SentTitles,
    IReadOnlyList<string> SentSummaries)
{
    /// <summary>
    /// This card's words, resolved against the card a read has handed back.
    /// </summary>
    /// <remarks>
    /// The rule has to tell silence apart from an answer that happens to be identical, which is the whole difficulty and cannot be
    /// done without it. A field is read as what the author typed when any of these holds:
    /// <list type="bullet">
    /// <item>the card has that one already, so the write landed or the agent itself said it;</item>
    /// <item><i>or</i> the card still has the run's base, or a value the run sent;</item>
    /// <item><i>or</i> the run has no base to judge against.</item>
    /// </list>
    /// Otherwise somebody else has moved the field: the card's value stands and what was typed is handed back.
    /// A field the author did not edit resolves to the card's own value and nothing comes of it.
    /// </remarks>
    public TextResolution Against(Welsabex.Boundary.WorkItemCard card)
    {
        // A null card throws instead of resolving every field to nothing.
        ArgumentNullException.ThrowIfNull(card);
        (string? title, string? sentTitle) = Field(Title, card.Title, Base?.Title, SentTitles);
        (string? summary, string? sentSummary) = Field(Summary, card.Summary, Base?.Summary, SentSummaries);
        // Send holds the resolved value for each field. Only a field somebody else moved puts
        // anything in the sent slot.
        return new TextResolution(new TaskEditorText(title, summary), sentTitle, sentSummary);
    }

    /// <remarks>
    /// Compared with the wire's own formatting, because that is what is on the card and what acceptance is checked against. The
    /// displayed form is a tidied copy and must never be what this is made of — that is the collapse this text exists to stop.
    /// </remarks>
    private static (string? Title, string? SentTitle) Field(
        string? typed,
        string board,
        string? runBase,
        IEnumerable<string> sent)
    {
        // This edit did not read the field, so the card's value is carried as it is and nothing
        // goes back.
        if (typed is null)
        {
            return (board, null);
        }

        // The typed text is trimmed before comparing, so "  Fix " against a card saying "Fix"
        // counts as ours.
        string trimmed = typed.Trim();
        // The card's value is compared untrimmed, while base and sent values are trimmed first.
        // With base "A", typed "B" and card "C", nothing matches, so the result is ("C", "B").
        // With card "A" it is ("B", null). With no base it is always the trimmed text. What goes
        // back is the typed text untrimmed.
        bool ours = board == trimmed
            || (runBase is not null && board == runBase.Trim())
            || sent.Any(value => board == value.Trim());

        // Neither ours on the card nor a value this run sent: somebody else moved it, so the card's value stands and what was typed goes back.
        return ours || runBase is null ? (trimmed, null) : (board, typed);
    }
}
