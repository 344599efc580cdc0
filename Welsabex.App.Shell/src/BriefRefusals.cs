using System;
using System.Collections.Generic;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// How the Brief page reads a refusal of one of its commands: what it shows and what it
/// does next.
/// </summary>
public static class BriefRefusals
{
    /// <summary>
    /// Whether a refusal calls for reading the Brief again: any definite refusal except those
    /// that only fault the command as it was sent.
    /// </summary>
    public static bool Refetches(BriefRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        if (!refusal.IsDefinite) return false;
        // These codes fault the command as sent, so reading the Brief again would not change the
        // outcome. Any other definite code, such as StaleRevision or ConflictingSections, calls
        // for a fresh read.
        return refusal.Code is not (
            BriefCode.BadRequest or BriefCode.BadSections or BriefCode.MachineNameTaken
            or BriefCode.RunningWork or BriefCode.BadTimeZone or BriefCode.TooManyDays
            or BriefCode.TooManyIds or BriefCode.TooLarge);
    }

    /// <summary>The server had already saved this exact change.</summary>
    public static bool MeansLanded(BriefRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        return refusal.IsDefinite && refusal.Code is BriefCode.AlreadyLanded;
    }

    /// <summary>Which Brief command a write is; for reading a refusal against the one that held.</summary>
    public static BriefCommandKind KindOf(BriefWrite write)
    {
        ArgumentNullException.ThrowIfNull(write);
        // Any write that is not one of the four sprint commands counts as a Sections command.
        return write switch
        {
            BriefWrite.Start => BriefCommandKind.Start,
            BriefWrite.EditSprint => BriefCommandKind.Edit,
            BriefWrite.EndSprint => BriefCommandKind.End,
            BriefWrite.ReopenSprint => BriefCommandKind.Reopen,
            _ => BriefCommandKind.Sections,
        };
    }

    /// <summary>
    /// Whether the server's answer settles the command: a definite refusal whose code has a
    /// sentence of its own.
    /// </summary>
    public static bool Settles(BriefRefusal refusal)
    {
        ArgumentNullException.ThrowIfNull(refusal);

        // An unconfirmed answer settles nothing.
        return refusal.IsDefinite && Words(refusal.Code, BriefCommandKind.Sections) is not null;
    }

