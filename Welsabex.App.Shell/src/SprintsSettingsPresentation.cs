using System;
using System.Collections.Immutable;
using System.Linq;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// What the sprints section of settings shows, in the words people use — without the machinery
/// under it. Keeping the composition here rather than in <c>SettingsView</c> is what lets it be
/// tested: the sentences are rules about what a person sees and can still do, and the layer that
/// draws them can’t be loaded off a machine that has a screen.
/// </summary>
public sealed record SprintsSettingsPresentation
{
    /// <summary>The heading over the section. Present in every state, so it stays where it belongs
    /// while the one that was there loads in under it.</summary>
    public string Title => "Sprints";

    /// <summary>There’s nothing to ask the service about yet, and it hasn’t said that’s so. The full
    /// shape appearing all at once — as though sprints had always been off — is the thing this whole
    /// change is here to remove.</summary>
    public required bool IsLoading { get; init; }

    /// <summary>
    /// When this is set, IsLoading is false even with no read, so the error replaces the loading
    /// state rather than sitting beside it.
    /// </summary>
    public required string? LoadError { get; init; }
    public required bool WorksInSprints { get; init; }

    /// <summary>Only an owner changes a setting. Everyone else sees it as it’s set, the way a person
    /// sees any other setting in this window.</summary>
    public required bool CanSwitch { get; init; }

    /// <summary>Set while sprints work and one is still open — someone moved it on a parallel client,
    /// or it was never closed — so the switch can’t offer “turn sprints off”. It says so and leads to
    /// the steps that do that machinery, rather than offering working tasks as a way out.</summary>
    public required string? StillOpenLine { get; init; }

    /// <summary>
    /// Offered only with write access, a read in hand and sprints not yet on. It is never offered
    /// while loading.
    /// </summary>
    public required bool OffersStart { get; init; }

    /// <summary>What an owner sees when there’s nothing to begin — and why this is where it is: a
    /// person who turned sprints on in the middle of working the way they already were didn’t want
    /// them, and “Begin” asked them to go find it in another section. “Begin” meant six different
    /// things across two screens and two clients; this names the one it does here, before the fields.</summary>
    public required string StartTitle { get; init; }

    /// <summary>
    /// Null whenever sprints already work, so a draft left in the state isn't shown over a running
    /// sprint.
    /// </summary>
    public required SprintOneDraft? Start { get; init; }
    public required bool CanChangeStart { get; init; }
    public required bool OffersUnfinishedTasks { get; init; }

    /// <summary>The sentences the service is shown — before those of a client of an older build last
    /// set the rule — and the rule that’s there when nothing was ever set. Which it is decides which
    /// text the person saved may still be sent back unchanged, when the field is blank.</summary>
    public required AgentRule Coordinate { get; init; }

    public required AgentRule Propose { get; init; }

    /// <summary>
    /// Also needs the settings to have loaded and no write to be in flight.
    /// </summary>
    public required bool CanChange { get; init; }
    public required string? Message { get; init; }
    public required bool MessageIsError { get; init; }

    /// <summary>Which of the agents that have connected a rule names — though not in what state they
    /// left their connection in. Revoking one doesn’t unname it: what’s already decided about a task
    /// stands, and coming back later comes back with the same rule. How to tell revoking from coming
    /// back apart is open.</summary>
    public ImmutableArray<(Guid Id, string Label)> Agents { get; init; } = [];

    /// <summary>
    /// How many more agents than the list shows a rule names. A rule that names someone with no
    /// connection here can only be cleared from the person’s list by naming someone else, so this
    /// isn’t a detail nobody will act on.
    /// </summary>
    public int UnlistedChosen(AgentRule rule)
        => rule is not AgentRule.Listed named ? 0
           : named.AgentIds.Count(id => !Agents.Any(agent => agent.Id == id));

    /// <summary>What to say about those agents. Worded for the case it arises in — a rule that
    /// named someone who’s since revoked — rather than as a default; see <see cref="UnlistedChosen"/>.</summary>
    public string? UnlistedLine(AgentRule rule)
    {
        // For example, a rule naming three agents, two of them listed, gives 1. A rule that isn't
        // Listed gives 0 and no line.
        var chosen = UnlistedChosen(rule);
        return chosen <= 0 ? null : BriefWords.MoreAgentsChosen(chosen);
    }

