/*
 * Builds the view data for agent cards. AgentCardBrief holds one card's icon, title, machine and
 * the actions it offers. AgentsBrief wraps a function that gives a brief, or null, for a given
 * card and lane.
 */
using System.Collections.Immutable;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

public sealed record AgentCardBrief
{
    public AgentCardBrief(
        string KindIcon,
        string KindTitle,
        string Machine,
        TechDebtMoveOffer MoveToTechDebt,
        ImmutableArray<RunsOnEntry> RunsOn)
    {
        this.KindIcon = KindIcon;
        this.KindTitle = KindTitle;
        this.Machine = Machine;
        this.MoveToTechDebt = MoveToTechDebt;
        this.RunsOn = RunsOn;
    }

    public string KindIcon { get; init; }

    public string KindTitle { get; init; }

    public string Machine { get; init; }

    public TechDebtMoveOffer? MoveToTechDebt { get; init; }

    public ImmutableArray<RunsOnEntry> RunsOn { get; init; }

    /// <summary>
    /// True when a tech-debt move is offered or RunsOn has at least one entry; a default RunsOn
    /// counts as empty rather than throwing.
    /// </summary>
    public bool HasActions => MoveToTechDebt is not null || !RunsOn.IsDefaultOrEmpty;

    public bool Busy { get; init; }

    /// <summary>
    /// RunsOn is compared element by element through spans, so a default array and an empty array
    /// compare equal.
    /// </summary>
    public bool Equals(AgentCardBrief? other) =>
        other is not null
        && KindIcon == other.KindIcon
        && KindTitle == other.KindTitle
        && Machine == other.Machine
        && Equals(MoveToTechDebt, other.MoveToTechDebt)
        && RunsOn.AsSpan().SequenceEqual(other.RunsOn.AsSpan())
        && Busy == other.Busy;

    /// <summary>
    /// Combines only some of the members that Equals compares, so cards that are equal still hash
    /// alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(KindIcon, Machine, MoveToTechDebt, RunsOn.AsSpan().Length);

    public void Deconstruct(
        out string KindIcon,
        out string KindTitle,
        out string Machine,
        out TechDebtMoveOffer? MoveToTechDebt,
        out ImmutableArray<RunsOnEntry> RunsOn)
    {
        KindIcon = this.KindIcon;
        KindTitle = this.KindTitle;
        Machine = this.Machine;
        MoveToTechDebt = this.MoveToTechDebt;
        RunsOn = this.RunsOn;
    }
}

public sealed record AgentsBrief(
    Func<AgentCard, AgentCardLane, AgentCardBrief?> Card)
{
    /// <summary>
    /// Gives null for every card and lane.
    /// </summary>
    public static AgentsBrief None { get; } = new((_, _) => null);

    public static AgentsBrief For(ShellState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        // The agents brief and pending kinds are read once here, and every call to the returned
        // function reuses them.
        var agents = state.BriefOf(SprintSurface.Agents);
        var pending = state.PendingKinds;
        return new((card, lane) => BoardSprintPresentation.AgentCard(agents, pending, card, lane));
    }
}
