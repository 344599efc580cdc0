using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The task editor and creator: text edits and their commit, held edits, relationships, taking and
// tracking a task.
public sealed partial class ShellPresenter
{
    /// <summary>How long a local project's edit waits for more typing before it is sent.</summary>
    private static readonly TimeSpan LocalEditWindow = TimeSpan.FromSeconds(1);

    /// <summary>The one timer that commits the draft when its window runs out.</summary>
    private ITimer? _autosave;

    /// <summary>The draft's commit under way; commits run one at a time.</summary>
    private Task<bool>? _commit;

    /// <summary>One task command's answer: the item it created, or why it did not land (no refusal: unconfirmed).</summary>
    private sealed record TaskSend(bool Landed, string? CreatedItemId, BoundaryError? Refusal, SharedSend? Shared);

    /// <summary>Sends every edit still owed; false when one could not be sent.</summary>
    private async Task<bool> FlushEditsAsync()
    {
        var flushed = await CommitDraftAsync().ConfigureAwait(true);
        flushed &= await SendAssumptionsAsync().ConfigureAwait(true);
        foreach (var held in State.HeldEdits.Where(held => held.Key == State.EditKey(held.ItemId)).ToList())
        {
            // A held edit whose task is not on this board stays held.
            if (State.Inspected is not { } board || TaskEditorPresentation.Card(board.Columns, held.ItemId) is not { } card)
            {
                continue;
            }

            Replace(State with { HeldEdits = [.. State.HeldEdits.Where(other => other != held)] });
            if (UnsentText.Over(held.Text, card) is { } text)
            {
                flushed &= await SendTextAsync(card, text).ConfigureAwait(true);
            }
        }

        return flushed;
    }

    /// <summary>Commits the draft before the view leaves it, keeping the card selected.</summary>
    private void LeaveStayingOnTheCard()
    {
        if (State.DraftOwes)
        {
            _ = CommitDraftAsync();
        }
    }

    /// <summary>Puts the held edit of the selected task back in its editor.</summary>
    private void RestoreSelectedHeldEdit()
    {
        if (State.SelectedCard is not { } card
            || (State.DraftOwes && State.Draft is not null)
            || State.HeldEdits.FirstOrDefault(held => held.Key == State.EditKey(card.Id)) is not { } held)
        {
            return;
        }

        Replace(State with
        {
            HeldEdits = [.. State.HeldEdits.Where(other => other != held)],
            Draft = new TaskEditDraft(card.Id, new TextRun(null, held.Text.Title, held.Text.Summary, [], []), Time.GetUtcNow()),
            DraftOwes = UnsentText.Over(held.Text, card) is not null,
            DraftHandsBack = false,
        });
        ArmAutosave();
    }

    /// <summary>Times the draft's commit by <see cref="CommitTiming"/>.</summary>
    private void ArmAutosave()
    {
        _autosave?.Dispose();
        _autosave = null;
        if (_disposed)
        {
            return;
        }

        CommitTiming.For(State, LocalEditWindow).Match<object?>(
            nothing: () => null,
            now: () => CommitDraftAsync(),
            after: (itemId, window) => _autosave = Time.CreateTimer(
                _ => Post(() =>
                {
                    // The window ran out for this draft: it is due, and due drafts commit now.
                    if (State.Draft is { } draft && draft.ItemId == itemId && !draft.Due)
                    {
                        Replace(State with { Draft = draft with { Due = true } });
                        ArmAutosave();
                    }
                }),
                null, window, Timeout.InfiniteTimeSpan));
    }

    /// <summary>Follows the watched create to the task it made, and selects it.</summary>
    private void AdvanceCreatedTask()
    {
        if (State.CreatedTask is not CreatedTaskWatch.Made made)
        {
            return;
        }

        // A task whose sprint is still being confirmed and that the board does not show yet keeps the creator's status.
        if (State.Creating?.SprintStatus is { } status && status.ItemId == made.ItemId
            && (State.Inspected is not { } board || TaskEditorPresentation.Card(board.Columns, made.ItemId) is null))
        {
            return;
        }

        Replace(State.Selected(made.ItemId) with
        {
            CreatedTask = null,
            Creating = State.Creating is { Unlanded: null } ? null : State.Creating,
        });
        RequestBoardRead();
    }

