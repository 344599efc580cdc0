using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

using SharedApi = Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>Sprint coordination on a brief's advanced view.</summary>
public sealed record SprintsSettingsState
{
    /// <summary>The brief this section was loaded for.</summary>
    public BriefTarget? Target { get; init; }

    /// <summary>The briefing, while one has been read.</summary>
    public SharedApi.BriefRead? Read { get; init; }

    /// <summary>The settings the process resolves, while known.</summary>
    public SharedApi.BriefSettings? Settings { get; init; }

    /// <summary>True while the briefing is being read.</summary>
    public bool IsLoading { get; init; }

    /// <summary>A sentence naming a briefing that could not be read, if any.</summary>
    public string? LoadError { get; init; }

    /// <summary>Counts workspace loads; a stale one must not overwrite a fresh one.</summary>
    public int Generation { get; init; }

    /// <summary>The state before any brief has been loaded.</summary>
    public static SprintsSettingsState Initial { get; } = new();

    /// <summary>The first sprint being created, in progress, while the operator is choosing its times.</summary>
    public SprintOneDraft? Start { get; init; }

    /// <summary>True while a lifecycle command and its consequential writes are in flight.</summary>
    public bool IsWriting { get; init; }

    /// <summary>A sentence about the last confirmation or command, if one passed.</summary>
    public string? Message { get; init; }

    /// <summary>Which setting the sentence is about.</summary>
    public SettingsAction? MessageFor { get; init; }

    /// <summary>True when that sentence reports a refusal.</summary>
    public bool MessageIsError { get; init; }

    /// <summary>Unconfirmed sprint lifecycle command. Null when none is outstanding.</summary>
    public SentSettings? Sending { get; init; }

    /// <summary>Sprint setting commands being retried, by setting.</summary>
    public ImmutableDictionary<SettingsAction, SentSettings> HeldWrites { get; init; }
        = ImmutableDictionary<SettingsAction, SentSettings>.Empty;

    /// <summary>The held write for an action, if that action is being retried.</summary>
    public SentSettings? Held(SettingsAction action) => HeldWrites.GetValueOrDefault(action);

    /// <summary>True while the operator is choosing which agents coordinate: the agent list is shown even once a choice has been made.</summary>
    public bool ChoosingCoordinators { get; init; }

    /// <summary>True while the operator is choosing which agents may propose work.</summary>
    public bool ChoosingProposers { get; init; }

    /// <summary>True while the draft first sprint may be changed: nothing is being written and no held write carries a start.</summary>
    public bool CanChangeStart => !IsWriting && Held(SettingsAction.WorkInSprints)?.Write.Start is null;

    /// <summary>The coordinating agents as they are to be shown: an empty list while choosing, so the choice has something to offer.</summary>
    public SharedApi.AgentRule? ShownCoordinate =>
        ChoosingCoordinators ? new SharedApi.AgentRule.Listed([]) : Settings?.Coordinate;

    /// <summary>The proposing agents as they are to be shown, likewise.</summary>
    public SharedApi.AgentRule? ShownPropose =>
        ChoosingProposers ? new SharedApi.AgentRule.Listed([]) : Settings?.Propose;

    /// <summary>For another brief: keeps the generation, so a load already running still lands.</summary>
    public SprintsSettingsState For(BriefTarget target) =>
        Target == target ? this : new SprintsSettingsState { Target = target, Generation = Generation };

    /// <summary>Called when a load begins.</summary>
    public SprintsSettingsState Loading(int generation) =>
        this with { IsLoading = true, Generation = generation };

    /// <summary>Called when a load lands; a stale generation is ignored.</summary>
    public SprintsSettingsState Loaded(int generation, SharedApi.BriefRead read, SharedApi.BriefSettings settings)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(settings);
        // A load that began before a newer one is ignored. For example, loads 3 and 4 overlap, and
        // load 3's result arrives once Generation is 4.
        if (generation != Generation)
        {
            return this;
        }

        // A held write the refresh shows had landed is retired and takes its
        // sentence with it; one that has not landed keeps both. Nothing is
        // retired while a command is in flight.
        var retired = IsWriting
            ? []
            : HeldWrites
                .Where(held => ShowsLanded(held.Value.Write, read, settings))
                .Select(held => held.Key)
                .ToList();
        // The sentence is dropped only when it was about a setting whose held write just retired;
        // a sentence about another setting stays.
        var retiresMessage = MessageFor is { } messageFor && retired.Contains(messageFor);

