// The shell's one brain: it owns the state machine and drives the
// platform seams. Both hosts share this same presenter class.

using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>Owns the shell's state machine and drives the host platform.</summary>
public sealed partial class ShellPresenter : IDisposable
{
    async Task SendBriefHostWriteAsync(SprintSurface surface, BriefHostWrite write)
    {
        // Only a write that the state accepts into a Sending phase goes on. That Sending instance
        // is the identity every later settle compares against, so a superseded attempt settles
        // nothing.
        if (_syncLoop is null ||
            State.BoardWriteBegun(surface, new BoardWrite.Host(write), NewCommandId()) is not
                (ShellState state, BoardWritePhase.Sending sending))
        {
            return;
        }

        Replace(state);

        var context = CurrentBoardContext;
        var query = State.AgentQuery();
        var settled = false;

        try
        {
            AgentOperationResult result;
            try
            {
                // A write whose task is an attempt this device is still holding waits
                // for that attempt to end first.
                await HeldSprintTryEnded(sending.Write);
                // Waiting on the held send can outlast this write. Another write may have replaced
                // this Sending instance, or a switch may have begun. In either case this attempt
                // settles with no notice and is never sent. Marking it settled keeps the finally
                // block from settling it a second time as unconfirmed.
                if (!ReferenceEquals(State.Ui(surface).Write, sending) ||
                    State.SwitchTarget is not null)
                {
                    Replace(State.BoardWriteAnswered(surface, sending, notice: null, runsChecks: false));
                    settled = true;
                    return;
                }

                result = await _syncLoop.BriefHostWriteAsync(
                    write, Time.GetUtcNow(), State.SelectedCardId, query,
                    State.BoardSprintFilter);
            }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                result = new AgentOperationResult.Refused(
                    BoundaryError.HostUnavailable(
                        "Welsabex couldn’t confirm this change. Try again: it won’t be saved twice.",
                        error.GetType().Name));
            }

            // After disposal no state is touched. The finally block also checks the flag, and the
            // refresh below is skipped because this return leaves the method.
            if (_boardDisposed)
            {
                return;
            }

            var settledState = State.BoardWriteAnswered(surface, sending, write.NoticeOf(result), runsChecks: false);

            // A current surface whose answer carried a board folds that board in.
            if (IsCurrent(context) &&
                result is AgentOperationResult.Replied { Reply: { Snapshot: { } snapshot } } &&
                _syncLoop?.Board is not null)
            {
                settledState = settledState.AgentBoardFolded(query, snapshot.AgentBoard);
            }

            Replace(settledState);
            settled = true;
        }
        finally
        {
            // A host action must not leave its view stuck: if the work above
            // faulted (or ended without an answer), settle to the confirmed
            // projection so the button returns to Idle. Harmless if the success
            // path already settled (only acts on the sending attempt).
            if (!settled && !_boardDisposed)
            {
                // The unconfirmed notice is used only when nothing above settled the attempt, for
                // example when folding the board threw.
                Replace(State.BoardWriteAnswered(surface, sending, write.Unconfirmed, runsChecks: false));
            }
        }

