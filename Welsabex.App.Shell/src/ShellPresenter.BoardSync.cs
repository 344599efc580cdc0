using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter
{
    /// <summary>
    /// One turn of the background read for shared tasks, chained through RequestBoardRead.
    /// Best-effort throughout: a reply that is no longer current is dropped, and a cancelled read
    /// keeps the last ready board in place.
    /// </summary>
    private async Task SyncBoardAsync(DateTimeOffset now)
    {
        // Skips the turn when there is no loop, a turn is already in flight, the board is disposed
        // or a project switch is under way. Setting _syncTicking before the await keeps turns from
        // overlapping, and the finally block always clears it.
        if (_syncLoop is null || _syncTicking || _boardDisposed || State.SwitchTarget is not null) return;
        _syncTicking = true;
        // Captured before the await so the reply can be checked against the board context that is
        // current when it returns.
        var context = CurrentBoardContext;
        using (BoardLoadDiagnostics.Correlate(context))
        {
            // Snapshot what the read asks under: a reply must not overwrite a newer gesture's state.
            string? askedFor = State.SelectedCardId;
            var driven = State.AgentQuery();
            bool thisAsks = State.AsksSharedVocabulary;
            SprintFilter readingFilter = State.BoardSprintFilter;
            long writesLanded = State.SharedWritesLanded;
            long writesAnswered = State.SharedWritesAnswered;
            try
            {
                using IDisposable? localRead = BoardLoadDiagnostics.Measure(context, "sync-read");
                SharedBoardTick tick;
                using (BoardLoadDiagnostics.Measure("sync-loop"))
                {
                    // ConfigureAwait(true) resumes on the captured context, so the state reads and
                    // replacements below run where the shell's state lives.
                    tick = await _syncLoop!.TickAsync(
                        State.ActiveProjectId, State.ShowsSharedReads, now, askedFor,
                        CancellationToken.None, WidenMovementLog, driven, readingFilter, thisAsks)
                        .ConfigureAwait(true);
                }
                BoardLoadDiagnostics.Mark("sync-reply-returned");
                // A reply for a board context that is no longer current leaves the state
                // untouched.
                if (!IsCurrent(context)) return;

                // Kept so the autosave and draft-hold checks below can compare against the state
                // before this reply.
                ShellState before = State;
                // A write that landed after the snapshot, or a filter changed since the ask, makes
                // the reply stale. It is still projected, but another read follows.
                bool abandoned = Overtaken(tick, writesLanded, State.SharedWriteDrawn) || readingFilter != State.BoardSprintFilter;
                bool deselected = askedFor != State.SelectedCardId;
                (SharedReply reply, SharedReplyFate fate) authored = SharedReplyAfter(
                    tick, State, _syncLoop.Roster, writesLanded, writesAnswered, abandoned,
                    _syncLoop.Board is not null, readingFilter);
                var reply = authored.reply;
                ShellState next;
                using (BoardLoadDiagnostics.Measure("shell-reply-projection"))
                {
                    next = State
                        .WithSyncFreshness(FreshnessAfter(tick, State.SyncFreshness))
                        .WithAvailableCount(AvailableAfter(tick, State.AvailableCount, abandoned))
                        .WithSyncDiagnostics(DiagnosticsAfter(tick, State.SyncDiagnostics))
                        .WithSharedEditWindow(SharedEditWindowAfter(tick, State.SharedEditWindow))
                        .WithSharedReply(reply)
                        .WithSharedProjects(_syncLoop.Projects);
                    // A deselection while the read was in flight drops the drawn detail.
                    if (deselected) next = next.WithSharedDetail(null);
                    next = next with
                    {
                        Bindings = _syncLoop.Projects is not null
                            ? BindingKnowledge.Answered : BindingKnowledge.Unread,
                    };
                    next = next with { SharedAccessPending = _syncLoop.MembershipPending };
                    next = next with { BoardLoad = BoardLoadAfter(tick, next, State.BoardLoad, context) };
                    next = AgentBoardAfterTick(next, tick, driven, abandoned);
                    // A dropped reply also withdraws the agent board that AgentBoardAfterTick just
                    // projected.
                    if (authored.fate == SharedReplyFate.Dropped) { next = next.AgentBoardWithdrawn(); }
                }
                // Replaced once before the follow-ups, because they read State rather than next.
                Replace(next);
                // A reply overtaken by a write, a filter change or a new selection reads again.
                if (abandoned || deselected)
                {
                    _syncLoop.RefreshNow();
                    // Only sets a flag. The finally block issues the read once _syncTicking is
                    // cleared, so the guard does not turn it away.
                    _syncRequested = true;
                }
                // The reading started asking for the shared vocabulary while this tick was in
                // flight: tick again.
                if (!thisAsks && State.AsksSharedVocabulary)
                {
                    _syncLoop.RefreshNow();
                    _syncRequested = true;
                }
                // A pending membership reads again after a polled pass.
                if (_syncLoop.MembershipPending && tick is SharedBoardTick.Stepped s && s.Tick is PollTick.Polled)
                    _syncRequested = true;
                // An owed reopen asks for one more read.
                if (_syncLoop.ReopenOwed) _syncRequested = true;
                if (next.BoardLoad is BoardLoadState.Ready) BoardLoadDiagnostics.Mark(context, "board-state-applied");
                // A shared board whose workspace members are unknown asks once for the workspace labels.
                if (next.SharedBoard is not null
                    && next.ActiveWorkspaceMembers is null
                    && next.ActiveWorkspaceId is { } awaited
                    && _workspaceLabelsAsked.Add(awaited))
                    RequestWorkspacesFetch();
                RecoverCreatedTaskSprint();
                AdvanceCreatedTask();
                // A first shared board or a changed draft arms the autosave.
                if ((before.SharedBoard is null && next.SharedBoard is not null)
                    || before.Draft != next.Draft)
                { ArmAutosave(); }
                // A shared board gone from under a draft on a shared project holds the draft.
                if (before.SharedBoard is not null && State.SharedBoard is null
                    && State.Draft is not null && State.IsActiveProjectShared)
                    Replace(State.HoldingDraft(DateTimeOffset.UtcNow));
                RestoreSelectedHeldEdit();
                // Momentum without signals fetches them once a shared binding stands.
                if (State is { Section: NavigationSection.Momentum,
                             MomentumSignals: MomentumSignals.NotApplicable }
                    && State.ActiveSharedBinding is not null)
                    RequestPressureFetchAsync();
                // Leaving a shared project resolves the signals as not applicable.
                if (State.ActiveSharedBinding is null
                    && State.MomentumSignals is not MomentumSignals.NotApplicable)
                {
                    Replace(State.MomentumSignalsResolved(
                            new MomentumSignals.NotApplicable("Workspace momentum signals require a shared project."))
                        .WithPressure(null, State.MomentumFetchAttempt));
                    if (State is { Section: NavigationSection.Momentum })
                    {
                        RequestPressureAsync();
                        ReAskGovernedMomentum();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled read keeps a Ready board, marking its refresh failed, while a shell
                // without a settled board receives one recoverable Unavailable state.
                if (!_boardDisposed && context == CurrentBoardContext)
                {
                    // A cancelled read with a Ready board but no shared board leaves the state as
                    // it is.
                    if (State.BoardLoad is BoardLoadState.Ready ready)
                    {
                        if (State.SharedBoard is not null)
                            Replace(State with { BoardLoad = ready with { RefreshStatus = BoardRefreshStatus.Failed } });
                    }
                    else
                    {
                        Replace(State with { BoardLoad = new BoardLoadState.Unavailable(
                            context, ReadFailure("Tasks could not be loaded.",
                                "The current read was cancelled.")) });
                    }
                }
            }
            finally
            {
                // Cleared before RequestBoardRead so the chained read passes the guard at the top.
                _syncTicking = false;
                if (_syncRequested) { _syncRequested = false; RequestBoardRead(); }
                TickAgainIfAWriteAsked();
                ArmSyncTick();
            }
        }
    }

    /// <summary>
    /// Sends one board write on the active shared binding and records its answer. A write whose
    /// outcome stays unknown is reported as unconfirmed; the board reads again afterwards.
    /// </summary>
    private async Task SendBoardWriteAsync(
        BoardWrite write,
        PendingKind? pending,
        Func<IBriefClient, string, BriefTarget, Guid, Task> send,
        Func<BriefRefusal?, string?> words)
    {
        var client = Brief;
        if (client is null) return;
        var target = BriefTarget.Of(State.ActiveSharedBinding);
        if (target is null) return;
        // Without both parts the write could not begin, and nothing is sent or replaced.
        if (State.BoardWriteBegun(SprintSurface.Board, write, NewCommandId()) is not ({ } begun, { } sending)) return;
        Replace(pending is not null
            ? begun with { PendingKinds = begun.PendingKinds.SetItem(write.TaskId, pending) }
            : begun);
        // Starts as unreached. Only a completed send clears it, so the swallowed failures below
        // are reported as unconfirmed.
        BriefRefusal? refusal = BriefRefusal.Unreached(
            "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.");
        try
        {
            await WithBriefTokenAsync(async token =>
            {
                await send(client, token, target, sending.CommandId).ConfigureAwait(true);
                return true;
            }).ConfigureAwait(true);
            refusal = null;
        }
        catch (SharedApiException e)
        {
            refusal = BriefRefusal.From(e);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other failure leaves the write unconfirmed.
        }
        finally
        {
            if (!_boardDisposed)
            {
                ShellState after = State;
                // The bookkeeping applies only if this call's own pending entry is still in place.
                // A later write on the same task replaces the entry, and that write's entry is
                // left alone.
                if (pending is not null
                    && after.PendingKinds.TryGetValue(write.TaskId, out PendingKind? kind)
                    && ReferenceEquals(kind, pending))
                {
                    if (refusal is null)
                    {
                        // For example, 4 answered writes become 5, and the pending entry records
                        // AcknowledgedAt 5.
                        long answered = after.SharedWritesAnswered + 1;
                        after = after with
                        {
                            SharedWritesAnswered = answered,
                            PendingKinds = after.PendingKinds.SetItem(write.TaskId, pending with { AcknowledgedAt = answered }),
                        };
                    }
                    else
                    {
                        // A refused or unreached write drops its pending entry.
                        after = after with { PendingKinds = after.PendingKinds.Remove(write.TaskId) };
                    }
                }
                string? said = words(refusal);
                Replace(after.BoardWriteAnswered(
                    SprintSurface.Board, sending,
                    said is null ? null : new BoardNotice(said, true),
                    refusal is not null && !refusal.IsDefinite));
            }
        }
        // The board reads again after every write, whether it was confirmed or not.
        _syncLoop?.RefreshNow();
        RequestBoardRead();
    }

    private enum OverlayEnd
    {
        AccountChange,
        ProjectSwitch,
        ProjectReleased,
    }

    /// <summary>
    /// Dropped withdraws the agent board after a tick. Kept and Read change nothing there.
    /// </summary>
    private enum SharedReplyFate
    {
        Kept,
        Read,
        Dropped,
    }
}
