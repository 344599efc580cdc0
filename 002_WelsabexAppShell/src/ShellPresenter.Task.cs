using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The task editor and creator: text edits and their commit, held edits, relationships, taking and
// tracking a task.
public sealed partial class ShellPresenter
{
    /// <summary>The one timer that commits the draft when its window runs out.</summary>
    private ITimer? _autosave;

    /// <summary>Sends every edit still owed; false when one could not be sent.</summary>
    private Task<bool> FlushEditsAsync() => throw new NotImplementedException("fill: Task");

    /// <summary>Commits the draft before the view leaves it, keeping the card selected.</summary>
    private void LeaveStayingOnTheCard() => throw new NotImplementedException("fill: Task");

    /// <summary>Puts the held edit of the selected task back in its editor.</summary>
    private void RestoreSelectedHeldEdit() => throw new NotImplementedException("fill: Task");

    /// <summary>Times the draft's commit by <see cref="CommitTiming"/>.</summary>
    private void ArmAutosave() => throw new NotImplementedException("fill: Task");

    /// <summary>Follows the watched create to the task it made, and selects it.</summary>
    private void AdvanceCreatedTask() => throw new NotImplementedException("fill: Task");

    public void EditTaskText(string field, string text) => throw new NotImplementedException("fill: Task");

    public Task SubmitTaskTitleAsync() => throw new NotImplementedException("fill: Task");

    public Task LeaveEditorAsync() => throw new NotImplementedException("fill: Task");

    public void DiscardDraft() => throw new NotImplementedException("fill: Task");

    public Task TakeTaskAsync() => throw new NotImplementedException("fill: Task");

    public void OpenCreator(WorkLane lane) => throw new NotImplementedException("fill: Task");

    public void EditCreator(Func<TaskCreatorDraft, TaskCreatorDraft> edit) =>
        Replace(State.Creating is { } creating ? State with { Creating = edit(creating) } : State);

    public Task SubmitCreatorAsync() => throw new NotImplementedException("fill: Task");

    public void CancelCreator() => Replace(State.Creating is null ? State : State with { Creating = null });
}
