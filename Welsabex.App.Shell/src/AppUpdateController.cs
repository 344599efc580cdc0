namespace Welsabex.App.Shell;

/// <summary>
/// Runs app updates over an <see cref="IAppUpdater"/>: a check at start and whenever the person asks,
/// a download of what the check offers, and on Restart the update applied after the app exits.
/// Each change of <see cref="State"/> is published through the dispatcher it was given.
/// </summary>
public sealed class AppUpdateController(IAppUpdater updater, ReleaseVersion current, Action<Action> dispatch) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private AppUpdateState _state = new(current);
    private int _running;

    /// <summary>The state last published; read it on the dispatcher's thread.</summary>
    public AppUpdateState State { get; private set; } = new(current);

    public event EventHandler<AppUpdateState>? StateChanged;

    /// <summary>
    /// Shows why updates are unavailable, or an update already downloaded, or else checks for one.
    /// </summary>
    public Task StartAsync()
    {
        if (updater.Unavailable is { } reason)
        {
            Set(state => state with { Unavailable = reason });
            return Task.CompletedTask;
        }

        if (updater.Pending is { } pending)
        {
            Set(state => state with { Ready = pending });
            return Task.CompletedTask;
        }

        return RunAsync(AppUpdateAction.Check, AppUpdateOrigin.Schedule);
    }

    /// <summary>The person's Check or Restart; ignored unless it is the action <see cref="State"/> offers.</summary>
    public Task RequestAsync(AppUpdateAction action) => RunAsync(action, AppUpdateOrigin.Person);

    private async Task RunAsync(AppUpdateAction action, AppUpdateOrigin origin)
    {
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            return;
        }

        AppUpdateStage stage = action is AppUpdateAction.Restart ? AppUpdateStage.Apply : AppUpdateStage.Check;
        try
        {
            if (Volatile.Read(ref _state).Action != action || _stop.IsCancellationRequested)
            {
                return;
            }

            if (action is AppUpdateAction.Restart)
            {
                if (updater.ApplyBlocker() is { } blocker)
                {
                    Set(state => state with { Origin = origin, Failure = new(AppUpdateStage.Apply, blocker) });
                    return;
                }

                updater.ApplyAfterExit();
                Set(state => state with { Origin = origin, Stage = AppUpdateStage.Apply, Failure = null });
                return;
            }

            Set(state => state with { Origin = origin, Stage = stage, Failure = null, UpToDate = false });
            AppUpdateOffer offer = await updater.CheckAsync(_stop.Token).ConfigureAwait(false);
            if (offer.Version is not { } version)
            {
                Set(state => state with { Stage = null, UpToDate = true });
                return;
            }

            stage = AppUpdateStage.Download;
            Set(state => state with { Stage = stage, Progress = 0 });
            await updater.DownloadAsync(offer, percent => Set(state => state with { Progress = percent }), _stop.Token)
                .ConfigureAwait(false);
            Set(state => state with { Stage = null, Ready = version });
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            Set(state => state with { Stage = null, Failure = new(stage, ex.Message) });
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private void Set(Func<AppUpdateState, AppUpdateState> change)
    {
        lock (_gate)
        {
            AppUpdateState next = change(_state);
            _state = next;
            dispatch(() =>
            {
                State = next;
                StateChanged?.Invoke(this, next);
            });
        }
    }

    /// <summary>Stops a check or download under way; an update already handed to the updater still applies.</summary>
    public void Dispose() => _stop.Cancel();
}

/// <summary>What the Updates section of the General pane shows.</summary>
/// <param name="Current">The running version.</param>
public sealed record AppUpdateState(ReleaseVersion Current)
{
    /// <summary>Why this copy cannot update; null when it can.</summary>
    public AppUpdateUnavailable? Unavailable { get; init; }

    /// <summary>The step under way; null when none is. Apply means the app should now exit.</summary>
    public AppUpdateStage? Stage { get; init; }

    /// <summary>Who started the step under way, or the last one.</summary>
    public AppUpdateOrigin Origin { get; init; }

    /// <summary>The download's progress, 0 to 100.</summary>
    public int Progress { get; init; }

    /// <summary>The last check found no newer release.</summary>
    public bool UpToDate { get; init; }

    /// <summary>A downloaded release that Restart applies.</summary>
    public ReleaseVersion? Ready { get; init; }

    /// <summary>The last step that failed, for the pane's Details.</summary>
    public AppUpdateFailure? Failure { get; init; }

    /// <summary>What the pane's button does now: nothing while a step runs or when updates are unavailable.</summary>
    public AppUpdateAction? Action =>
        Unavailable is not null || Stage is not null ? null
        : Ready is null ? AppUpdateAction.Check
        : AppUpdateAction.Restart;
}

public sealed record AppUpdateFailure(AppUpdateStage Stage, string Detail);