    // MARK: - Title and summary

    /// <summary>The editor's text changed (InspectorView.TextEdited): the draft takes it, and its commit is timed.</summary>
    public void EditTaskText(string title, string summary)
    {
        if (State.SelectedCard is not { } card || !InspectorGates.For(State).TakesEdits)
        {
            return;
        }

        // An owed edit of another task is sent before this one replaces it, or held when a send is under way.
        if (State.Draft is { } other && other.ItemId != card.Id && State.DraftOwes)
        {
            if (_commit is null)
            {
                _ = CommitDraftAsync();
            }
            else
            {
                Replace(State.HoldingDraft(Time.GetUtcNow()));
            }
        }

        var typed = new TaskEditorText(title ?? string.Empty, summary ?? string.Empty);
        var run = State.Draft is { } same && same.ItemId == card.Id
            ? same.Run
            : new TextRun(new TaskEditorText(card.Title, card.Summary), null, null, [], []);
        Replace(State with
        {
            Draft = new TaskEditDraft(card.Id, run with { Title = typed.Title, Summary = typed.Summary }, Time.GetUtcNow()),
            DraftOwes = UnsentText.Over(typed, card) is not null,
            DraftHandsBack = false,
        });
        ArmAutosave();
    }

    /// <summary>Enter in the title (InspectorView.TitleSubmitted): the draft is sent now.</summary>
    public Task SubmitTaskTitleAsync() => CommitDraftAsync();

    /// <summary>Focus left the editor (InspectorView.EditorLeft): the draft and the assumptions written are sent.</summary>
    public async Task LeaveEditorAsync()
    {
        await CommitDraftAsync().ConfigureAwait(true);
        await SendAssumptionsAsync().ConfigureAwait(true);
    }

    /// <summary>Discards the text kept from a task that became read-only (InspectorView.DiscardDraftRequested).</summary>
    public void DiscardDraft() => Replace(State.ReadOnlyDraft is null ? State : State with { ReadOnlyDraft = null });

    /// <summary>Sends the draft when it owes the board text, one commit at a time; false when it could not be sent.</summary>
    private async Task<bool> CommitDraftAsync()
    {
        if (_commit is { } running)
        {
            await running.ConfigureAwait(true);
        }

        var commit = SendDraftAsync();
        _commit = commit.IsCompleted ? _commit : commit;
        try
        {
            return await commit.ConfigureAwait(true);
        }
        finally
        {
            if (ReferenceEquals(_commit, commit))
            {
                _commit = null;
            }

            // Text typed while this commit was sending is timed again.
            ArmAutosave();
        }
    }

    private async Task<bool> SendDraftAsync()
    {
        if (State.Draft is not { } draft || (!State.DraftOwes && !State.DraftHandsBack))
        {
            return true;
        }

        // The board the edit was for does not show its task: the edit is held until it does.
        if (State.Inspected is not { } board || TaskEditorPresentation.Card(board.Columns, draft.ItemId) is not { } card)
        {
            Replace(State.HoldingDraft(Time.GetUtcNow()));
            return true;
        }

        // The task became read-only while it was edited: its text is kept to copy.
        if (card.Collective is { MayBeEdited: false })
        {
            Replace(State with { ReadOnlyDraft = draft.Typed, Draft = null, DraftOwes = false, DraftHandsBack = false });
            return false;
        }

        var resolution = draft.Run.Against(card);
        var key = State.EditKey(card.Id);
        var next = State with { DraftOwes = false, DraftHandsBack = false };
        if (resolution.HandsBack)
        {
            next = next with { RefusedEdits = [.. next.RefusedEdits, RefusedEdit.Overtook(key.AccountId, key.ProjectId, card.Id, card, resolution)] };
        }

        if (UnsentText.Over(resolution.Send, card) is not { } unsent)
        {
            Replace(next with { Draft = null });
            return !resolution.HandsBack;
        }

        // A field handed back shows the card's value again; otherwise the draft stays shown until the board has read the text.
        var sending = resolution.HandsBack ? null : draft with
        {
            Due = false,
            Run = draft.Run with { SentTitles = [.. draft.Run.SentTitles, unsent.Title], SentSummaries = [.. draft.Run.SentSummaries, unsent.Summary] },
        };
        Replace(next with { Draft = sending });
        var sent = await SendTextAsync(card, unsent).ConfigureAwait(true);
        if (!sent && sending is not null && ReferenceEquals(State.Draft, sending))
        {
            Replace(State with { Draft = null });
        }

        return sent && !resolution.HandsBack;
    }