        // After settlement the board re-reads.
        _syncLoop?.RefreshNow();
        RequestBoardRead();
    }

    /// <summary>
    /// The task-source action on a project board: moves a task to another sprint
    /// from the board's sprint menu. Nothing changes until the server has answered.
    /// </summary>
    public Task MoveTaskToSprintAsync(string taskId, SprintFilter target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentNullException.ThrowIfNull(target);

        var menu = BoardSprintPresentation.SprintMenu(State.BriefOf(SprintSurface.Board));

        // The move is skipped when there is no sprint menu, when the target is already current,
        // when the target is not offered in the menu, or when the target has no sprint id.
        if (menu is null || menu.Current == target ||
            !menu.Entries.Any(entry => entry.Filter == target) ||
            SprintTarget.Of(target) is not { } sprint)
        {
            return Task.CompletedTask;
        }

        LeaveStayingOnTheCard();

        var write = new BoardWrite.SetSprint(taskId, sprint.Id);

        return WriteTaskSourceAsync(
            write,
            async (client, token, where, command) =>
            {
                // The device's own held send for this task ends first.
                await HeldSprintTryEnded(write);

                await client.SetTaskSprintAsync(
                    _appliedApiBaseUrl, token, where.WorkspaceId,
                    where.ProjectId, taskId, command, sprint.Id);
            },
            BoardWords.TaskSourceLine);
    }

    /// <summary>
    /// The send's pending completion to wait on before running a write that decides
    /// where the task goes, or already settled when there is no send for that task.
    /// </summary>
    Task HeldSprintTryEnded(BoardWrite write) =>
        write.DecidesWhereTheTaskGoes &&
        _heldSprintSending.TryGetValue(write.TaskId, out var ended)
            ? ended
            : Task.CompletedTask;

    /// <summary>
    /// The task-source action behind the source line's kind choice: one board edit
    /// that is sent only when the chosen kind differs from the one shown.
    /// </summary>
    public Task SetTaskKindAsync(string taskId, KindChoice choice, RowKind shown)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(taskId);
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(shown);

        // One kind change per task runs at a time: a task with a pending kind is ignored. Kinds
        // are compared by Raw, so a choice equal to the shown kind sends nothing.
        if (State.BriefOf(SprintSurface.Board).Picker is null ||
            BoardSprintPresentation.RowKind(State, taskId) is null ||
            State.PendingKinds.ContainsKey(taskId) ||
            shown.Raw == choice.Raw)
        {
            return Task.CompletedTask;
        }

        // The basis the server compares this choice against: the line's kind
        // exactly as the open menu shows it.
        var write = new BoardWrite.SetKind(
            taskId, choice, new ExpectedKind(shown.Raw));

        return WriteTaskSourceAsync(
            write,
            (client, token, where, command) =>
                client.SetTaskKindAsync(
                    _appliedApiBaseUrl, token, where.WorkspaceId,
                    where.ProjectId, taskId, command, choice.Raw,
                    write.Expected),
            BoardWords.KindLine,
            new PendingKind(choice, null));
    }

    /// <summary>
    /// Holds the backlog-created task's sprint (<see cref="ShellState.WithHeldSprintWrite"/>)
    /// taken off the sent creating command's answer. When the open creator sent it and
    /// the created task is the one this device is watching, the creator says the task
    /// was created and its sprint is still being confirmed.
    /// </summary>
    void HoldCreatedTaskSprint(
        WorkspaceCommand command,
        SharedSend sent,
        bool fromOpenCreator)
    {
        // A sprint is held only for a creating command whose answer names the created item, the
        // sent-as account and the target, and whose pick resolves to a sprint id.
        if (command.CreateCommandId() is null ||
            sent.Outcome.CreatedItemId is not { } itemId ||
            sent.SentAs is not { } sentAs ||
            sent.Target is not { } target ||
            SprintTarget.Of(sent.Pick) is not { Id: { } sprintId })
        {
            return;
        }

        // Each held write gets its own command id and is stamped with the current time.
        var held = HeldSprintWrite.For(sentAs, target, itemId, sprintId, NewCommandId(), Time.GetUtcNow());
        var creating = State.WithHeldSprintWrite(held);

        // The creator shows this status only when it sent the command and the held write matches
        // the task this device is watching.
        if (fromOpenCreator &&
            creating.Creating is { } creator &&
            CreatedTaskFor(creating, held) is { } created)
        {
            creating = creating with
            {
                Creating = creator with
                {
                    SprintStatus = new CreatorSprintStatus(
                        itemId,
                        "Task created. Waiting to confirm its sprint.",
                        created.Blocker is not null || created.Assumptions.Count > 0,
                        false)
                }
            };
        }

        Replace(creating);
    }

    /// <summary>
    /// The confirmation (<see cref="CreatedTaskWatch.Made"/>) that <paramref name="held"/>
    /// is about the created task this device is currently watching, for this same
    /// account and brief target — <see langword="null"/> otherwise.
    /// </summary>
    static CreatedTaskWatch.Made? CreatedTaskFor(ShellState state, HeldSprintWrite held) =>
        state.SwitchTarget is null &&
        state.SignedInAccountId == held.Account &&
        BriefTarget.Of(state.ActiveSharedBinding) == held.Target &&
        state.CreatedTask is CreatedTaskWatch.Made made &&
        made.ItemId == held.TaskId
            ? made
            : null;

    /// <summary>
    /// Shows the created task that the inspected board does not show: when the
    /// creator's status offers finding it without a sprint, the board's sprint
    /// filter switches to none and the board re-reads.
    /// </summary>
    void RecoverCreatedTaskSprint()
    {
        if (State.Section != NavigationSection.Work || State.SwitchTarget is not null)
        {
            return;
        }

        // Recovery applies only when the user has not picked a board sprint since submitting and
        // the status offers finding the task without a sprint. The watched task must match that
        // status, and the inspected board must be loaded yet not show the card.
        if (State.Creating is not { BoardSprintChosenAfterSubmit: false } created ||
            created.SprintStatus is not { FindWithoutSprint: true } status ||
            State.CreatedTask is not CreatedTaskWatch.Made made || made.ItemId != status.ItemId ||
            State.Inspected is not { } inspected ||
            TaskEditorPresentation.Card(inspected.Columns, made.ItemId) is not null)
        {
            return;
        }

        var state = State.SprintChosen(SprintSurface.Board, SprintFilter.None);

        // SprintChosen returns the same instance when nothing changes, so an unchanged state
        // causes no replace and no re-read.
        if (!ReferenceEquals(state, State))
        {
            Replace(state);
            RefreshSprintBoard();
        }
    }

    void RefreshSprintBoard()
    {
        _syncLoop?.RefreshNow();
        RequestBoardRead();
    }

    /// <summary>
    /// Asks for every held sprint write whose retry time has passed, one
    /// held send at most at a time per task — a retry wakeup that finds a send
    /// already running does nothing, so a second write can never run alongside
    /// the first.
    /// </summary>
    void TryHeldSprintWrites()
    {
        if (_boardDisposed)
        {
            return;
        }

        // The due set is fixed as a list before any send starts, because starting one runs code
        // synchronously up to its first await.
        foreach (var held in State.HeldSprintWritesDue(Time.GetUtcNow()).ToList())
        {
            if (_heldSprintSending.ContainsKey(held.TaskId))
            {
                continue;
            }

            // Continuations run asynchronously so that writes awaiting this send in
            // HeldSprintTryEnded do not resume inline inside TrySetResult, within the ending
            // send's finally block.
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The send is registered before it starts. A write that checks during the send then
            // finds it and waits, and a later wake skips this task instead of starting a second
            // send.
            _heldSprintSending[held.TaskId] = ended.Task;
            _ = TryHeldSprintWriteAsync(held, ended);
        }
    }

    /// <summary>
    /// Runs one held sprint write and marks its send ended however it finishes.
    /// </summary>
    async Task TryHeldSprintWriteAsync(HeldSprintWrite held, TaskCompletionSource ended)
    {
        try
        {
            await AskHeldSprintWriteAsync(held);
        }
        finally
        {
            // The completion is set in finally, so writes waiting on this task are released even
            // when the ask throws. TrySetResult never faults the awaited task.
            ended.TrySetResult();
        }
    }

    /// <summary>
    /// Replaces the one-waker timer (<see cref="HeldSprintWrite.NextAttempt"/>) with
    /// exactly one wake timed to the soonest retry in <paramref name="state"/>, or none
    /// at all when the brief is gone or nothing holds a future retry — never two wakers
    /// alive at once, and no repeating timer. The wake tries whatever is due
    /// (<see cref="TryHeldSprintWrites"/>) and then schedules again.
    /// </summary>
    void ScheduleHeldSprintWake(ShellState state)
    {
        // The old waker is disposed before anything else, so an early return below still leaves no
        // timer alive.
        _heldSprintWake?.Dispose();
        _heldSprintWake = null;

        if (_boardDisposed || Brief is null)
        {
            return;
        }

        if (state.HeldSprintWake(Time.GetUtcNow()) is { } delay)
        {
            // An infinite period makes this a one-shot timer. The wake reschedules itself instead
            // of repeating.
            _heldSprintWake = Time.CreateTimer(
                _ =>
                {
                    // Timer callbacks run off the presenter's context, so the work is posted back
                    // before it reads or replaces State.
                    Post(() =>
                    {
                        TryHeldSprintWrites();
                        // The next wake is timed from State as it stands after the tries, not from
                        // the state this timer was scheduled with.
                        ScheduleHeldSprintWake(State);
                    });
                },
                state: null,
                delay,
                Timeout.InfiniteTimeSpan);
        }
    }

    async Task RefreshBoardBriefAsync()
    {
        if (Brief is not { } client || State.BoardBriefWanted is not { } need)
        {
            return;
        }

        // Token refresh lives behind <see cref="WithBriefTokenAsync"/>; a failure
        // settles to the error copy.
        var ask = new BoardBriefAsk(need.Target, need.Revision, NewCommandId());
        Replace(State.BoardBriefAsked(ask));
        // The read stays null on any failure, and a null read settles to the error copy.
        BriefRead? read = null;
        try
        {
            read = await WithBriefTokenAsync(token =>
                client.ReadBriefAsync(
                    _appliedApiBaseUrl, token, ask.Target.WorkspaceId,
                    ask.Target.ProjectId));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // No read means the error copy on this attempt.
        }

        if (!_boardDisposed)
        {
            Replace(State.BoardBriefAnswered(ask, read));
        }
    }

    // The sprint capabilities' effects: the device-local memory's saves (on
    // change), the retry wake, and the brief read.
    void SprintEffects(
        ShellState before,
        ShellState after)
    {
        // Store saves happen even without a brief. Only the brief read and the held-send tries
        // below need one.
        if (!ReferenceEquals(before.SprintPicks, after.SprintPicks))
        {
            SprintPickStore?.Save(after.SprintPicks);
        }

        if (before.HeldSprintWrites != after.HeldSprintWrites)
        {
            HeldSprintWriteStore?.Save(after.HeldSprintWrites);
        }

        // A record, account, or brief-target change moves the retry deadline
        // the one waker is timed to.
        if (before.HeldSprintWrites != after.HeldSprintWrites ||
            before.SignedInAccountId != after.SignedInAccountId ||
            BriefTarget.Of(before.ActiveSharedBinding) !=
                BriefTarget.Of(after.ActiveSharedBinding))
        {
            ScheduleHeldSprintWake(after);
        }

        if (Brief is null)
        {
            return;
        }

        if (after.BoardBriefWanted is not null)
        {
            // The read is posted, so it starts after this effect pass rather than inside it.
            Post(() =>
            {
                _ = RefreshBoardBriefAsync();
            });
        }

        // A held sprint choice that is due now and not already being sent is tried.
        if (after.HeldSprintWritesDue(Time.GetUtcNow()).Any(held => !_heldSprintSending.ContainsKey(held.TaskId)))
        {
            Post(TryHeldSprintWrites);
        }
    }

    /// <summary>
    /// Opens a fresh team-creation draft for a signed-in user while no team write
    /// is running.
    /// </summary>
    public void OpenTeamCreate()
    {
        if (State.TeamsPane.IsWorking || State.Auth is not AuthSessionState.SignedIn)
        {
            return;
        }

        // Each new draft gets its own key, and the key is sent with the create. Retrying from the
        // same draft therefore sends the same key.
        Replace(State with
        {
            TeamsPane = State.TeamsPane with
            {
                Create = new TeamCreateDraft(string.Empty, Guid.NewGuid(), null)
            }
        });
    }

    /// <summary>Every keystroke lands here, so an unchanged value changes nothing.</summary>
    public void EditTeamCreateName(string name)
    {
        // A null name is treated as empty.
        var value = name ?? string.Empty;

        if (State.TeamsPane.Create is not { } create || create.Name == value)
        {
            return;
        }

        Replace(State with { TeamsPane = State.TeamsPane with { Create = create with { Name = value } } });
    }

    /// <summary>Abandon the draft: the typed text leaves with it.</summary>
    public void CancelTeamCreate()
    {
        if (State.TeamsPane.Create is null || State.TeamsPane.IsWorking)
        {
            return;
        }

        Replace(State with { TeamsPane = State.TeamsPane with { Create = null } });
    }

    /// <summary>
    /// Validate locally, then ask. A blank name never reaches the endpoint; a
    /// refused create keeps the draft and shows the refusal on it.
    /// </summary>
    public Task CreateTeamAsync()
    {
        if (State.TeamsPane.Create is not { } create)
        {
            return Task.CompletedTask;
        }

        // The trimmed name is both the one checked and the one sent. A name of only spaces counts
        // as blank.
        var name = create.Name.Trim();

        if (name.Length == 0)
        {
            Replace(State with
            {
                TeamsPane = State.TeamsPane with
                {
                    Create = create with { Error = "Give the team a name." }
                }
            });

            return Task.CompletedTask;
        }

        // The draft survives a failed create; success discards it.
        return RunTeamWriteAsync(
            (client, url, token) => client.CreateTeamAsync(url, token, name, create.Key),
            pane => pane with { Create = null },
            (pane, message) => pane with { Create = pane.Create is { } d ? d with { Error = message } : null },
            pane => pane with { Create = create with { Error = null } });
    }

    /// <summary>A keystroke in a team's email box.</summary>
    public void EditTeamInvite(Guid teamId, string email)
    {
        var value = email ?? string.Empty;

        if (State.TeamsPane.InviteDraft(teamId) == value)
        {
            return;
        }

        Replace(State with { TeamsPane = State.TeamsPane.WithInviteDraft(teamId, value) });
    }

    /// <summary>Validate locally (an address needs an @ sign), then ask.</summary>
    public Task InviteToTeamAsync(Guid teamId)
    {
        if (!OwnsTeamOrSayWhy(teamId, "Only a team owner can invite people."))
        {
            return Task.CompletedTask;
        }

        // The owner gate runs before this check, so a non-owner sees the owner refusal and not the
        // address error. The address is trimmed and lowercased, and the only check is the @ sign.
        var email = State.TeamsPane.InviteDraft(teamId).Trim().ToLowerInvariant();

        if (!email.Contains('@', StringComparison.Ordinal))
        {
            Replace(State with { TeamsPane = State.TeamsPane.WithMessage(teamId, new(
                "Enter a valid email address.", IsError: true)) });

            return Task.CompletedTask;
        }

        return RunTeamWriteAsync(
            (client, url, token) => client.InviteAsync(url, token, teamId, email),
            pane => pane.WithInviteDraft(teamId, string.Empty).WithMessage(teamId, new(
                "Invitation sent.", IsError: false)),
            (pane, message) => pane.WithMessage(teamId, new(message, IsError: true)),
            pane => pane.WithMessage(teamId, null));
    }

    /// <summary>The role picker, firing on the picker's own selection event.</summary>
    public Task SetTeamMemberRoleAsync(Guid teamId, Guid memberUserId, TeamRole role)
    {
        if (!OwnsTeamOrSayWhy(teamId, "Only a team owner can change roles."))
        {
            return Task.CompletedTask;
        }

        return RunTeamWriteAsync(
            (client, url, token) => client.SetMemberRoleAsync(url, token, teamId, memberUserId, role),
            pane => pane, (pane, message) => pane.WithMessage(teamId, new(message, IsError: true)),
            pane => pane.WithMessage(teamId, null));
    }

    public Task SetTeamCreationPolicyAsync(Guid teamId, TeamCreationPolicy policy)
    {
        if (!OwnsTeamOrSayWhy(teamId, "Only a team owner can change who creates projects."))
        {
            return Task.CompletedTask;
        }

        // The gate has already proved the team is listed. An unchanged policy sends nothing.
        if (State.Plan.Team(teamId) is { } team && team.CreationPolicy == policy)
        {
            return Task.CompletedTask;
        }

        return RunTeamWriteAsync(
            (client, url, token) => client.SetCreationPolicyAsync(url, token, teamId, policy),
            pane => pane, (pane, message) => pane.WithMessage(teamId, new(message, IsError: true)),
            pane => pane.WithMessage(teamId, null));
    }

    public Task LinkTeamToCompanyAsync(Guid teamId)
    {
        if (OwnsTeamOrSayWhy(teamId, "Only a team owner can link this team to a company."))
        {
            return RunTeamWriteAsync(
                (client, url, token) => client.LinkCompanyAsync(url, token, teamId),
                pane => pane, (pane, message) => pane.WithMessage(teamId, new(message, IsError: true)),
                pane => pane.WithMessage(teamId, null));
        }
        return Task.CompletedTask;
    }

    public Task UnlinkTeamFromCompanyAsync(Guid teamId)
    {
        if (OwnsTeamOrSayWhy(teamId, "Only a team owner can unlink this team from a company."))
        {
            return RunTeamWriteAsync(
                (client, url, token) => client.UnlinkCompanyAsync(url, token, teamId),
                pane => pane, (pane, message) => pane.WithMessage(teamId, new(message, IsError: true)),
                pane => pane.WithMessage(teamId, null));
        }
        return Task.CompletedTask;
    }

    /// <summary>Leaving arms a confirmation first; nothing is sent until it is
    /// confirmed.</summary>
    public void AskToLeaveTeam(Guid teamId)
    {
        if (State.TeamsPane.IsWorking || !MayLeave(teamId))
        {
            return;
        }

        Replace(State with { TeamsPane = State.TeamsPane with { ConfirmingLeave = teamId } });
    }

    public void CancelLeaveTeam()
    {
        if (State.TeamsPane.ConfirmingLeave is not { } team)
        {
            return;
        }

        Replace(State with { TeamsPane = State.TeamsPane with { ConfirmingLeave = null } });
    }

    Guid? TeamsViewer => (State.Auth as AuthSessionState.SignedIn)?.Session.User.Id;

    /// <summary>Whether the signed-in viewer may leave the team, as the team's
    /// own listing says.</summary>
    bool MayLeave(Guid teamId)
    {
        if (TeamsViewer is not { } viewer ||
            State.Plan.Team(teamId) is not { } team)
        {
            return false;
        }

        return team.ViewerMayLeave(viewer);
    }

    /// <summary>
    /// The one actor gate for team writes: an owner passes; anyone else gets the
    /// card-level refusal that names what only an owner may do, shown in that
    /// team's group.
    /// </summary>
    bool OwnsTeamOrSayWhy(Guid teamId, string refusal)
    {
        // While a team write is running, or when nobody is signed in, the gate refuses silently,
        // with no message.
        if (State.TeamsPane.IsWorking || TeamsViewer is not { } viewer)
        {
            return false;
        }

        if (State.Plan.Team(teamId) is { } team && team.ViewerIsOwner)
        {
            return true;
        }

        // An unlisted team gets the same refusal as a non-owner.
        Replace(State with { TeamsPane = State.TeamsPane.WithMessage(teamId, new(refusal, IsError: true)) });
        return false;
    }

    /// <summary>Lower the teams flag.</summary>
    /// <remarks>
    /// While the plan fetch is still refreshing, the lowering is parked against it
    /// and <see cref="SettleTeamsFlagAfterPlanFetch"/> finishes it once that fetch
    /// settles. With no fetch pending, the flag lowers immediately.
    /// </remarks>
    void LowerTeamsFlag()
    {
        // The flag stays raised until the running plan fetch settles, so the pane keeps showing
        // work until the refreshed plan has arrived.
        if (State.Plan.IsRefreshing)
        {
            _teamsFlagAwaitsFetch = true;
            return;
        }

        _teamsFlagAwaitsFetch = false;

        if (State.TeamsPane.IsWorking)
        {
            Replace(State with { TeamsPane = State.TeamsPane with { IsWorking = false } });
        }
    }

    void SettleTeamsFlagAfterPlanFetch()
    {
        // This finishes only a lowering that was parked and only once no fetch is running.
        // Otherwise it does nothing.
        if (_teamsFlagAwaitsFetch && !State.Plan.IsRefreshing)
        {
            LowerTeamsFlag();
        }
    }

    /// <summary>The single time authority for the shell and every host that
    /// composes a presenter; both hosts use the ambient provider.</summary>
    public TimeProvider Time
    {
        get;
        init;
    } = TimeProvider.System;

    /// <summary>
    /// With these values, at most 20 intervals of 3 seconds fit inside the 60-second timeout.
    /// </summary>
    internal static readonly TimeSpan ConnectWaitTimeout = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan ConnectWaitInterval = TimeSpan.FromSeconds(3);

    /// <summary>How long to wait, by the presenter's own clock, before trying
    /// to close an answerless consent request again.</summary>
    static readonly TimeSpan ConsentSlotRetry = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// A forced refresh must be treated as new even when a refresh timestamp could
    /// otherwise coincide with the last successful read of the same account.
    /// </summary>
    static readonly TimeSpan ForcedRefreshWindow = TimeSpan.FromDays(366);

    /// <summary>
    /// The failure shown when a settled list no longer contains the saved project
    /// binding.
    /// </summary>
    internal static FailurePresentation ProjectUnavailableFailure { get; } = new()
    {
        Title = "Project unavailable",
        Body = "This project is no longer available. Choose another project.",
        Disposition = FailureDisposition.Inline,
        OffersRetry = false,
        UsesHostWording = false,
        Detail = "The active project's binding is not in this account's workspace listing " +
            "(IsSwitchable is false)."
    };

    /// <summary>
    /// The bound on sign-out's server send: long enough for an answer over any
    /// plausible connection, short enough to keep sign-out to seconds.
    /// </summary>
    internal static readonly TimeSpan SignOutSendBound =
        TimeSpan.FromSeconds(5);

    /// <summary>
    /// Accepts an availability answer whose revision, account, and workspace still match.
    /// </summary>
    private bool AvailabilityAnswerApplies(int revision, Guid? account, int generation, string? workspace)
    {
        if (revision != _availabilityRevision ||
            !AvailabilityAccountMatches(account, generation))
        {
            return false;
        }

        // The workspace ids are compared ignoring case. A null workspace matches only when there
        // is no active binding.
        return string.Equals(
            workspace,
            State.ActiveSharedBinding?.WorkspaceId,
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Accepts a consent answer only for the consent decision still open.</summary>
    private bool ConsentAnswerApplies(int revision, Guid id)
    {
        if (revision != _consentRevision ||
            State.Consent is not ConsentFlow.Deciding deciding)
        {
            return false;
        }

        return deciding.Id == id;
    }

    private void ApplyMomentumSignals(MomentumSignals resolved)
    {
        var before = State;
        Replace(State.MomentumSignalsResolved(resolved));

        // Momentum and pressure are asked again only when resolving the signals actually changed
        // the state.
        if (!ReferenceEquals(before, State))
        {
            RequestPressureAsync();
            ReAskGovernedMomentum();
        }
    }

    /// <summary>
    /// The state after a tracking request succeeded: the returned catalog is ready
    /// and tracking is no longer pending.
    /// </summary>
    private ShellState WithTrackedCatalog(CatalogSnapshot result)
    {
        return State.WithCatalog(new CatalogCondition.Ready(result.Catalog)) with {IsTrackingPending = false};
    }

    private ShellState WithTrackingError(BoundaryError error)
    {
        return State with {IsTrackingPending = false, TrackingError = error.UserMessage};
    }

    private void ClearAuthNotice()
    {
        Replace(State.WithAuthNotice(null));
    }

    private ShellState IfWorkspacesFetchCurrent(ShellState next, int attempt)
    {
        // A newer fetch began while this one ran: its slice stands.
        if (attempt != State.Workspaces.FetchAttempt)
        {
            return State;
        }

        return next;
    }

    private void ReReadMomentumAfterWall(bool wasWalled)
    {
        // Re-read only when the wall has lifted while the Momentum surface is open.
        if (wasWalled && !MomentumSurface.IsWalled && State.Section == NavigationSection.Momentum)
        {
            RequestMomentumAsync();
            RequestPressureAsync();
            RequestPressureFetchAsync();
        }
    }

    private ShellState IfPlanFetchCurrent(ShellState next, int attempt)
    {
        // An answer from an older fetch attempt leaves the current state untouched, so the newest
        // fetch's slice stands.
        if (attempt != State.Plan.FetchAttempt)
        {
            return State;
        }

        return next;
    }
}