    /// <summary>One sentence for the kind of rule, in the person’s words rather than the type’s name.</summary>
    public static string RuleTitle(AgentRule rule) => rule switch
    {
        AgentRule.OwnersAgents => "The owners’ agents",
        AgentRule.Listed => "Only the agents chosen here",
        _ => "Set on a newer version of Welsabex",
    };

    /// <summary>
    /// What the shown sprints reading says this section sees, and under whom. The agents are the
    /// ones the person’s own list of agent connections can be pointed at: a connection that’s since
    /// been revoked is kept on the list — it may still come back — but isn’t offered again. Those
    /// the rule already names are named in the line under either way, so nothing is lost in setting
    /// a rule up afresh.
    /// </summary>
    public static SprintsSettingsPresentation From(
        SprintsSettingsState state,
        System.Collections.Generic.IEnumerable<AgentConnection>? connections = null)
    {
        // A null state throws, but null connections only leave the agent list empty.
        ArgumentNullException.ThrowIfNull(state);
        if (state.Target is null) return null!;

        var read = state.Read;
        // With no read yet (loading or failed), both flags count as false. Nothing is writable,
        // and sprints read as off.
        var canWrite = read?.CanWrite == true;
        var worksInSprints = read?.WorksInSprints == true;
        // True only when sprints are on and the read says they can't be turned off yet. The same
        // flag locks the switch and sets StillOpenLine, so the two always appear together.
        var offersTurnOff = read is not null && worksInSprints && !BriefReads.CanTurnSprintsOff(read);

        // Agents keep only this project's rows that have an agent and aren't revoked. Duplicate
        // ids collapse to their first row, and the list is sorted by label, ignoring case, in the
        // current culture.
        return new SprintsSettingsPresentation
        {
            IsLoading = read is null && state.LoadError is null,
            LoadError = state.LoadError,
            WorksInSprints = worksInSprints,
            CanSwitch = canWrite && !state.IsWriting && !offersTurnOff,
            StillOpenLine = offersTurnOff ? "End every open sprint before turning off Work in sprints." : null,
            OffersStart = canWrite && read is not null && !worksInSprints,
            StartTitle = read is { HasEverHadASprint: true } ? "Start a sprint now" : "Start Sprint 1",
            Start = worksInSprints ? null : state.Start,
            CanChangeStart = canWrite && state.CanChangeStart,
            OffersUnfinishedTasks = read is not null && BriefReads.OffersUnfinishedTasks(read),
            Coordinate = state.ShownCoordinate,
            Propose = state.ShownPropose,
            CanChange = canWrite && !state.IsWriting && state.Settings is not null,
            Message = state.Message,
            MessageIsError = state.MessageIsError,
            Agents = connections is null ? [] : connections
                .Where(row => row.ProjectId == state.Target.ProjectId && row.Agent is not null && row.RevokedAt is null)
                .Select(row => (row.Agent!.AgentId, row.Agent.Label))
                .DistinctBy(agent => agent.AgentId)
                .OrderBy(agent => agent.Label, StringComparer.CurrentCultureIgnoreCase)
                .ToImmutableArray(),
        };
    }
}

/// <summary>What “which agents” becomes when someone ticks or unticks one: named, never all of them.</summary>
public static class AgentRules
{
    /// <summary>The rule a rule becomes when an agent is ticked or not, kept explicit — ticking one that was
    /// never named names that one agent and no other, so the rule never silently widens to “everyone”.</summary>
    public static AgentRule.Listed Toggled(AgentRule current, Guid agent, bool included)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Any rule that isn't Listed, such as the owners' agents, starts from nobody. Ticking then
        // gives just that agent, and unticking gives an empty list.
        var named = current is AgentRule.Listed listed ? listed.AgentIds : [];
        // Distinct keeps a second tick from naming an agent twice. Ordering by the hyphenated id
        // text means the same set always comes out in the same order, whatever order it was ticked
        // in.
        return new AgentRule.Listed((included ? named.Append(agent).Distinct() : named.Where(id => id != agent))
            .OrderBy(id => id.ToString("D"), StringComparer.Ordinal).ToImmutableArray());
    }
}