    /// <summary>Writes a task's title and summary; a refused or unconfirmed write is kept as a refused edit.</summary>
    private async Task<bool> SendTextAsync(WorkItemCard card, UnsentText text)
    {
        var sent = await SendTaskCommandAsync(
            WorkspaceCommand.ForUpdateWorkItemText(WorkspaceCommand.NewCommandId(), card.Id, text.Title, text.Summary)).ConfigureAwait(true);
        if (sent.Landed)
        {
            return true;
        }

        var key = State.EditKey(card.Id);
        var typed = RefusedEdit.TextOf(text.Title, text.Summary);
        var refused = sent.Refusal is { } error
            ? new RefusedEdit(key.AccountId, key.ProjectId, card.Id, RefusedEdit.NameOf(card.Title), typed, Reason: error.UserMessage)
            : RefusedEdit.Unconfirmed(key.AccountId, key.ProjectId, card.Id, card.Title, typed, RefusedEdit.NotConfirmedReason);
        Replace(State with { RefusedEdits = [.. State.RefusedEdits, refused] });
        return false;
    }

    // MARK: - Detail, taking

    /// <summary>Shows the selected task on the expanded stage (InspectorView.ExpandRequested).</summary>
    public void ExpandTask() => Replace(State.EditorView.IsEditing && !State.TaskExpanded ? State with { TaskExpanded = true } : State);

    /// <summary>Brings the expanded task back to the pane.</summary>
    public void CollapseTask() => Replace(State.TaskExpanded ? State with { TaskExpanded = false } : State);

    /// <summary>Takes the selected task that offers to be taken (InspectorView.TakeRequested).</summary>
    public Task TakeTaskAsync() =>
        State.AcceptsGesture && State.SelectedCard is { Collective.MayTake: true } card
            ? SendRelationshipAsync(WorkspaceCommand.ForClaimWorkItem(WorkspaceCommand.NewCommandId(), card.Id))
            : Task.CompletedTask;

    // MARK: - Relationships (RelationshipsView; the creator's events come to the same methods)

    public Task ChooseBlockerKindAsync(BlockerKind kind) =>
        EditBlockerAsync(creator => creator.WithBlockerKind(kind), blocker => (blocker ?? new(kind, string.Empty, null, string.Empty)) with { Kind = kind });

    public Task TypeBlockerWhoAsync(string who) =>
        EditBlockerAsync(creator => creator.WithBlockerWho(who), blocker => blocker is null ? null : blocker with { Who = who, WhoPersonId = null });

    public Task ChooseBlockerPersonAsync(PersonPresentation person) =>
        EditBlockerAsync(creator => creator.WithBlockerPerson(person), blocker => blocker is null ? null : blocker with { Who = person.Name, WhoPersonId = person.Id });

    public Task TypeBlockerWhatAsync(string what) =>
        EditBlockerAsync(creator => creator.WithBlockerWhat(what), blocker => blocker is null ? null : blocker with { What = what });

    /// <summary>The blocker kind's "None" (RelationshipsView.ClearRequested, CreatorBlockerCleared).</summary>
    public Task ClearTaskBlockerAsync() => EditBlockerAsync(creator => creator.WithoutBlocker(), _ => null);

