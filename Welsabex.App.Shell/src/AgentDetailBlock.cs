using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// One block of the agent task sheet's stacked detail page — a Runner brief, shown top to bottom
/// exactly as handed over. The set is open to expansion: a new
/// agent-written block is one of these with new content, never a change to the page, which walks
/// whatever arrives in task order (open to expansion: one arm per boundary
/// section, so adding a block adds an arm everyone is forced to answer). Each says its own
/// <see cref="Heading"/> (absent only when the block has no label, like Description) and its own
/// <see cref="Caption"/> (absent when there is nothing to say beyond the rows). Built fresh per
/// frame by <see cref="AgentSheetBody"/>; never stored.
/// </summary>
public sealed record AgentDetailBlock
{
    /// <param name="section">The boundary section this block renders — every consumer branches on it.</param>
    /// <param name="heading">The block's label above its content, or <see langword="null"/> when it has none (Description: the text IS the answer to "what is this task doing").</param>
    /// <param name="caption">The block's whole caption, or <see langword="null"/> when there is nothing to say beyond the rows.</param>
    private AgentDetailBlock(AgentDetailSection section, string? heading, string? caption)
    {
        Section = section;
        Heading = heading;
        Caption = caption;
    }

    /// <summary>The boundary section this block renders — every consumer branches on it.</summary>
    public AgentDetailSection Section { get; }

    /// <summary>The block's label above its content, or <see langword="null"/> when it has none.</summary>
    public string? Heading { get; }

    /// <summary>The block's whole caption, or <see langword="null"/> when there is nothing to say beyond the rows.</summary>
    public string? Caption { get; }

    /// <summary>
    /// One block per <see cref="AgentDetailSection"/> arm, exhaustive and compiler-checked — a new
    /// arm is a compile error here until it has a block to show. The
    /// blocked caption keeps the name and the since-time on one line, joined with a low dot
    /// (<see cref="BlockedCaption"/>); a since-time without a zone to localise it adds nothing the
    /// caption does not already say, so it renders without one.
    /// </summary>
    /// <param name="section">The section to give a block.</param>
    /// <param name="now">The moment the block is rendered at — the since-time's "minutes ago".</param>
    /// <param name="zone">The time zone the since-time speaks in — <see langword="null"/> caption falls back to the bare name.</param>
    public static AgentDetailBlock Of(AgentDetailSection section, DateTimeOffset now, TimeZoneInfo? zone)
    {
        // Checked before Match, since calling Match on a null section would otherwise fail without
        // naming the argument.
        ArgumentNullException.ThrowIfNull(section);
        // Every arm builds from the outer section, not the arm's own value, so Section always
        // holds what was passed in. Only the agent-requests and Description arms get neither
        // heading nor caption, and only the blocked arm gets a caption.
        return section.Match(
            tagged => new AgentDetailBlock(section, "Tagged", null),
            agentRequests => new AgentDetailBlock(section, null, null),
            blocked => new AgentDetailBlock(section, "Blocked", BlockedCaption(blocked, now, zone)),
            result => new AgentDetailBlock(section, "Result", null),
            latestProgress => new AgentDetailBlock(section, "Latest progress", null),
            phases => new AgentDetailBlock(section, "Phases", null),
            after => new AgentDetailBlock(section, "After", null),
            neededBy => new AgentDetailBlock(section, "Needed by", null),
            outputs => new AgentDetailBlock(section, "Outputs", null),
            description => new AgentDetailBlock(section, null, null),
            assumptions => new AgentDetailBlock(section, "Assumptions", null),
            messages => new AgentDetailBlock(section, "Agent messages", null));
    }

    /// <summary>The blocked caption — <c>🚫 Waiting on &lt;name&gt; · since 45 minutes ago</c>: the named dependency (kept whole), then how long the block has stood. A since-time with no zone adds nothing the caption does not already say, so it renders without one.</summary>
    /// <param name="blocked">The blocked detail — the named dependency and, when learnt, the since-time.</param>
    /// <param name="now">The moment the caption is rendered at — converts the since-time to elapsed minutes.</param>
    /// <param name="zone">The time zone the since-time speaks in — <see langword="null"/> renders the bare name.</param>
    public static string BlockedCaption(AgentDetailSection.Blocked blocked, DateTimeOffset now, TimeZoneInfo? zone)
    {
        // Rejected up front, because this method is public and is reached directly as well as
        // through Of.
        ArgumentNullException.ThrowIfNull(blocked);
        // The elapsed wording needs both a since-time and a zone. If either is missing, the
        // caption stays exactly as the boundary gives it, with no trailing separator.
        if (blocked.SinceAt is not { } since || zone is null)
        {
            return blocked.Caption;
        }

        // Appends the relative time after a spaced low dot. A caption "Waiting on X" reads
        // "Waiting on X · since " followed by whatever AgentRelativeTime.Since yields for now and
        // zone.
        return blocked.Caption + " · since " + AgentRelativeTime.Since(since, now, zone);
    }
}

/// <summary>
/// One identity the sheet shows — the selected task on the top level, or one of its child
/// tasks once the page has drilled into the subtree. Everything the sheet
/// builds from the held task — the frame, the lifecycle action row, the dismiss gesture — is
/// built from this, never from the top-level selection, so the held child is what its page
/// shows and what its actions act on.
/// </summary>
public abstract record AgentDetailTarget
{
    /// <summary>The task this identity is about — its task folder, its status record.</summary>
    public string TaskId { get; }

    /// <summary>
    /// Private, so only the two nested records can derive from this type, which keeps Match's two
    /// arms exhaustive.
    /// </summary>
    private AgentDetailTarget(string taskId)
    {
        TaskId = taskId;
    }

    /// <summary>Pattern-match one arm of the identity.</summary>
    /// <param name="onYou">Runs when the task is the human's own task.</param>
    /// <param name="onAgents">Runs when the task is an agent task.</param>
    public abstract T Match<T>(Func<OnYou, T> onYou, Func<OnAgents, T> onAgents);

    /// <summary>The human's own task — every lifecycle action acts on it; no creating gate.</summary>
    /// <param name="Id">The task this identity is about — its task folder, its status record.</param>
    public sealed record OnYou(string Id) : AgentDetailTarget(Id)
    {
        /// <inheritdoc />
        public override T Match<T>(Func<OnYou, T> onYou, Func<OnAgents, T> onAgents)
        {
            // Each arm dispatches to its own delegate, so a caller handles both kinds without a
            // type test, and the other delegate is never invoked.
            return onYou(this);
        }
    }

    /// <summary>An agent task — message, cancel and, once it needs the human, take over.</summary>
    /// <param name="Id">The task this identity is about — its task folder, its status record.</param>
    public sealed record OnAgents(string Id) : AgentDetailTarget(Id)
    {
        /// <inheritdoc />
        public override T Match<T>(Func<OnYou, T> onYou, Func<OnAgents, T> onAgents)
        {
            return onAgents(this);
        }
    }
}
