using System.Collections.Immutable;

using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// One running visit to the Brief. It is passed around whole. <see cref="Closed"/> is the state
/// with no Brief open, and leaving the Brief means going back to it. Opening another target then
/// reads as this visit having changed, so a draft or a queued write cannot carry across to the
/// wrong project.
/// </summary>
public sealed record BriefPageState
{
    public static BriefPageState Closed { get; } = new();

    /// <summary>Which project the Brief is for, or null when the Brief is closed.</summary>
    public BriefTarget? Target { get; init; }

    public bool IsOpen => Target is not null;

    /// <summary>What the Brief says now, replaced by every fetch that succeeds.</summary>
    public BriefRead? Read { get; init; }

    public bool IsLoading { get; init; }

    /// <summary>
    /// Why the last fetch failed, or null. <see cref="Read"/> is only ever a read that succeeded,
    /// so a project whose first fetch failed has no read to show. The failure is held here,
    /// and cleared by the next attempt that succeeds.
    /// </summary>
    public string? LoadError { get; init; }

    /// <summary>A number that changes with every fetch, so that a slow one finishing into a newer
    /// visit is dropped rather than pasted over it.</summary>
    public int Generation { get; init; }

    /// <summary>Editing a block of the brief together.</summary>
    public BriefEdit? Edit { get; init; }

    /// <summary>Asking before something hard to undo.</summary>
    public BriefConfirm? Confirm { get; init; }

    /// <summary>Something the doer needs to be told that is not tied to one block.</summary>
    public string? Notice { get; init; }

    /// <summary>A note about one sprint, shown under its heading whatever you are doing now — a
    /// refusal that came back late. Moving to another project drops the visit that holds these,
    /// which is the rule for anything tied to one.</summary>
    public ImmutableDictionary<Guid, string> SprintNotices { get; init; } =
        ImmutableDictionary<Guid, string>.Empty;

    /// <summary>Past sprints shown expanded. By id, so the choice survives the read being replaced.</summary>
    public ImmutableHashSet<Guid> Expanded { get; init; } = ImmutableHashSet.Create<Guid>();

    /// <summary>Which pane is showing: the brief or its sprints.</summary>
    public BriefPage Page { get; init; } = BriefPage.Sprints.Instance;

    /// <summary>Whether this person may change the brief — what the server said, and what the shell
    /// repeats so the edit pencils are not shown where they would be turned away.</summary>
    public bool CanWrite => Read?.CanWrite == true;

    /// <summary>Anything write-shaped in flight. While this holds, nothing else starts.</summary>
    public bool IsWriting => Edit?.Phase is BriefEditPhase.Saving || Confirm?.IsSending == true;

    /// <summary>Showing this project's brief. No writes, no confirmations: this is where a visit
    /// begins, not a step inside one.</summary>
    public BriefPageState Opened(BriefTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // A different project starts a blank visit: no read, edit, decision, notices or expanded
        // sprints come with it. Only Generation is carried across, so the count goes on from where
        // it was instead of starting again.
        return Target == target ? this : new BriefPageState { Target = target, Generation = Generation };
    }

    /// <summary>The hash was cleared. Forgets everything: a draft, a decision, the last read of this
    /// project — so that anything in flight for it lands on a closed brief and is dropped, rather
    /// than on one that was only switched away from.</summary>
    public BriefPageState Closing() => IsOpen ? Closed with { Generation = Generation } : this;

    /// <summary>A fetch began. The generation is the one the response going out carries.</summary>
    public BriefPageState Loading(int generation) => this with { IsLoading = true, Generation = generation };