    /// <summary>Marks a person as waiting on the selected task, or no longer (RelationshipsView.PersonToggled).</summary>
    public Task ToggleAffectedPersonAsync(string personId)
    {
        if (!InspectorGates.For(State).TakesEdits || State.SelectedCardId is not { } itemId || DetailOf(itemId) is not { } detail)
        {
            return Task.CompletedTask;
        }

        var people = detail.AffectedPeople.Select(person => person.Id).ToList();
        if (!people.Remove(personId))
        {
            people.Add(personId);
        }

        return SendRelationshipAsync(WorkspaceCommand.ForAssignAffectedPeople(WorkspaceCommand.NewCommandId(), itemId, people));
    }

    public void AddAssumption() => EditAssumptions(rows => rows.Added());

    public void RemoveAssumption(int rowId) => EditAssumptions(rows => rows.Removed(rowId));

    public void TypeAssumption(int rowId, string title) => EditAssumptions(rows => rows.Titled(rowId, title));

    public void TypeAssumptionLeader(int rowId, string who) => EditAssumptions(rows => rows.TypedWho(rowId, who));

    public void ChooseAssumptionLeader(int rowId, PersonPresentation person) => EditAssumptions(rows => rows.PickedWho(rowId, person));

    /// <summary>The selected task's detail, when the board read it.</summary>
    private TaskDetail? DetailOf(string itemId) => State.Inspected?.Detail is { } detail && detail.Id == itemId ? detail : null;

    /// <summary>
    /// A blocker edit: the creator's draft takes it while a task is being created; otherwise the selected
    /// task's blocker is written at once, shown as typed until the board reads it back.
    /// </summary>
    private Task EditBlockerAsync(Func<TaskCreatorDraft, TaskCreatorDraft> creator, Func<BlockerFields?, BlockerFields?> task)
    {
        if (State.Creating is { Unlanded: null })
        {
            EditCreator(creator);
            return Task.CompletedTask;
        }

        if (State.Creating is not null || !InspectorGates.For(State).TakesEdits
            || State.SelectedCardId is not { } itemId || DetailOf(itemId) is not { } detail)
        {
            return Task.CompletedTask;
        }

        var current = State.BlockerDraft is { } draft && draft.ItemId == itemId ? draft.Fields : BlockerFields.Of(detail.Blocker);
        var next = task(current);
        if (next == current)
        {
            return Task.CompletedTask;
        }

        var id = WorkspaceCommand.NewCommandId();
        Replace(State with { BlockerDraft = next is null ? null : new TaskBlockerDraft(itemId, next) });
        return SendRelationshipAsync(next is null
            ? WorkspaceCommand.ForClearBlocker(id, itemId)
            : WorkspaceCommand.ForUpdateBlockerFields(id, itemId, next.Kind, next.WhoOnWire, next.What));
    }

    /// <summary>Assumption rows: the creator's while a task is being created, else the selected task's.</summary>
    private void EditAssumptions(Func<AssumptionDrafts, AssumptionDrafts> edit)
    {
        if (State.Creating is { } creating)
        {
            if (creating.Unlanded is null)
            {
                Replace(State with { Creating = creating with { Assumptions = edit(creating.Assumptions) } });
            }

            return;
        }

        if (State.SelectedCardId is not { } itemId || !InspectorGates.For(State).TakesEdits)
        {
            return;
        }

        var rows = State.TaskAssumptionDrafts is { } own && own.ItemId == itemId ? own.Drafts : AssumptionDrafts.Empty;
        var next = edit(rows);
        if (!ReferenceEquals(next, rows))
        {
            Replace(State with { TaskAssumptionDrafts = new TaskAssumptionDrafts(itemId, next) });
        }
    }

