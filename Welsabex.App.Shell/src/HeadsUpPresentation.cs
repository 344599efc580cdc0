using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>One run of a Heads Up sentence: its text, and whether it is a name or title in strong text.</summary>
public sealed record HeadsUpSentenceRun(string Text, bool Strong);

/// <summary>A kind chip of the inbox's filter.</summary>
public sealed record HeadsUpKindChoice(HeadsUpItemKind Kind, string Title);

/// <summary>One row of the Heads Up inbox, carried from the host's item.</summary>
public sealed record HeadsUpRow(
    HeadsUpRef Key,
    HeadsUpItemKind Kind,
    string PlainText,
    IReadOnlyList<HeadsUpSentenceRun> Runs,
    string Prompt,
    string Detail,
    IReadOnlyList<string> MetaFragments,
    string AccessibilityText,
    HeadsUpDropRequest? DropRequest,
    HeadsUpItem Item)
{
    public static HeadsUpRow From(HeadsUpItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return new HeadsUpRow(
            item.Ref,
            item.Kind,
            item.Sentence.PlainText,
            [.. item.Sentence.Runs.Select(run => new HeadsUpSentenceRun(run.Text, run.Strong))],
            item.DetailPrompt,
            item.Detail,
            item.MetaFragments,
            item.AccessibilityText,
            item.DropRequest,
            item);
    }
}

/// <summary>
/// What the Heads Up inbox shows: nothing asked yet, no people to be waiting on, an answer this
/// build cannot read, or what is waiting on the viewer.
/// </summary>
public abstract record HeadsUpPresentation
{
    private HeadsUpPresentation() { }

    public sealed record Closed : HeadsUpPresentation
    {
        public static Closed Instance { get; } = new();
    }

    public sealed record NoPeople : HeadsUpPresentation
    {
        public static NoPeople Instance { get; } = new();
    }

    public sealed record Outranged : HeadsUpPresentation
    {
        public static Outranged Instance { get; } = new();
    }

    public sealed record Waiting(
        PersonPresentation Viewer,
        ViewerResolution ResolvedBy,
        IReadOnlyList<HeadsUpRow> AllRows,
        IReadOnlyList<HeadsUpKindChoice> KindOptions,
        HeadsUpItemKind? Filter) : HeadsUpPresentation
    {
        /// <summary>The rows the filter lets through.</summary>
        public IReadOnlyList<HeadsUpRow> Rows =>
            Filter is { } kind ? [.. AllRows.Where(row => row.Kind == kind)] : AllRows;

        /// <summary>A filter that hides every row while others wait.</summary>
        public bool IsFilteredToNothing => Filter is not null && Rows.Count == 0 && AllRows.Count > 0;

        /// <summary>Rows of that kind, or all rows for none.</summary>
        public int CountOf(HeadsUpItemKind? kind) =>
            kind is { } k ? AllRows.Count(row => row.Kind == k) : AllRows.Count;
    }

    public T Match<T>(Func<T> closed, Func<T> noPeople, Func<T> outranged, Func<Waiting, T> waiting) => this switch
    {
        Closed => closed(),
        NoPeople => noPeople(),
        Outranged => outranged(),
        Waiting w => waiting(w),
        _ => throw new InvalidOperationException("Not a Heads Up case this build knows."),
    };

    /// <summary>The inbox as the state holds it, filtered by the chosen kind.</summary>
    public static HeadsUpPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return From(state.HeadsUpInbox, state.HeadsUpFilter);
    }

    public static HeadsUpPresentation From(HeadsUpInbox? inbox, HeadsUpItemKind? filter)
    {
        if (inbox is null)
        {
            return Closed.Instance;
        }

        if (inbox.ViewerUnresolved is not null)
        {
            return NoPeople.Instance;
        }

        if (inbox.WaitingOn is not { } waiting)
        {
            return Outranged.Instance;
        }

        return new Waiting(
            new PersonPresentation(waiting.Viewer.Id, waiting.Viewer.DisplayName),
            waiting.ResolvedBy,
            [.. waiting.Items.Select(HeadsUpRow.From)],
            [.. waiting.KindOptions.Select(option => new HeadsUpKindChoice(option.Id, option.Title))],
            filter);
    }
}

/// <summary>The detail pane beside the inbox: the selected row, or the empty words.</summary>
public sealed record HeadsUpDetail
{
    public HeadsUpRef? Key { get; init; }

    public HeadsUpRow? Row { get; init; }

    public bool HasSelection => Row is not null;

    public string? EmptyGlyph { get; init; }

    public string? EmptyTitle { get; init; }

    public string? EmptyDetail { get; init; }

    public string PlainText => Row?.PlainText ?? string.Empty;

    public IReadOnlyList<HeadsUpSentenceRun> Runs => Row?.Runs ?? [];

    public string? Prompt => Row?.Prompt is { Length: > 0 } prompt ? prompt : null;

    public string? Detail => Row?.Detail is { Length: > 0 } detail ? detail : null;

    public IReadOnlyList<string> MetaFragments => Row?.MetaFragments ?? [];

    /// <summary>Which of the detail's controls show.</summary>
    public HeadsUpDetailControls Controls { get; init; } = new(false, false, false, false, false);

    /// <summary>How the answer sent from this row stands, when one was sent.</summary>
    public HeadsUpAnswerNote? Answer { get; init; }

    public DropRequestPanel? DropRequest { get; init; }

