namespace Welsabex.App.Agents;

/// <summary>
/// Which ink a lookup means. Roles, not hex strings.
/// </summary>
internal enum AgentInkRole
{
    /// <summary>
    /// Read through AgentBoardInk's indexer. The task row uses Track, Chosen, OnChosen, Soft,
    /// Accent and Disabled, and it always pairs a Chosen fill with OnChosen text.
    /// </summary>
    Ink,
    Soft,
    Lane,
    Accent,
    Warning,
    /// <summary>
    /// Distinct from Warning. Info, the next role, marks waiting rather than attention.
    /// </summary>
    Critical,
    /// <summary>Handoff/blocked ink: periwinkle; warning means attention, handoff means waiting.</summary>
    Info,
    /// <summary>Close ink: green on its own weight, a sibling of Info rather than of
    /// Soft (soft is a demotion, not a positive state).</summary>
    Positive,
    /// <summary>The two CARD_CREAM swatches (lane cards, Backlog cards).</summary>
    Card,
    /// <summary>BANNER_CREAM (working-copy banner, create-task area).</summary>
    Banner,
    /// <summary>LANE_ROW_FILL (empty-lane drop affordance).</summary>
    LaneFill,
    /// <summary>PANEL_BORDER_RIM (editor row field outlines).</summary>
    Rim,
    /// <summary>CARD_RING (idle task-card outline).</summary>
    CardRing,
    /// <summary>SELECTION_RING (selected task card border).</summary>
    Selection,
    /// <summary>Segmented-switch trough and provider-filter underline track.</summary>
    Track,
    /// <summary>SEGMENT_SELECTED_CREAM: the filled value of a chosen segment — the You/Agents
    /// switch, the Tech Debt control and the bar's picker chips. A value separate from Accent,
    /// which is a link's rung.</summary>
    Chosen,
    /// <summary>Ink drawn on a <see cref="Chosen"/> surface — both ends of a role pair:
    /// cream where the page is dark, near-black where the page is cream.</summary>
    OnChosen,
    /// <summary>Composer placeholder/caret/tertiary ink (GetPlaceholderInk).</summary>
    Placeholder,
    /// <summary>Composer secondary-placeholder ink (IosText aquamarine).</summary>
    PlaceholderSoft,
    /// <summary>The soft-ink filled circle behind an empty composer's Send arrow
    /// (IosTransparentSoft): neutral in both schemes, the arrow inside it carries the
    /// light/dark teaching. A value separate from Track, whose warm fill reads as an oval.</summary>
    Disc,
    /// <summary>Low-alpha chip backdrop (IosTransparent).</summary>
    ChipWash,
    /// <summary>Ink for a control that cannot be used now (GetDisabledInk).</summary>
    Disabled,
}