    /// <summary>A fetch finished. A response from an older generation is dropped, because the doer
    /// has almost certainly moved on by the time a slow bus carries it in.</summary>
    public BriefPageState Loaded(int generation, BriefRead read)
    {
        ArgumentNullException.ThrowIfNull(read);
        // A closed Brief drops the answer as well, even when the generation matches.
        if (generation != Generation || !IsOpen) return this;
        // Ids of past sprints in the new read. Only these may stay expanded.
        ImmutableHashSet<Guid> kept = read.SprintsClosed.Select(s => s.Id).ToImmutableHashSet();
        return this with
        {
            Read = read,
            IsLoading = false,
            LoadError = null,
            Edit = Edit is null ? null : Reconciled(Edit, read),
            Confirm = Confirm is null ? null : Reconciled(Confirm, read),
            // A refusal note survives a refresh for as long as its sprint is still ongoing.
            SprintNotices = ImmutableDictionary.ToImmutableDictionary(
                SprintNotices.Where(notice => read.Open(notice.Key) is not null)),
            // Only past sprints can be expanded, so any other id is dropped.
            Expanded = Expanded.Intersect(kept),
        };
    }

    /// <summary>A fetch failed. Only the fetch of this visit's generation counts. <see cref="Read"/>
    /// stays whatever it was — which, for a project that has never loaded, is nothing at all — so
    /// the failure is what the pane shows instead.</summary>
    public BriefPageState LoadFailed(int generation, string message)
        => generation == Generation && IsOpen ? this with { IsLoading = false, LoadError = message } : this;

    // ---------------------------------------------------------------------------------------------
    // Editing
    // ---------------------------------------------------------------------------------------------

    /// <summary>Start editing one of the six blocks. Refused where nothing may be written.</summary>
    public BriefPageState EditingSection(BriefSectionName name, Guid commandId)
    {
        if (!CanOpenAnEdit || Read is not { } read) return this;
        BriefSection section = read.Sections.Section(name);
        return this with
        {
            Edit = new BriefEdit.Section(section, section, string.Empty)
            {
                CommandId = commandId,
                BaseRevision = read.DocumentRevision,
                Phase = new BriefEditPhase.Editing(),
            },
            Notice = null,
        };
    }

    /// <summary>
    /// Start a new sprint, two weeks from this device's day. When that day is not one Welsabex can
    /// place, the doer gets a notice instead of a guessed default.
    /// </summary>
    public BriefPageState NewSprint(DeviceDay day, Guid commandId)
    {
        ArgumentNullException.ThrowIfNull(day);
        if (!CanOpenAnEdit || Read is not { WorksInSprints: true } read) return this;
        DateOnly starts;
        DateOnly ends;
        // Both an unplaceable day and a day Prefill yields no span for end up in the notice
        // branch.
        if (day is DeviceDay.Valid valid && SprintDates.Prefill(
            valid.Today, SprintPreset.TwoWeeks, SprintDates.DefaultWorkWeek) is var (a, b))
        { starts = a; ends = b; }
        else
        {
            // The doer is not told which mechanism holds the device's day; they are told the
            // thing that cannot work.
            return this with { Notice = "This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it." };
        }
        return this with
        {
            Edit = new BriefEdit.NewSprint(string.Empty, starts, ends, read.Sections.Impact.Text, read.Sections.Impact.Text,
                read.SprintsOpen.Select(s => s.Id).Concat(read.SprintsClosed.Select(s => s.Id)).ToImmutableHashSet())
            {
                CommandId = commandId,
                BaseRevision = read.DocumentRevision,
                Phase = new BriefEditPhase.Editing(),
            },
            Notice = null,
        };
    }

    /// <summary>Edit an ongoing sprint — goal, dates, by-name impact.</summary>
    public BriefPageState EditingSprint(Guid sprintId, Guid commandId)
    {
        if (!CanOpenAnEdit || Read is not { WorksInSprints: true } read) return this;
        if (read.Open(sprintId) is not { } sprint) return this;
        // A sprint with no goal is edited as empty text.
        string goal = sprint.Goal ?? string.Empty;
        // Opening this editor also clears that sprint's refusal note.
        return this with
        {
            Edit = new BriefEdit.Sprint(
                sprint.Id, sprint.Number, goal, goal, sprint.Starts, sprint.Ends,
                sprint.Starts, sprint.Ends, sprint.WorkWeek,
                read.Sections.Impact.Text, read.Sections.Impact.Text)
            {
                CommandId = commandId,
                BaseRevision = read.DocumentRevision,
                Phase = new BriefEditPhase.Editing(),
            },
            Notice = null,
            SprintNotices = SprintNotices.Remove(sprintId),
        };
    }

