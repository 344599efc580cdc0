namespace Welsabex.App.Shell;

using Welsabex.Boundary;

/// <summary>
/// Whether the task carries an attached state note, and which presentation should hold its
/// body: the un-noted body shape, or the same body with the resolved <see cref="AgentState"/>
/// badge and tone attached to the state note.
/// </summary>
public sealed record AgentTaskDetailBody(
    string Summary,
    AgentReopenLine ReopenLine,
    AgentStateNote? StateNote,
    AgentTaskLink WaitingOn,
    IReadOnlyList<AgentDetailBlock> Sections,
    AgentFooter Footer)
{
    /// <summary>
    /// The kicker label above the linked task reference; the rest of the waiting-on block is the
    /// link control.
    /// </summary>
    public const string WaitingOnCaption = "Waiting on";

    /// <summary>Compose the showcased task body: turn each section into a display block and attach the resolved state badge to the state note.</summary>
    public static AgentTaskDetailBody Of(AgentTaskDetail detail, AgentState state, DateTimeOffset now, TimeZoneInfo zone)
    {
        // State is read only in the text arm, so this check makes a null state fail even for tasks
        // whose slot has no note.
        ArgumentNullException.ThrowIfNull(detail);
        ArgumentNullException.ThrowIfNull(state);

        var summary = detail.Summary;
        var reopenLine = detail.ReopenLine;
        // Only a text slot yields a note carrying the resolved glyph and tone; a reopen slot or an
        // empty slot leaves StateNote null.
        var stateNote = detail.StateSlot.Match<AgentStateNote?>(
            reopen => null,
            text => new AgentStateNote(text, state.Glyph, state.Tone),
            () => null);
        var waitingOn = detail.WaitingOn;
        var sections = new List<AgentDetailBlock>();
        // Sections keep the detail's order, which Links, UnboardedTargets and Describe rely on for
        // reading order.
        sections.AddRange(detail.Sections.Select(section => AgentDetailBlock.Of(section, now, zone)));

        return new AgentTaskDetailBody(
            summary,
            reopenLine,
            stateNote,
            waitingOn,
            ValueList.Create<AgentDetailBlock>([.. sections]),
            detail.Footer);
    }

    /// <summary>Every task link in reading order: waiting-on, then each section's links.</summary>
    internal IEnumerable<AgentTaskLink.Visible> Links() =>
        new AgentTaskLink[] { this.WaitingOn }
            .Concat(this.Sections.SelectMany(block => block.Section.Match<IEnumerable<AgentTaskLink>>(
                tags => [],
                requests => [],
                blocked => [],
                prose => [],
                latest => [],
                phases => [],
                after: links => links,
                neededBy: links => links,
                outputs: _ => [],
                noOutputs: _ => [],
                assumptions: _ => [],
                agentMessages: _ => [])))
            .OfType<AgentTaskLink.Visible>();

    /// <summary>
    /// Every task id the showcased body's direct sections name, in reading order with repeats:
    /// the tag rows' source tasks, the blocked section's task mentions and the message rows'
    /// open tasks. Waiting-on is not included.
    /// </summary>
    internal IEnumerable<string> UnboardedTargets() =>
        this.Sections.SelectMany(block => block.Section.Match(
            tags => tags.Select(row => row.SourceTaskId),
            requests => Array.Empty<string>(),
            blocked => blocked.Mentions.Select(mention => mention.Match(
                task => task.Id,
                _ => null)).OfType<string>(),
            _ => Array.Empty<string>(),
            _ => Array.Empty<string>(),
            phases => Array.Empty<string>(),
            after: _ => Array.Empty<string>(),
            neededBy: _ => Array.Empty<string>(),
            outputs: _ => Array.Empty<string>(),
            noOutputs: _ => Array.Empty<string>(),
            assumptions: _ => Array.Empty<string>(),
            agentMessages: rows => rows.Select(row => row.OpenTaskId)));

    /// <summary>Feed every displayed piece to the sink exactly once, in reading order: the header fields, the state note, each section heading and prose leaf, and the footer.</summary>
    internal void Describe(Action<object> add)
    {
        add(this.Summary);
        add(this.ReopenLine);
        add(this.StateNote);
        add(this.WaitingOn);
        foreach (var block in this.Sections)
        {
            add(block.Heading);
            add(block.Caption);
            // The arms are positional and must follow the section kinds' order. Single-value
            // sections are wrapped in First, so every section body reaches the sink bracketed the
            // same way as a list.
            block.Section.Match(
                rows => Each(rows, add),
                items => Each(items, add),
                blocked =>
                {
                    // The blocked section sends its own caption, person and reason before the
                    // bracketed list of its mentions.
                    add(blocked.Caption);
                    add(blocked.WaitingOnPerson);
                    add(blocked.Reason);
                    return Each(blocked.Mentions, add);
                },
                text => Each(new[] { text }, add),
                progress => Each(new[] { progress }, add),
                rows => Each(rows, add),
                links => Each(links, add),
                links => Each(links, add),
                items => Each(items, add),
                text => Each(new[] { text }, add),
                rows => Each(rows, add),
                rows => Each(rows, add));
        }

        add(this.Footer);
    }

    private static object? Each<T>(IEnumerable<T> items, Action<object> add)
    {
        // The Open and Close marks bracket each list, so an empty list still reaches the sink as
        // Open then Close.
        add(ListMark.Open);
        foreach (var item in items)
        {
            add(item!);
        }

        add(ListMark.Close);
        // The null return exists only to give Match a result type.
        return null;
    }

    /// <summary>
    /// The marks carry no state and are told apart only by reference identity.
    /// </summary>
    private sealed class ListMark
    {
        internal static ListMark Open { get; } = new();

        internal static ListMark Close { get; } = new();
    }
}

/// <summary>The resolved task state note: its display text, its drawable glyph, and the tone the note is drawn in.</summary>
public sealed record AgentStateNote(string Text, AgentStateGlyph Glyph, AgentTone Tone);
