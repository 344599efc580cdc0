namespace Welsabex.App.Shell;

/// <summary>
/// What the write carries out of the fields the author may have edited — and what, if anything, goes back for the fields
/// that were not handed back clean.
/// </summary>
/// <remarks>
/// Two outputs and neither can stand for the other, which is why this is not the card's text and the card's text is not this.
/// The write carries what was typed for a field that came back clean and the card's own value for one that did not
/// (<see cref="RefusedEdit.Resolve"/>); on its own that lets a half-refused edit write back the value it was handed. The banner
/// needs only what was <i>not</i> clean — writing back the accepted half would announce a change the author never made — so the
/// two are resolved together and never read from one another.
/// </remarks>
public sealed record TextResolution(TaskEditorText Send, string? HandedBackTitle, string? HandedBackSummary)
{
    /// <summary>Whether the card handed part of this edit back.</summary>
    public bool HandsBack => HandedBackTitle is not null || HandedBackSummary is not null;

    /// <summary>What did not reach the card, for the banner. Each field arrives in the wire's own formatting, so the two are
    /// joined with it rather than read back off the displayed copies.</summary>
    public string HandedBackText => (HandedBackTitle, HandedBackSummary) switch
    {
        (not null, not null) => RefusedEdit.TextOf(HandedBackTitle!, HandedBackSummary!),
        (not null, null) => HandedBackTitle!,
        (null, not null) => HandedBackSummary!,
        _ => string.Empty,
    };

    /// <summary>Whether the write changes anything on the card. Nothing edited writes nothing.</summary>
    public bool Changes(Welsabex.Boundary.WorkItemCard card)
    {
        // A null card throws rather than counting as a change.
        ArgumentNullException.ThrowIfNull(card);
        // This is an ordinal string comparison. A field the edit did not read was resolved to the
        // card's own value, so it never differs. Typed " A " against a card "A" resolves to "A"
        // and counts as no change.
        return Send.Title != card.Title || Send.Summary != card.Summary;
    }
}