    /// <summary>One keystroke's worth of a block.</summary>
    public BriefPageState SectionChanged(BriefSectionEdit change)
    {
        // Typing is gated per block, so a block can be locked while the editor stays open.
        if (Edit is not BriefEdit.Section section || !section.CanTypeIn(BriefSectionNames.Key(section.Base.Name))) return this;
        return this with { Edit = section with { Typed = BriefSectionEdits.Apply(section.Typed, change) } };
    }

    /// <summary>The cost, as typed. Capped, so what is kept here is what will submit.</summary>
    public BriefPageState ReasonChanged(string reason)
    {
        // The reason is capped at 500 characters, and goal and impact at 2000. Text past the cap
        // is turned away, not cut.
        if (Edit is not BriefEdit.Section section || !section.CanType || !BriefTextLimits.Admits(reason, section.Reason, BriefTextLimits.Reason)) return this;
        return this with { Edit = section with { Reason = reason } };
    }

    private static bool Admits(string next, string current)
        => BriefTextLimits.Admits(next, current, BriefTextLimits.Entry);

    /// <summary>The goal, as typed — for a new sprint or an ongoing one being edited.</summary>
    public BriefPageState GoalChanged(string goal)
    {
        if (Edit is BriefEdit.NewSprint { CanType: true } fresh && Admits(goal, fresh.Goal))
            return this with { Edit = fresh with { Goal = goal } };
        // An ongoing sprint gates goal and impact per block, so one can be locked while the other
        // takes input.
        if (Edit is BriefEdit.Sprint edit && edit.CanTypeIn(BriefSectionKey.Sprint) && Admits(goal, edit.Goal))
            return this with { Edit = edit with { Goal = goal } };
        return this;
    }

    /// <summary>The By-name impact, as typed — for a new or an ongoing sprint.</summary>
    public BriefPageState ImpactChanged(string impact)
    {
        if (Edit is BriefEdit.NewSprint { } fresh && fresh.CanTypeIn(BriefSectionKey.Impact) && Admits(impact, fresh.Impact))
            return this with { Edit = fresh with { Impact = impact } };
        if (Edit is BriefEdit.Sprint edit && edit.CanTypeIn(BriefSectionKey.Impact) && Admits(impact, edit.Impact))
            return this with { Edit = edit with { Impact = impact } };
        return this;
    }

    /// <summary>Choose what happens to one block that moved away beneath what the doer wrote.</summary>
    public BriefPageState Choosing(BriefSectionKey section, BriefConflictChoice choice)
    {
        // Choose returns null for a choice the held conflict will not take, and then nothing
        // changes.
        if (Edit is BriefEdit edit && edit.Phase is BriefEditPhase.Conflict.Held held
            && held.Choose(section, choice) is { } next)
            return this with { Edit = edit with { Phase = next } };
        return this;
    }

    /// <summary>
    /// Submit once every block is chosen, under a fresh command id.
    /// </summary>
    public (BriefPageState State, BriefWrite? Write) Continuing(DeviceDay day, Guid freshCommandId)
    {
        // Only a conflict whose blocks are all chosen can continue, and never while another write
        // is in flight.
        if (Edit is not { Phase: BriefEditPhase.Conflict.Cleared } cleared || IsWriting) return (this, null);
        // Moving the phase back to Editing sends the take down Submitting's plain path, not the
        // resend or rebase branches. The fresh id goes onto both the edit and the write.
        var ready = cleared with { CommandId = freshCommandId, Phase = new BriefEditPhase.Editing() };
        return (this with { Edit = ready }).Submitting(day, freshCommandId);
    }

    /// <summary>New dates, as typed — for a new sprint or an ongoing one.</summary>
    public BriefPageState DatesChanged(DateOnly starts, DateOnly ends)
    {
        if (Edit is BriefEdit.NewSprint { CanType: true } fresh)
            return this with { Edit = fresh with { Starts = starts, Ends = ends } };
        if (Edit is BriefEdit.Sprint { CanType: true } edit)
            return this with { Edit = edit with { Starts = starts, Ends = ends } };
        return this;
    }

