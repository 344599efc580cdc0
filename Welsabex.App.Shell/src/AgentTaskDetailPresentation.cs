using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What one agent task card's detail drawer draws – the eyebrow, the title,
/// the chat one-liner, the body, and whether it is expanded – as data. A test
/// can say whether two states draw the same through
/// <see cref="DrawsTheSameAs"/>, without any reference to a console.
/// </summary>
/// <remarks>
/// <see cref="Body"/> is null while the task's detail has not arrived yet.
/// </remarks>
public sealed record AgentTaskDetailPresentation(
    string TaskId,
    AgentDetailEyebrow Eyebrow,
    string Title,
    AgentChatLine ChatLine,
    AgentTaskDetailBody? Body,
    bool Expanded)
{
    /// <summary>
    /// The line said when what was asked for is gone.
    /// </summary>
    public const string NoLongerAvailable = "This task is no longer available.";

    /// <summary>
    /// What the drawer shows for the shell's state: read off the agent board
    /// it presents, in the agent environment's time zone.
    /// </summary>
    public static AgentTaskDetailPresentation For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return For(
            AgentBoardPresentation.For(state),
            AgentBoardChrome.Zone(state.AgentEnvironment));
    }

    /// <summary>
    /// What the drawer shows, read off the board a console is already
    /// showing: the card the inspector has open, with its detail as the body
    /// once it has arrived. Null where the inspector has nothing open.
    /// </summary>
    public static AgentTaskDetailPresentation For(
        AgentBoardPresentation board,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(board);

        // When the inspector has nothing open, this returns null even though the signature does
        // not say so. Callers must check.
        return board.Inspector.Match(
            () => null,
            opened => new AgentTaskDetailPresentation(
                opened.Card.Id,
                AgentDetailEyebrow.Of(opened.Card.State),
                opened.Card.Title,
                opened.Card.ChatLine,
                opened.Detail is { } page
                    ? AgentTaskDetailBody.Of(
                        page,
                        opened.Card.State,
                        board.Now,
                        zone)
                    : null,
                opened.Expanded));
    }

    /// <summary>
    /// The row a response targets: that of the request the drawn page shows
    /// under <paramref name="requestId"/>. Only from the body the console is
    /// drawing, so a write can never answer a page that has been replaced.
    /// </summary>
    public static string? RowToRespond(
        AgentTaskDetailPresentation? shown,
        string taskId,
        string requestId)
    {
        // If the drawn task is a different one, BodyOf gives null, so a late request id resolves
        // to no row. With duplicate ids, the first request wins. A request whose action is not a
        // row also gives null.
        return BodyOf(shown, taskId)?.Sections
            .Select(block => block.Section)
            .OfType<AgentDetailSection.Requests>()
            .SelectMany(section => section.Items)
            .FirstOrDefault(request => request.Id == requestId)
            ?.Action.Match(
                row => row,
                _ => null);
    }

    /// <summary>
    /// Where a linked task goes when its card is pressed. A link on the
    /// drawn page goes to the board it names – You only where You shows the
    /// target. A target the page names without a board goes to You where You
    /// shows it, otherwise to Agents where Agents shows it. Null where the
    /// card cannot open.
    /// </summary>
    public static AgentDetailTarget? TargetOf(
        AgentTaskDetailPresentation? shown,
        string taskId,
        string targetId,
        Func<string, bool> youShows,
        Func<string, bool> agentsShow)
    {
        ArgumentNullException.ThrowIfNull(youShows);
        ArgumentNullException.ThrowIfNull(agentsShow);

        var body = BodyOf(shown, taskId);
        if (body is null) return null;

        // A link takes precedence over an unboarded target with the same id. Among several links,
        // the first one wins.
        var linked = body.Links()
            .FirstOrDefault(link => link.Id == targetId);
        if (linked is not null)
        {
            // A You link that You does not show does not fall back to Agents. An Agents link opens
            // without asking agentsShow.
            return linked.Board switch
            {
                AgentTaskBoard.You when youShows(targetId)
                    => new AgentDetailTarget.OnYou(targetId),
                AgentTaskBoard.Agents
                    => new AgentDetailTarget.OnAgents(targetId),
                _ => null
            };
        }

        // When both boards show an unboarded target, You is tried first.
        if (body.UnboardedTargets().Contains(targetId))
        {
            return youShows(targetId)
                ? new AgentDetailTarget.OnYou(targetId)
                : agentsShow(targetId)
                    ? new AgentDetailTarget.OnAgents(targetId)
                    : null;
        }

        // An id the page neither links nor names opens nothing.
        return null;
    }

    /// <summary>
    /// True where the drawn page carries an output offered at exactly
    /// <paramref name="url"/>. An output spoken as text is never one. The
    /// check reads the body the console is drawing.
    /// </summary>
    public static bool OffersOutput(
        AgentTaskDetailPresentation? shown,
        string taskId,
        string url)
    {
        var body = BodyOf(shown, taskId);
        if (body is null) return false;

        // The URL must match exactly, with case and every character counted. Text outputs take the
        // second arm and never match.
        return body.Sections
            .Select(block => block.Section)
            .OfType<AgentDetailSection.Outputs>()
            .SelectMany(section => section.Items)
            .Any(output => output.Target.Match(
                offered => string.Equals(offered, url, StringComparison.Ordinal),
                _ => false));
    }

    /// <summary>
    /// Everything this presentation draws, in order: the card's own values,
    /// then the body's, or a waiting mark while there is no body.
    /// </summary>
    public IReadOnlyList<object> Drawn()
    {
        // Order matters, because DrawsTheSameAs compares these lists position by position.
        var drawn = new List<object> { TaskId, Eyebrow, Title, ChatLine };
        if (Body is not null)
        {
            Body.Describe(drawn.Add);
        }
        else
        {
            // Waiting does not override equality, so this one shared instance matches itself. Two
            // presentations that are still waiting therefore compare equal.
            drawn.Add(Waiting.Instance);
        }
        return drawn;
    }

    public bool DrawsTheSameAs(AgentTaskDetailPresentation? other)
    {
        // Elements are compared with their default equality, and a null other never draws the
        // same.
        return other is not null
            && Drawn().SequenceEqual(other.Drawn());
    }

    private static AgentTaskDetailBody? BodyOf(
        AgentTaskDetailPresentation? shown,
        string taskId)
    {
        // A presentation for another task yields no body, even when that presentation has one.
        return shown is not null && shown.TaskId == taskId
            ? shown.Body
            : null;
    }

    private sealed class Waiting
    {
        public static Waiting Instance { get; } = new();
    }
}

/// <summary>
/// What an agent task card's dialog announces about itself: the role word
/// ("Agent task") joined to the card's state word, and the state's glyph and
/// tone. A pure projection of the state, like <see cref="AgentChatLine"/>:
/// it names no console, so a test can say what the dialog will say without
/// rendering anything.
/// </summary>
public sealed record AgentDetailEyebrow(
    string? Word,
    AgentStateGlyph Glyph,
    AgentTone Tone)
{
    /// <summary>The lead the state word follows.</summary>
    public const string Lead = "Agent task";

    /// <summary>
    /// The card's state as the dialog announces it, read off the state's
    /// heading, glyph and tone.
    /// </summary>
    public static AgentDetailEyebrow Of(AgentState state)
    {
        System.ArgumentNullException.ThrowIfNull(state);
        // When the state has no heading, Word is null and Spoken is the lead alone, with no comma.
        return new AgentDetailEyebrow(state.Heading, state.Glyph, state.Tone);
    }

    /// <summary>The eyebrow as it is announced: the lead, then the state
    /// word after a comma where there is one.</summary>
    public string Spoken => Word is null ? Lead : $"{Lead}, {Word}";
}
