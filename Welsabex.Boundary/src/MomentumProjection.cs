using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// <para>PRIVATE TO THE APP.</para>
/// <para>The MOMENTUM data shape — what's in flight, who's waiting on you,
/// and what changed since last week. The Momentum card consumes this; nothing else at
/// MVP 1 reads it.</para>
///
/// <para>This shape is locked by the five screen shapes the runtime doc names (hero,
/// waiting-on, waiting-on-you, flow, delta), which is what the card body has to be able
/// to draw. New fields are backward-compatible; existing ones change or get removed
/// only with a migration. Screen-shaped on purpose — the engine shapes its computation
/// around this; the card picks it apart.</para>
/// </summary>
public sealed record MomentumProjection
{
    /// <summary>
    /// Headline chip values — "7 blocking you" and "12 you're blocking". They sit
    /// up in the card header so a resolved card still shows the count rather than a
    /// bare title.
    /// </summary>
    [JsonPropertyName("badges")]
    public MomentumBadges Badges { get; init; } = new();

    /// <summary>
    /// Why the headline number moved this week — the cause line: *"Cleared 9 of 20
    /// on the platform team sprint. Adds 5 from the new hire's first two weeks."*
    /// Not the numbers alone; this tells you why.
    /// </summary>
    [JsonPropertyName("deltaCauseSummary")]
    public string? DeltaCauseSummary { get; init; }

    /// <summary>A derived read of tasks landed against tasks added — *"Down 4."* /
    /// *"Up 2."* / *"Flat."* — colored by reducer rather than re-derived in the card.</summary>
    [JsonPropertyName("deltaSummary")]
    public string? DeltaSummary { get; init; }

    /// <summary>Tone behind the delta summary, declared by reducer.</summary>
    [JsonPropertyName("deltaTone")]
    public SignalTone DeltaTone { get; init; }

    /// <summary>The footer of the Flow row's own tile — *"2 more tasks awaiting your
    /// call"*, the quiet badge on the small tile.</summary>
    [JsonPropertyName("assumptionsAwaitingCallLabel")]
    public string? AssumptionsAwaitingCallLabel { get; init; }

    /// <summary>Every task moving this week, single-group or cross-group.</summary>
    [JsonPropertyName("flowRows")]
    public IReadOnlyList<MomentumFlowRow> FlowRows { get; init; } = System.Array.Empty<MomentumFlowRow>();

    /// <summary>Footer of the Flow row's own tile — *"+ 3 more rows hidden — expand to
    /// see them."* Nullable on purpose; present only when rows were collapsed (the Flow
    /// row is cross-group and can collapse).</summary>
    [JsonPropertyName("collapsedRowsLabel")]
    public string? CollapsedRowsLabel { get; init; }

    /// <summary>Whether the card names *you* as the blocker somewhere — at least one
    /// row in <see cref="WaitingOnYouRows"/>. Declared by reducer so the card doesn't
    /// have to scan rows to render the headline emphasis; false when nobody's waiting
    /// on you.</summary>
    [JsonPropertyName("hasWaitingOnYou")]
    public bool HasWaitingOnYou { get; init; }

    /// <summary>The emphasized lead of the headline.</summary>
    [JsonPropertyName("headlineEmphasis")]
    public string HeadlineEmphasis { get; init; } = string.Empty;

    /// <summary>The headline's quiet rest, set after the emphasized lead.</summary>
    [JsonPropertyName("headlineRemainder")]
    public string HeadlineRemainder { get; init; } = string.Empty;

    /// <summary>The screen's own framing of the range — always *this week, Monday
    /// through Friday* in the Flow's first version.</summary>
    [JsonPropertyName("range")]
    public MomentumTimeRange Range { get; init; } = MomentumTimeRange.ThisWeek;

    /// <summary>A quiet label rendered near the header as "7 blocking you · 12 you're
    /// blocking" — declared by reducer, not composed in each card.</summary>
    [JsonPropertyName("scoreChipSummary")]
    public string? ScoreChipSummary { get; init; }

    /// <summary>Other people's tasks holding *your* week — the Waiting on
    /// column. Stall-annotated rows get a red line + warm tint in the card itself.</summary>
    [JsonPropertyName("waitingOn")]
    public IReadOnlyList<MomentumWaitingOnRow> WaitingOn { get; init; } = System.Array.Empty<MomentumWaitingOnRow>();

    /// <summary>Tasks others are waiting on you for — the Waiting on
    /// you column.</summary>
    [JsonPropertyName("waitingOnYouRows")]
    public IReadOnlyList<MomentumFlowRow> WaitingOnYouRows { get; init; } = System.Array.Empty<MomentumFlowRow>();
}