    /// <summary>A quick choice of spans, computed against this device's day and the default work week.</summary>
    public BriefPageState PresetChosen(SprintPreset preset, DeviceDay day)
    {
        ArgumentNullException.ThrowIfNull(day);
        // Presets apply only to a new sprint. An unplaceable day is ignored here without a notice.
        if (Edit is not BriefEdit.NewSprint || day is not DeviceDay.Valid valid) return this;
        // Going through DatesChanged keeps its CanType gate.
        return SprintDates.Prefill(valid.Today, preset, SprintDates.DefaultWorkWeek) is var (starts, ends)
            ? DatesChanged(starts, ends)
            : this;
    }

    /// <summary>Close the editor, unless a save is under way.</summary>
    public BriefPageState Cancelled()
        => Edit?.Phase is BriefEditPhase.Saving ? this : this with { Edit = null };

    /// <summary>
    /// What the doer asked for, against this device's day. A take that met a colleague's change
    /// is rebased onto the read it met before it is sent.
    /// </summary>
    public (BriefPageState State, BriefWrite? Write) Submitting(DeviceDay day, Guid freshCommandId)
    {
        ArgumentNullException.ThrowIfNull(day);
        if (Edit is not { } edit || !edit.CanSubmit || IsWriting || Read is not { } read)
            return (this, null);
        // A save whose delivery is unknown goes out again as it was first sent.
        if (edit.Phase is BriefEditPhase.Uncertain uncertain)
            return (this with { Edit = edit with { Phase = BriefEditPhase.Saving.Resend } }, uncertain.Sent);
        // A take that met a colleague is rebased onto the read it met, under a fresh command id.
        BriefEdit take = edit;
        BriefRead on = read;
        // A held conflict is rebased onto held.On, the read the take met, and not onto the current
        // Read. It also gets freshCommandId, so the rebased write has its own id.
        if (edit.Phase is BriefEditPhase.Conflict.Held held)
        {
            take = BriefRebase.Onto(edit, held, freshCommandId);
            on = held.On;
        }
        // For settles the outcome: a write to send, nothing to send, or a problem to show.
        BriefSubmit submit = BriefSubmit.For(take, on, day);
        if (submit is BriefSubmit.Send send)
        {
            BriefPageState next = this with
            {
                // Saving, not Editing: the write is under way and must be held until the server
                // has answered.
                Edit = take with { Phase = BriefEditPhase.Saving.Instance },
                Notice = null,
            };
            return (next, send.Write);
        }
        // Nothing changed, so the editor closes with no write.
        if (submit is BriefSubmit.Nothing)
            return (this with { Edit = null }, null);
        // The take is kept, rebased if it was, and goes back to Editing with the problem shown.
        if (submit is BriefSubmit.Problem problem)
            return (this with { Edit = take with { Phase = new BriefEditPhase.Editing(problem.Message) } }, null);
        return (this, null);
    }

    // ---------------------------------------------------------------------------------------------
    // Confirmations
    // ---------------------------------------------------------------------------------------------

    /// <summary>Ask before ending an ongoing sprint.</summary>
    public BriefPageState AskingToEnd(Guid sprintId, Guid commandId)
    {
        if (!CanOpenAConfirm || Read is not { WorksInSprints: true } read) return this;
        if (read.Open(sprintId) is not { } sprint) return this;
        return this with
        {
            Confirm = new BriefConfirm.End { SprintId = sprint.Id, Number = sprint.Number, CommandId = commandId },
            // Opening a decision about this sprint retires whatever a refusal left on it: the answer
            // a late note waited for is the one being asked for now, so the note reaches nobody.
            SprintNotices = SprintNotices.Remove(sprintId),
            Notice = null,
        };
    }

