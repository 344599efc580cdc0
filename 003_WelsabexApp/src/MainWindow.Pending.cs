namespace Welsabex.App;

// The joins to the presenter entry points the Brief work added.
internal sealed partial class MainWindow
{
    /// <summary>Brief: the tech-debt drawer's close and pull, on the surface it is open over.</summary>
    partial void JoinPending()
    {
        _drawer.CloseRequested += () => _presenter.CloseTechDebtDrawer(SprintSurfaceOf(_presenter.State));
        _drawer.PullRequested += (taskId, sprint) => _ = _presenter.PullFromTechDebtAsync(SprintSurfaceOf(_presenter.State), taskId, sprint);
    }
}