/// <summary>One-week end-to-end lifecycle timeline — the body of the Flow row's own
/// stacked tile.</summary>
public sealed record MomentumFlowRow
{
    /// <summary>Phrased for screen readers, not the visual timeline alone — reducer owns
    /// the wording, so "Monday queued," Tuesday and Wednesday without a handoff
    /// identified reads as the state it is.</summary>
    [JsonPropertyName("accessibilitySummary")]
    public string? AccessibilitySummary { get; init; }

    /// <summary>Monday through Friday — see <see cref="MomentumDayCell"/>.</summary>
    [JsonPropertyName("cells")]
    public IReadOnlyList<MomentumDayCell> Cells { get; init; } = System.Array.Empty<MomentumDayCell>();

    /// <summary>Target-group breakdown for the row's own production — e.g. "Auth 2 · Sessions 1.5 · SRE 1" for the billing redesign row.</summary>
    [JsonPropertyName("downstreamLabel")]
    public string? DownstreamLabel { get; init; }

    /// <summary>
    /// Row key on the wire. It defaults to empty rather than null, so a row built without an id
    /// still serializes a string.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    /// <summary>Stall annotation when the row is held — warm tint, dashed urgent segment
    /// ending in "Ghost · stalled", and the footer line under the production tile.</summary>
    [JsonPropertyName("stallAnnotation")]
    public string? StallAnnotation { get; init; }

    /// <summary>
    /// Optional text that goes with a held row. It is nullable and set independently of
    /// StallAnnotation, so the card cannot assume one implies the other.
    /// </summary>
    [JsonPropertyName("stallReleaseNote")]
    public string? StallReleaseNote { get; init; }

    /// <summary>
    /// How the week's timeline ends for this row. It is never null: an unset value serializes as
    /// the enum's zero member.
    /// </summary>
    [JsonPropertyName("terminalState")]
    public MomentumTerminalState TerminalState { get; init; }

    /// <summary>
    /// Nullable, so a row may reach the card untitled. The card has to cope with a missing title
    /// rather than expect the reducer to fill one.
    /// </summary>
    [JsonPropertyName("title")]
    public string? Title { get; init; }
}

/// <summary>A single day cell in the flow timeline — the strip under the row title.</summary>
public sealed record MomentumDayCell
{
    /// <summary>
    /// Serialized through WireDateConverter rather than the default DateTimeOffset handling, so the
    /// wire format of this field is whatever that converter writes. The value is nullable, so a
    /// cell may reach the card with no date at all.
    /// </summary>
    [JsonPropertyName("date")]
    [JsonConverter(typeof(WireDateConverter))]
    public DateTimeOffset? Date { get; init; }

    /// <summary>
    /// The day's state in the strip. An enum field left unset takes the enum's zero value, so a
    /// cell built without a state still serializes with one.
    /// </summary>
    [JsonPropertyName("state")]
    public TaskFlowDayState State { get; init; }
}

/// <summary>"Waiting on" column row — one task someone else is holding for you (the Flow row's
/// header band and the Waiting on column).</summary>
public sealed record MomentumWaitingOnRow
{
    /// <summary>
    /// Optional secondary line for the waiting row. It is nullable and carries no formatting rule
    /// here.
    /// </summary>
    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("id")]
    public string Id { get; init; }

    /// <summary>Red line + warm tint when the wait has crossed the long-wait threshold
    /// — same treatment as a stall-annotated Flow row.</summary>
    [JsonPropertyName("isLongWait")]
    public bool IsLongWait { get; init; }

    /// <summary>
    /// Declared apart from Name, so "no assignee" is an explicit flag rather than something
    /// inferred from a null or empty name.
    /// </summary>
    [JsonPropertyName("isUnassigned")]
    public bool IsUnassigned { get; init; }

    /// <summary>Dim *Waiting on &lt;name&gt;* display value in the card — the other
    /// person holding the row's next step.</summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }
}

/// <summary>Headline chip values — "7 blocking you" and "12 you're blocking". They sit
/// up in the card header so a resolved card still shows the count rather than a bare
/// title.</summary>
public sealed record MomentumBadges
{
    /// <summary>
    /// Count behind the "blocking you" chip. It defaults to 0 when unset, so a zero on the wire may
    /// mean "none" or "not filled".
    /// </summary>
    [JsonPropertyName("tasksBlockingYou")]
    public int TasksBlockingYou { get; init; }

    /// <summary>
    /// Count behind the "you're blocking" chip. It is also a plain int defaulting to 0, and nothing
    /// in this type ties it to the length of WaitingOnYouRows.
    /// </summary>
    [JsonPropertyName("tasksYoureBlocking")]
    public int TasksYoureBlocking { get; init; }
}