    /// <summary>Ask before reopening a past sprint, with no new end chosen yet.</summary>
    public BriefPageState AskingToReopen(Guid sprintId, Guid commandId)
    {
        if (!CanOpenAConfirm || Read is not { WorksInSprints: true } read) return this;
        if (read.Closed(sprintId) is not { } sprint) return this;
        // Nothing is seeded: a reopened sprint keeps its end unless the doer picks a new one.
        return this with
        {
            Confirm = new BriefConfirm.Reopen(null) { SprintId = sprint.Id, Number = sprint.Number, CommandId = commandId },
            Notice = null,
        };
    }

    /// <summary>The new end, clearing the old words about the dates.</summary>
    public BriefPageState ReopenEndChanged(DateOnly? ends)
        => Confirm is BriefConfirm.Reopen reopen && !Confirm.IsSending && Confirm.Sent is null
            ? this with { Confirm = reopen with { NewEnd = ends, Message = null } }
            : this;

    /// <summary>Back away from a decision. An answer being sent still leaves it open — it will
    /// settle, and the doer must be able to look at what became of the sprint.</summary>
    public BriefPageState ConfirmCancelled()
        => Confirm is { IsSending: false } ? this with { Confirm = null } : this;

    /// <summary>
    /// The doer agreed. Reopen dates are checked against the default work week so an answer no
    /// sprint could have is not sent at all; the server repeats the check, and its word wins.
    /// </summary>
    public (BriefPageState State, BriefWrite? Write) Confirming()
    {
        if (Confirm is not { IsSending: false } confirm || IsWriting || Read is not { } read) return (this, null);
        // An answer already sent goes out again as it was.
        if (confirm.Sent is { } resent) return (this with { Confirm = confirm with { IsSending = true, Message = null } }, resent);
        switch (confirm)
        {
            case BriefConfirm.End end:
                return (this with { Confirm = end with { IsSending = true, Message = null } },
                    new BriefWrite.EndSprint(end.SprintId) { CommandId = end.CommandId });
            case BriefConfirm.Reopen reopen:
                // The sprint is no longer past, so the decision closes without sending anything.
                if (read.Closed(reopen.SprintId) is not { } sprint) return (this with { Confirm = null }, null);
                SprintDatesCheck check = SprintDates.CheckReopen(
                    sprint.Starts, sprint.Ends, SprintDates.DefaultWorkWeek, reopen.NewEnd);
                // A null check counts as a pass.
                if (check is not null && !check.Fits)
                {
                    // IsSending stays false, so the doer can pick another end and agree again.
                    return (this with { Confirm = reopen with { Message = DatesProblem(check.Verdict) } }, null);
                }
                return (
                    this with { Confirm = reopen with { IsSending = true, Message = null } },
                    new BriefWrite.ReopenSprint(reopen.SprintId, reopen.NewEnd) { CommandId = reopen.CommandId });
            default:
                return (this, null);
        }
    }

    /// <summary>A write the server took. Closes the editor or the decision that sent it, and
    /// nothing else.</summary>
    public BriefPageState Landed(BriefWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Matched by command id, so an answer for an editor or decision that has since been
        // replaced changes nothing.
        return write switch
        {
            BriefWrite.EndSprint or BriefWrite.ReopenSprint when Confirm?.CommandId == write.CommandId
                => this with { Confirm = null },
            BriefWrite.Sections or BriefWrite.Start or BriefWrite.EditSprint when Edit?.CommandId == write.CommandId
                => this with { Edit = null },
            _ => this,
        };
    }

    /// <summary>A write the server turned away. Only the editor or decision that sent it hears
    /// about it.</summary>
    public BriefPageState Refused(BriefWrite write, BriefRefusal refusal, Guid nextCommandId)
    {
        ArgumentNullException.ThrowIfNull(write);
        ArgumentNullException.ThrowIfNull(refusal);
        bool isDecision = write is BriefWrite.EndSprint or BriefWrite.ReopenSprint;
        Guid? pending = isDecision ? Confirm?.CommandId : Edit?.CommandId;
        // A refusal is routed by kind: End and Reopen go to the decision, everything else to the
        // editor. If the command id differs, the refusal belongs to something no longer open and
        // is ignored.
        return pending == write.CommandId ? BriefRefusals.Apply(this, write, refusal, nextCommandId) : this;
    }