        return this with
        {
            Read = read,
            Settings = settings,
            IsLoading = false,
            LoadError = null,
            HeldWrites = HeldWrites.RemoveRange(retired),
            Message = retiresMessage ? null : Message,
            MessageFor = retiresMessage ? null : MessageFor,
            MessageIsError = !retiresMessage && MessageIsError,
            // Once sprints are on there is no first sprint left to draft.
            Start = read.WorksInSprints ? null : Start,
        };
    }

    /// <summary>Called when a load fails, for the generation a refresh is for.</summary>
    public SprintsSettingsState LoadFailed(int generation, string message) =>
        generation == Generation ? this with { IsLoading = false, LoadError = message } : this;

    /// <summary>Ticking or unticking a first sprint to start with sprints.</summary>
    public SprintsSettingsState StartTicked(bool ticked, DeviceDay day)
    {
        // A start can only be drafted while sprints are off and the draft may still change.
        if (Read is not { } read || read.WorksInSprints || !CanChangeStart)
        {
            return this;
        }
        if (!ticked)
        {
            return this with { Start = null };
        }
        // Fresh gives nothing when the device's time zone can't be used.
        if (SprintOneDraft.Fresh(day, read.Sections.Impact.Text, read.DocumentRevision) is not { } draft)
        {
            return this with
            {
                Message = "This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it.",
                MessageFor = SettingsAction.WorkInSprints,
                MessageIsError = true,
            };
        }
        return this with { Start = draft, Message = null, MessageFor = null };
    }

    /// <summary>Offers one edit of the draft first sprint.</summary>
    public SprintsSettingsState StartChanged(Func<SprintOneDraft, SprintOneDraft> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        if (Start is not { } start || !CanChangeStart)
        {
            return this;
        }
        return this with { Start = change(start) };
    }

    /// <summary>
    /// Turning sprints on or off, unless a command is already going. Off is
    /// allowed only once no open sprint would be left stranded.
    /// </summary>
    /// <remarks>
    /// Enabling it with no start entered starts nothing today.
    /// </remarks>
    public (SprintsSettingsState State, SentSettings? Sent) Switching(bool on, DeviceDay day, Guid freshCommandId)
    {
        // Asking for the state sprints are already in sends nothing.
        if (Read is not { } read || !read.CanWrite || IsWriting || on == read.WorksInSprints)
        {
            return (this, null);
        }
        if (!on && !BriefReads.CanTurnSprintsOff(read))
        {
            return (this with
            {
                Message = "End every open sprint before turning off Work in sprints.",
                MessageFor = SettingsAction.WorkInSprints,
                MessageIsError = true,
            }, null);
        }
        SharedApi.SprintStart? start = null;
        // The draft is used only when turning sprints on. Turning them off ignores any draft.
        if (on && Start is { } draft)
        {
            // A fault is a sentence to show; the draft is kept so it can be corrected.
            var (built, fault) = draft.ToStart(day);
            if (fault is not null)
            {
                return (this with
                {
                    Message = fault,
                    MessageFor = SettingsAction.WorkInSprints,
                    MessageIsError = true,
                }, null);
            }
            start = built;
        }
        // Start! cannot be null here, since start is set only when Start held a draft.
        return Writing(new SharedApi.BriefSettingsWrite
        {
            WorksInSprints = on,
            Start = start,
            // Carry-over only with a first sprint, and only where the brief offers it.
            WithUnfinishedTasks = start is not null && Start!.WithUnfinishedTasks
                && BriefReads.OffersUnfinishedTasks(read),
        }, freshCommandId);
    }

    /// <summary>A coordinating or proposing rule picked, unless a command is already going.</summary>
    public (SprintsSettingsState State, SentSettings? Sent) RuleChosen(bool coordinate, SharedApi.AgentRule rule, Guid freshCommandId)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // An Unknown rule is never written back.
        if (Read is not { CanWrite: true } || Settings is not { } settings || IsWriting || rule is SharedApi.AgentRule.Unknown)
        {
            return (this, null);
        }
        var current = coordinate ? settings.Coordinate : settings.Propose;
        // An empty list is the signal to start choosing agents, not a rule to store.
        if (rule is SharedApi.AgentRule.Listed { AgentIds.IsEmpty: true })
        {
            // An empty list writes nothing: it opens the agent list to choose
            // from, unless a list is already the rule.
            var choosing = current is not SharedApi.AgentRule.Listed;
            return (coordinate
                ? this with { ChoosingCoordinators = choosing }
                : this with { ChoosingProposers = choosing }, null);
        }

        var entered = coordinate
            ? this with { ChoosingCoordinators = false }
            : this with { ChoosingProposers = false };
        // Choosing always ends here, but a rule equal to the current one sends nothing.
        return current == rule
            ? (entered, null)
            : entered.Writing(
                coordinate
                    ? new SharedApi.BriefSettingsWrite { Coordinate = rule }
                    : new SharedApi.BriefSettingsWrite { Propose = rule },
                freshCommandId);
    }

    /// <summary>An agent ticked in or out of a list being chosen, which is resent whole.</summary>
    /// <remarks>
    /// Refused with nothing ticked, since then no agent could coordinate or
    /// propose. Untaking a coordinator is not this move.
    /// </remarks>
    public (SprintsSettingsState, SentSettings?) AgentTicked(bool coordinate, Guid agent, bool included, Guid freshCommandId)
    {
        // While choosing, the shown rule is an empty list, so the first tick builds the list from
        // nothing rather than from the stored rule.
        if ((coordinate ? ShownCoordinate : ShownPropose) is not { } current || current is not SharedApi.AgentRule.Listed)
        {
            return (this, null);
        }
        var ruling = AgentRules.Toggled(current, agent, included);
        // A list with no agents is never sent. It would mean no agent could coordinate or propose.
        if (!ruling.AgentIds.IsEmpty)
        {
            // This goes through RuleChosen, so its checks for write permission, a known settings
            // state and no command in flight still apply.
            return RuleChosen(coordinate, ruling, freshCommandId);
        }
        return (this with
        {
            Message = "Tick at least one agent. With none chosen, no agent could coordinate or propose.",
            MessageFor = SettingsAction.AgentRules,
            MessageIsError = true,
        }, null);
    }

    /// <summary>
    /// Clears the coordinator, unless a command is already going.
    /// </summary>
    public (SprintsSettingsState State, SentSettings? Sent) Clearing(Guid freshCommandId)
    {
        if (Read is not { CanWrite: true } || IsWriting)
        {
            return (this, null);
        }
        return Writing(
            new SharedApi.BriefSettingsWrite { ClearCoordinator = true },
            freshCommandId);
    }

    /// <summary>The words the last sprint writing earned.</summary>
    public SprintsSettingsState Landed(SentSettings sent, SharedApi.BriefWriteResult result)
    {
        ArgumentNullException.ThrowIfNull(sent);
        ArgumentNullException.ThrowIfNull(result);
        // A result for any command other than the one in flight is ignored, so a late reply cannot
        // clear a newer write.
        if (Sending != sent)
        {
            return this;
        }
        return this with
        {
            IsWriting = false,
            Sending = null,
            HeldWrites = HeldWrites.Remove(sent.Action),
            // Once sprints are on, the first sprint is no longer a draft.
            Start = sent.Write.WorksInSprints.GetValueOrDefault() ? null : Start,
            Message = sent.Write.ClearCoordinator
                ? result.FactCount switch
                {
                    > 0 => "The coordinator was cleared.",
                    0 => "No agent was coordinating, so there was nothing to clear.",
                    _ => null,
                }
                : null,
            MessageFor = sent.Action,
            MessageIsError = false,
        };
    }

    /// <summary>
    /// A refusal of the command in flight; one that means the write had
    /// landed is taken as landed.
    /// </summary>
    public SprintsSettingsState Refused(SentSettings sent, SharedApi.BriefRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(sent);
        ArgumentNullException.ThrowIfNull(refusal);
        if (Sending != sent)
        {
            return this;
        }
        // Some refusals mean the write had already been applied, such as a resend of a command
        // that landed; these finish like a success with no result facts.
        if (BriefRefusals.MeansLanded(refusal))
        {
            return Landed(sent, SharedApi.BriefWriteResult.None);
        }
        // True when the refused command was already held, meaning this was a retry. The sentence
        // and the choice to keep holding both depend on it.
        var heldStillHere = Held(sent.Action) == sent;
        return this with
        {
            IsWriting = false,
            Sending = null,
            Message = BriefRefusals.Sentence(refusal, BriefCommandKind.Settings, heldStillHere),
            MessageFor = sent.Action,
            MessageIsError = true,
            HeldWrites = BriefRefusals.Holds(refusal, heldStillHere)
                ? HeldWrites.SetItem(sent.Action, sent)
                : HeldWrites.Remove(sent.Action),
        };
    }

    private (SprintsSettingsState State, SentSettings? Sent) Writing(
        SharedApi.BriefSettingsWrite write,
        Guid freshCommandId)
    {
        // The action decides which held slot this write shares with earlier attempts.
        var action = SettingsActions.Of(write);
        var held = Held(action);
        // Only one write per setting can be held. A different write for that setting is refused
        // here until the held one lands or is dropped; resending the same write is allowed.
        if (held is not null && held.Write != write)
        {
            // A different write for the same setting is still held for retry.
            return (this with
            {
                Message = "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.",
                MessageFor = action,
                MessageIsError = true,
            }, null);
        }
        // A retry resends the held command as it stands, with its original command id, so
        // freshCommandId is used only when nothing is held for this setting.
        var honest = held ?? new SentSettings(write, freshCommandId);
        return (this with
        {
            IsWriting = true,
            Sending = honest,
            Message = null,
            MessageFor = null,
        }, honest);
    }

    /// <summary>True when a workspace reading shows a resent settings write has already landed.</summary>
    private static bool ShowsLanded(
        SharedApi.BriefSettingsWrite write,
        SharedApi.BriefRead read,
        SharedApi.BriefSettings settings) =>
        !write.ClearCoordinator
        && (write.WorksInSprints is not { } on || read.WorksInSprints == on)
        && (write.Coordinate is not { } coordinate || settings.Coordinate == coordinate)
        && (write.Propose is not { } propose || settings.Propose == propose)
        && (write.Start is not { } start
            || read.SprintsOpen.Any(sprint => sprint.Starts == start.Starts && sprint.Ends == start.Ends));
}