    /// <summary>Records the selected task's written assumptions; rows with no title stay to be written.</summary>
    private async Task<bool> SendAssumptionsAsync()
    {
        if (State.TaskAssumptionDrafts is not { } drafts || drafts.Drafts.Where(row => row.HasTitle).ToList() is not { Count: > 0 } rows)
        {
            return true;
        }

        Replace(State with { TaskAssumptionDrafts = drafts with { Drafts = rows.Aggregate(drafts.Drafts, (left, row) => left.Removed(row.Id)) } });
        var sent = true;
        foreach (var row in rows)
        {
            sent &= await SendAssumptionAsync(drafts.ItemId, row).ConfigureAwait(true);
        }

        return sent;
    }

    /// <summary>Records one assumption on a task; the person it names leads it.</summary>
    private async Task<bool> SendAssumptionAsync(string itemId, AssumptionDraftRow row) =>
        WorkspaceCommand.ForCreateAssumption(
            WorkspaceCommand.NewCommandId(),
            State.EditsGoToSharedBoard ? State.SharedViewer : State.Board?.Viewer,
            itemId,
            row.Title.Trim(),
            string.Empty,
            row.WhoPersonId is { } person ? [person] : []) is { } command
        && (await SendRelationshipAsync(command).ConfigureAwait(true)).Landed;

    /// <summary>Sends a relationship command; a refusal is the write's condition, and an edited blocker shows the board's again.</summary>
    private async Task<TaskSend> SendRelationshipAsync(WorkspaceCommand command)
    {
        var sent = await SendTaskCommandAsync(command).ConfigureAwait(true);
        if (!sent.Landed)
        {
            Replace(State with
            {
                BlockerDraft = command.UpdateBlockerFields is null ? State.BlockerDraft : null,
                Write = new WriteCondition.Refused(command, sent.Refusal is { } error
                    ? FailurePresentation.For(error)
                    : new FailurePresentation { Title = "Change not confirmed", Body = RefusedEdit.NotConfirmedReason }),
            });
        }

        return sent;
    }

    /// <summary>
    /// Sends one task command where edits go: the shared board for a shared project, else the local host.
    /// The board is read again afterwards.
    /// </summary>
    private async Task<TaskSend> SendTaskCommandAsync(WorkspaceCommand command)
    {
        TaskSend sent;
        try
        {
            if (State.EditsGoToSharedBoard && _syncLoop is { } loop)
            {
                var pick = State.BoardSprintFilter;
                var outcome = await loop.DispatchAsync(command, Time.GetUtcNow()).ConfigureAwait(true);
                sent = outcome.Match(
                    written => new TaskSend(true, written.CreatedItemId,
                        null, new SharedSend(written, State.SignedInAccountId, BriefTarget.Of(State.ActiveSharedBinding), pick)),
                    (stored, _) => new TaskSend(true, null, null, null),
                    error => new TaskSend(false, null, error, null));
                if (sent.Landed)
                {
                    Replace(State with { SharedWritesLanded = State.SharedWritesLanded + 1 });
                }

                loop.RefreshNow();
            }
            else
            {
                var outcome = await _session.DispatchAsync(command, State.SelectedCardId).ConfigureAwait(true);
                sent = outcome.Match(
                    applied => new TaskSend(true, applied.CreatedItemId, null, null),
                    error => new TaskSend(false, null, error, null));
            }
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            sent = new TaskSend(false, null, null, null);
        }

        RequestBoardRead();
        return sent;
    }

    // MARK: - The creator

    /// <summary>
    /// Opens the creator in <paramref name="lane"/> (BoardView.CreateRequested; the header's capture and the
    /// empty inspector's action open it in the backlog). An open creator stays as it is.
    /// </summary>
    public void OpenCreator(WorkLane lane)
    {
        if (State.Creating is not null || !State.AcceptsGesture)
        {
            return;
        }

        LeaveStayingOnTheCard();
        Replace(State with { Creating = TaskCreatorDraft.Opened(lane), UnblockingTaskLink = null, TaskExpanded = false });
    }