    /// <summary>Switch between the brief and its sprints.</summary>
    public BriefPageState Showing(BriefPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        return Page == page ? this : this with { Page = page };
    }

    /// <summary>Expand or collapse a past sprint.</summary>
    public BriefPageState Toggled(Guid sprintId)
    {
        // Expanding needs the sprint to be past in the current read. Collapsing an id already in
        // the set is always allowed, even when its sprint is gone.
        if (Read?.Closed(sprintId) is null && !Expanded.Contains(sprintId)) return this;
        return this with { Expanded = Expanded.Contains(sprintId) ? Expanded.Remove(sprintId) : Expanded.Add(sprintId) };
    }

    public BriefPageState NoticeDismissed() => this with { Notice = null };

    /// <summary>
    /// One editor or one decision at a time, and never while a write is in flight.
    /// </summary>
    private bool CanOpenAnEdit => CanWrite && Edit is null && Confirm is null && !IsWriting;

    private bool CanOpenAConfirm => CanWrite && Confirm is null && Edit is null && !IsWriting;

    /// <summary>An open editor held up against a fresh read: dropped when its write has shown up,
    /// stopped when it can no longer be saved, and moved into or out of a conflict.</summary>
    private static BriefEdit? Reconciled(BriefEdit edit, BriefRead read)
    {
        // A save in flight is left alone; its answer settles it, not the read.
        if (edit.Phase is BriefEditPhase.Saving) return edit;
        // The read shows the write whose delivery was unknown, so that write did land and the
        // editor closes.
        if (edit.Phase is BriefEditPhase.Uncertain uncertain && BriefLanded.Shows(uncertain.Sent, edit, read)) return null;
        // Sprint editors are dropped outright when the project no longer works in sprints. This
        // runs before the Stopped check, so even a stopped sprint editor goes.
        if (edit is BriefEdit.NewSprint or BriefEdit.Sprint && !read.WorksInSprints) return null;
        // An editor already stopped keeps its first reason and is not checked again.
        if (edit.Phase is BriefEditPhase.Stopped) return edit;
        string? stop = !read.CanWrite
            ? "Only the project’s owners can change the Brief and its sprints."
            : edit is BriefEdit.Sprint sprint && read.Open(sprint.SprintId) is null
                ? read.Closed(sprint.SprintId) is not null
                    ? "That sprint has ended. Reopen it first."
                    : "Welsabex couldn’t find that sprint."
                : null;
        if (stop is not null) return edit with { Phase = new BriefEditPhase.Stopped(stop) };
        // The colleague's change has now arrived. If no block clashes, the take is rebased onto
        // this read and left Cleared under the same command id; it goes out only through
        // Continuing. Clashing blocks are held side by side, so the doer can choose for each one.
        if (edit.Phase is BriefEditPhase.Conflict.Waiting waiting && waiting.HoldsTheirs(read, edit))
        {
            BriefEditPhase.Conflict.Held? held = BriefEditPhase.Conflict.Held.Found(edit, read);
            return held is null
                ? BriefRebase.Onto(edit, read, edit.CommandId) with { Phase = BriefEditPhase.Conflict.Cleared.Instance }
                : BriefRebase.Beside(edit, held);
        }
        return edit;
    }

    /// <summary>An open decision held up against a fresh read: dropped once its answer has shown
    /// up, or once the sprint it is about is no longer where the decision expects it.</summary>
    private static BriefConfirm? Reconciled(BriefConfirm confirm, BriefRead read)
    {
        // An answer in flight is left for its reply to settle.
        if (confirm.IsSending) return confirm;
        if (confirm.Sent is { } sent && BriefLanded.Shows(sent, null, read)) return null;
        return confirm switch
        {
            BriefConfirm.End when read.WorksInSprints && read.Open(confirm.SprintId) is not null => confirm,
            BriefConfirm.Reopen when read.WorksInSprints && read.Closed(confirm.SprintId) is not null => confirm,
            _ => null,
        };
    }

    internal static string DatesProblem(SprintDatesVerdict verdict) => BriefWords.DatesProblem(verdict);
}