    public ProposalPanel? Proposal { get; init; }

    /// <summary>The task "Open task" opens.</summary>
    public string? OpensItemId { get; init; }

    /// <summary>The agent task "Open" opens on the Agents board.</summary>
    public string? OpensAgentTaskId { get; init; }

    /// <summary>The task "Clear blocker" clears.</summary>
    public string? ClearsBlockerFor { get; init; }

    /// <summary>Shown when the viewer cannot act on this row.</summary>
    public string? ReadOnlyNote { get; init; }

    public bool HasActions => OpensItemId is not null || OpensAgentTaskId is not null || ClearsBlockerFor is not null;

    public static HeadsUpDetail Empty { get; } = new()
    {
        EmptyGlyph = "\uE73E",
        EmptyTitle = "Nothing selected",
        EmptyDetail = "Choose something waiting on you to see what it needs.",
    };

    /// <summary>The detail of the row the state selects, with its answer, drop request and proposal.</summary>
    public static HeadsUpDetail For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        var detail = For(HeadsUpPresentation.For(state), state.HeadsUpSelected, state.AcceptsGesture);
        if (detail.Row is not { } row)
        {
            return detail;
        }

        var answer = state.HeadsUpAnswers.GetValueOrDefault(row.Key) is { } status ? HeadsUpAnswerNote.For(status) : null;
        var proposal = BriefTarget.Of(state.ActiveSharedBinding) is { } target
            && Guid.TryParse(row.Key.Proposal?.Value, out var proposalId)
                ? state.ProposalAnswers.For(target, proposalId)
                : null;
        return detail with
        {
            Answer = answer,
            Controls = detail.Controls with { Offer = answer?.Offer is not null },
            DropRequest = DropRequestPanel.For(row, state.AgentOperation),
            Proposal = ProposalPanel.For(row, proposal, state.AcceptsGesture),
        };
    }

    /// <summary>The detail of the selected row, or the empty pane when it is not among the rows shown.</summary>
    public static HeadsUpDetail For(HeadsUpPresentation inbox, HeadsUpRef? selected, bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        if (selected is null || inbox is not HeadsUpPresentation.Waiting waiting
            || waiting.Rows.FirstOrDefault(row => row.Key == selected) is not { } row)
        {
            return Empty;
        }

        var item = row.Item;
        var blocked = item.Ref.Blocker is { Value.Length: > 0 } blocker ? blocker.Value : null;
        var decides = item.Ref.Assumption is { Value.Length: > 0 } || item.Ref.ChallengeResponse is { Value.Length: > 0 };
        return new HeadsUpDetail
        {
            Key = row.Key,
            Row = row,
            OpensItemId = blocked,
            OpensAgentTaskId = item.AgentTaskId is { Length: > 0 } agentTask ? agentTask : null,
            ClearsBlockerFor = blocked,
            Controls = new HeadsUpDetailControls(
                Open: true,
                Clear: blocked is not null,
                CreateToUnblock: blocked is not null,
                Decide: decides,
                Offer: false),
            ReadOnlyNote = acceptsGesture ? null : "Changes are paused while Welsabex catches up.",
        };
    }
}

/// <summary>One answer button of a Brief proposal.</summary>
public sealed record ProposalButton(ProposalAnswer Answer, string Title, bool IsPrimary, bool Enabled);

/// <summary>
/// A Brief proposal in the Heads Up detail: the sections it changes, its answers, the line while an
/// answer is sent, the notice of how the answer went, and the try-again of an unconfirmed one.
/// </summary>
public sealed record ProposalPanel(
    ImmutableArray<HeadsUpProposalSection> Sections,
    ImmutableArray<ProposalButton> Buttons,
    string? Line,
    string? Notice,
    string? TryAgain)
{
    /// <summary>An answer is being sent.</summary>
    public bool Busy => Line is not null;

    /// <summary>The panel of a proposal row, from the proposal the host carried and the answer state kept for it.</summary>
    public static ProposalPanel? For(HeadsUpRow row, ProposalAnswerState? answer, bool acceptsGesture)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.Kind != HeadsUpItemKind.ProposalApproval || row.Item.Proposal is not { } proposal)
        {
            return null;
        }

        var sending = answer is ProposalAnswerState.Sending;
        var settled = answer is ProposalAnswerState.Answered;
        var buttons = settled || answer is ProposalAnswerState.Unconfirmed
            ? ImmutableArray<ProposalButton>.Empty
            : proposal.Answers
                .Where(action => action.Answer is HeadsUpProposalAnswer.Accept or HeadsUpProposalAnswer.Reject)
                .Select(action => new ProposalButton(
                    action.Answer == HeadsUpProposalAnswer.Accept ? ProposalAnswer.Accept : ProposalAnswer.Reject,
                    action.Title,
                    action.IsPrimary,
                    acceptsGesture && !sending))
                .ToImmutableArray();
        return new ProposalPanel(
            [.. proposal.Sections],
            buttons,
            sending ? ProposalWords.Answering : null,
            answer switch
            {
                ProposalAnswerState.Answered answered => ProposalWords.Answered(answered.Answer),
                ProposalAnswerState.Unconfirmed => ProposalWords.Unconfirmed,
                ProposalAnswerState.Refused refused => refused.Message,
                _ => null,
            },
            answer is ProposalAnswerState.Unconfirmed ? ProposalWords.TryAgain : null);
    }
}
