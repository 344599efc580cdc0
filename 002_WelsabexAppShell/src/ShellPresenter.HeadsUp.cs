using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The Heads Up inbox: filter, selection, opening a task from it, and its answers.
public sealed partial class ShellPresenter
{
    public void FilterHeadsUp(HeadsUpItemKind? kind) => Replace(State.HeadsUpFiltered(kind));

    public void SelectHeadsUpRow(HeadsUpRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        Replace(State.HeadsUpRowSelected(row.Key));
    }

    /// <summary>Opens the task a row is about on the board.</summary>
    public void OpenHeadsUpTask(string itemId) => throw new NotImplementedException("fill: HeadsUp");

    public Task ClearBlockerAsync(string itemId) => throw new NotImplementedException("fill: HeadsUp");

    public void CreateToUnblock(string itemId) => throw new NotImplementedException("fill: HeadsUp");

    public Task AnswerHeadsUpDecisionAsync(HeadsUpDecisionAnswer answer, string? note) => throw new NotImplementedException("fill: HeadsUp");

    public Task ResendHeadsUpAnswerAsync() => throw new NotImplementedException("fill: HeadsUp");

    public Task AnswerDropRequestAsync(AgentReleaseAnswer answer) => throw new NotImplementedException("fill: HeadsUp");
}