    /// <summary>
    /// Whether the command stays held: always after an unconfirmed answer, and after a
    /// refusal of a resent command that settles nothing.
    /// </summary>
    public static bool Holds(BriefRefusal refusal, bool wasHeld)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // && binds before ||. An unconfirmed answer always holds. A definite answer to a first
        // send never holds. A definite answer to a resend holds only while its code has no
        // sentence.
        return !refusal.IsDefinite || wasHeld && !Settles(refusal);
    }

    /// <summary>The sentence the page shows for a refusal of <paramref name="write"/>.</summary>
    public static string Sentence(BriefRefusal refusal, BriefWrite write, bool wasHeld = false)
    {
        return Sentence(refusal, KindOf(write), wasHeld);
    }

    /// <summary>The sentence the page shows for a refusal of a <paramref name="kind"/> command.</summary>
    public static string Sentence(BriefRefusal refusal, BriefCommandKind kind, bool wasHeld = false)
    {
        ArgumentNullException.ThrowIfNull(refusal);
        // An unconfirmed answer is read before the code, which it cannot be trusted to carry.
        if (!refusal.IsDefinite) return "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.";
        if (Words(refusal.Code, kind, refusal.Running, refusal.ConflictingSections) is { } words)
            return words;

        // HTTP status is consulted only when the code has no sentence of its own.
        BriefNotSent? notSent = refusal.StatusCode switch
        {
            401 => BriefNotSent.SignedOut,
            403 => BriefNotSent.NoAccess,
            404 => BriefNotSent.Unavailable,
            426 => BriefNotSent.UpdateRequired,
            _ => null,
        };
        if (notSent is { } reason)
            return wasHeld ? BriefWords.FailedAfterSending(reason) : BriefWords.NotSent(reason);
        return "Welsabex couldn’t save this change. Check it and try again.";
    }

    /// <summary>The sentence a refusal code carries as far as the code alone can; null when the code is not one Brief refusal.</summary>
    public static string? Words(BriefCode code, BriefCommandKind kind, int? running = null,
        IEnumerable<BriefSectionKey>? conflictingSections = null) => code switch
        {
            BriefCode.NotMember => "Only the project’s owners can change the Brief and its sprints.",
            BriefCode.BadRequest => "This change to the Brief can’t be saved. Check it and try again.",
            BriefCode.BadSections => "These settings can’t be saved. Check them and try again.",
            BriefCode.StaleRevision => "Something you edited was removed from the Brief meanwhile. Check the Brief and try again.",
            BriefCode.MachineNameTaken => "Two machines can’t have the same name.",
            BriefCode.ConflictingSections => BriefWords.Conflict(conflictingSections ?? []),
            BriefCode.BadTimeZone => "This device’s time zone isn’t one Welsabex knows, so a sprint can’t use it.",
            BriefCode.TooManyDays => kind == BriefCommandKind.Reopen
                ? "A sprint can last at most six weeks from its start."
                : "A sprint ends on or after its start, has at least one working day, and lasts at most six weeks.",
            BriefCode.NotWorkingInSprints => "This project doesn’t work in sprints. Turn on Work in sprints in Settings first.",
            BriefCode.RunningWork => BriefWords.RunningWork(running),
            BriefCode.SprintRunning => "End every open sprint before turning off Work in sprints.",
            BriefCode.NoSprint => "Welsabex couldn’t find that sprint.",
            BriefCode.SprintEnded => "That sprint has ended. Reopen it first.",
            BriefCode.VersionMismatch => "The Brief changed since this was proposed. Edit it to accept it.",
            BriefCode.VersionChanged => "This proposal has already been decided or withdrawn.",
            BriefCode.NoProposal => "This proposal is no longer there.",
            BriefCode.NotTheTasksOwner => "Only this task’s owner can move it.",
            BriefCode.NoTask => "This task no longer exists.",
            BriefCode.InClosedSprint => "This task’s sprint has ended. Reopen the sprint to change it.",
            BriefCode.TaskDone => "This task is done, so it stays where it is.",
            BriefCode.InTechDebt => "This task is in Tech Debt. Pull it into a sprint instead.",
            BriefCode.HeldByAnother => "Someone is working on this task. Whoever holds it must drop it first.",
            BriefCode.WithAnAgent => "An agent is working on this task. Stop it or wait, then move it.",
            BriefCode.AlreadyInTechDebt => "This task is already in Tech Debt.",
            BriefCode.NotInTechDebt => "This task isn’t in Tech Debt anymore.",
            BriefCode.AgentRunActive => "This task is with the agents now. Change it from the Agents board.",
            BriefCode.TooLarge => "This change is too large to save. Shorten it and try again.",
            BriefCode.TooManyIds => "Welsabex couldn’t save this change. Check it and try again.",
            BriefCode.AlreadyLanded => "This was already saved.",
            _ => null,
        };

    internal static BriefPageState Apply(BriefPageState page, BriefWrite write, BriefRefusal refusal, Guid nextCommandId)
    {
        // AlreadyLanded is checked before anything else and counts as success for every kind of
        // write.
        if (MeansLanded(refusal)) return page.Landed(write);
        if (write is BriefWrite.EndSprint or BriefWrite.ReopenSprint)
            return Confirm(page, write, refusal, nextCommandId);

        var edit = page.Edit;
        // With no open form there is nothing to update, and the page is returned unchanged.
        if (edit is null) return page;
        return page with { Edit = Edit(edit, write, refusal, nextCommandId) };
    }

    private static BriefEdit? Edit(BriefEdit edit, BriefWrite write, BriefRefusal refusal, Guid nextCommandId)
    {
        // Only a save marked as a resend counts as held. A first send never holds on a definite
        // answer.
        var wasHeld = edit.Phase is BriefEditPhase.Saving { IsResend: true };
        var sentence = Sentence(refusal, write, wasHeld);

        // A command still held leaves its form uncertain rather than refused.
        if (Holds(refusal, wasHeld))
            return edit with { Phase = new BriefEditPhase.Uncertain(write, sentence) };

        // A sprint form closes once the project no longer works in sprints.
        if (refusal.Code == BriefCode.NotWorkingInSprints && edit is BriefEdit.NewSprint or BriefEdit.Sprint) return null;

        BriefEditPhase phase = refusal.Code switch
        {
            BriefCode.ConflictingSections => BriefEditPhase.Conflict.Waiting.After(refusal),
            BriefCode.NotMember => new BriefEditPhase.Stopped(sentence),
            // A sprint that ended or is gone stops its own form.
            BriefCode.SprintEnded or BriefCode.NoSprint when edit is BriefEdit.Sprint => new BriefEditPhase.Stopped(sentence),
            _ => new BriefEditPhase.Editing(sentence),
        };

        // Only a refusal that is not held gets a new command id, so the next Save is a distinct
        // command. The held path above keeps the old id so a retry cannot save twice.
        return edit with { Phase = phase, CommandId = nextCommandId };
    }

    private static BriefPageState Confirm(BriefPageState page, BriefWrite write, BriefRefusal refusal, Guid nextCommandId)
    {
        var confirm = page.Confirm;
        if (confirm is null) return page;

        // A confirmation that recorded a sent write is a resend.
        var wasHeld = confirm.Sent is not null;
        var sentence = Sentence(refusal, write, wasHeld);

        if (Holds(refusal, wasHeld))
            return page with { Confirm = confirm with { IsSending = false, Message = sentence, Sent = write } };

        return refusal.Code switch
        {
            BriefCode.RunningWork =>
                page with { Confirm = null, SprintNotices = page.SprintNotices.SetItem(confirm.SprintId, sentence) },
            BriefCode.NotWorkingInSprints =>
                page with { Confirm = null },
            BriefCode.NotMember or BriefCode.NoSprint or BriefCode.SprintEnded =>
                page with { Confirm = null, Notice = sentence },
            _ => page with { Confirm = confirm with { IsSending = false, Message = sentence, CommandId = nextCommandId, Sent = null } },
        };
    }
}
