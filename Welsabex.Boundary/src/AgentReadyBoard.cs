using System;
using System.Collections.Generic;
using System.Linq;

namespace Welsabex.Boundary;

/// <summary>The agent board: the top strip (sync time · stale banner · provider filter · sprint picker),
/// the three-lane session board (<see cref="Lanes"/>), and the right rail (<see cref="Selected"/> /
/// <see cref="Sprints"/>).</summary>
public sealed record AgentReadyBoard(
    DateTimeOffset? ReportsSyncedAt,
    AgentStaleBanner? StaleBanner,
    AgentProviderFilter Filter,
    AgentLanes Lanes,
    AgentSelection Selected,
    SprintFilter? SprintPick = null,
    IReadOnlyList<SprintPickerEntry>? SprintPicker = null,
    IReadOnlyList<AgentMachineChip>? Machines = null,
    IReadOnlyList<AgentCard>? TechDebtDrawer = null)
{
    /// <summary>Which sprints the picker offers and which one is selected — the "sprint switcher".</summary>
    public SprintPickEcho Sprints => SprintPickEcho.From(SprintPick, SprintPicker);
}

/// <summary>The banner shown when the synced reports are stale.</summary>
public sealed record AgentStaleBanner(string Text);

/// <summary>The provider filter; a null <see cref="Selected"/> means no provider is chosen.</summary>
public sealed record AgentProviderFilter
{
    public AgentProviderFilter(AgentProvider? selected, IReadOnlyList<AgentProviderOption> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The options are copied once, so the check below and the stored Options see the same
        // items, and later changes to the caller's collection do not reach the filter.
        IReadOnlyList<AgentProviderOption> materialized = [.. options];

        // A null selection skips the check. With an empty options list, any non-null selection
        // throws, because All over no items is true.
        if (selected is { } provided && materialized.All(option => option.Provider != provided))
        {
            throw new ArgumentException(
                $"The selected provider {provided} is not among the options.",
                nameof(selected));
        }

        Selected = selected;
        Options = materialized;
    }

    public AgentProvider? Selected { get; }
    public IReadOnlyList<AgentProviderOption> Options { get; }
}

public sealed record AgentProviderOption(AgentProvider Provider, string Title);

public sealed record AgentLanes(AgentLane Backlog, AgentLane InProgress, AgentDoneLane Done);

public sealed record AgentLane(string Title, int Count, AgentLaneContent<AgentCard> Content);

/// <summary>
/// Unlike the other lanes, the done lane's Count may be null.
/// </summary>
public sealed record AgentDoneLane(
    string Title,
    int? Count,
    AgentDoneWindowChoice DoneWindow,
    AgentLaneContent<AgentDoneCard> Content);