    /// <summary>Opens the creator for a task that unblocks <paramref name="blockedItemId"/>; the new task is linked to it once made.</summary>
    public void OpenCreatorToUnblock(string blockedItemId)
    {
        OpenCreator(WorkLane.Backlog);
        if (State.Creating is { Unlanded: null })
        {
            Replace(State with { UnblockingTaskLink = new UnblockingTaskLink.Awaiting(blockedItemId) });
        }
    }

    public void EditCreator(Func<TaskCreatorDraft, TaskCreatorDraft> edit) =>
        Replace(State.Creating is { } creating ? State with { Creating = edit(creating) } : State);

    /// <summary>InspectorView.CreatorTextEdited.</summary>
    public void EditCreatorText(string title, string summary) => EditCreator(creator => creator.Titled(title ?? string.Empty).Summarised(summary ?? string.Empty));

    /// <summary>InspectorView.CreatorLaneChosen.</summary>
    public void ChooseCreatorLane(WorkLane lane) => EditCreator(creator => creator.InLane(lane));

    /// <summary>
    /// Creates the task (InspectorView.CreateSubmitted), with the blocker it carries; once it is made, its
    /// assumptions are recorded, it is linked to the task it unblocks, and it is selected.
    /// </summary>
    public async Task SubmitCreatorAsync()
    {
        // A shared project's task waits for its shared board: it never goes to the local one.
        if (State.Creating is not { Unlanded: null, HasTitle: true } creating || !State.AcceptsGesture
            || (State.ShowsSharedReads && !State.EditsGoToSharedBoard))
        {
            return;
        }

        var id = WorkspaceCommand.NewCommandId();
        var title = creating.Title.Trim();
        var create = creating.Blocker is { } blocker
            ? WorkLaneCommands.CreateWithBlocker(id, creating.Lane, title, creating.Summary, string.Empty, blocker.Kind, blocker.WhoOnWire, blocker.What) is { } carrying
                ? TaskCreate.WithBlocker(carrying, blocker)
                : null
            : WorkLaneCommands.Create(id, creating.Lane, title, creating.Summary, string.Empty) is { } plain
                ? TaskCreate.Plain(plain)
                : null;
        if (create is null)
        {
            return;
        }

        Replace(State with
        {
            Creating = creating.Sent(create),
            CreatedTask = CreatedTaskWatch.For(id, creating.Blocker, [.. creating.Assumptions.Where(row => row.HasTitle)]),
            UnblockingTaskLink = State.UnblockingTaskLink is { } awaiting ? new UnblockingTaskLink.Sent(awaiting.BlockedItemId, id) : null,
        });
        var sent = await SendTaskCommandAsync(create.Command).ConfigureAwait(true);
        var made = State.CreatedTask?.Landed(create.Command, sent.CreatedItemId);
        var link = State.UnblockingTaskLink?.Landed(create.Command, sent.CreatedItemId ?? string.Empty);
        Replace(State with
        {
            Creating = State.Creating?.Landed(create.Command),
            CreatedTask = made,
            UnblockingTaskLink = link is UnblockingTaskLink.Made ? null : link,
            Write = sent.Landed ? State.Write : new WriteCondition.Refused(create.Command, sent.Refusal is { } error
                ? FailurePresentation.For(error)
                : new FailurePresentation { Title = "Task not confirmed", Body = RefusedEdit.NotConfirmedReason }),
        });
        if (made is not CreatedTaskWatch.Made task)
        {
            return;
        }

        if (sent.Shared is { } shared)
        {
            HoldCreatedTaskSprint(create.Command, shared, fromOpenCreator: true);
        }

        foreach (var row in task.Assumptions)
        {
            await SendAssumptionAsync(task.ItemId, row).ConfigureAwait(true);
        }

        if (link is not null && UnblockingTaskLinkRule.Linking(link, WorkspaceCommand.NewCommandId()) is { } linking)
        {
            await SendRelationshipAsync(linking).ConfigureAwait(true);
        }

        AdvanceCreatedTask();
    }

    /// <summary>InspectorView.CreateCancelled.</summary>
    public void CancelCreator() =>
        Replace(State.Creating is null ? State : State with { Creating = null, UnblockingTaskLink = null });
}
