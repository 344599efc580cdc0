namespace Welsabex.Boundary;

/// <summary>
/// What a <see cref="HostSpawnCheck"/> decided before a host is started: cleared, or refused with
/// the words to show.
/// </summary>
public abstract record SpawnClearance
{
    private SpawnClearance()
    {
    }

    /// <summary>
    /// The host may start. <paramref name="Undo"/> withdraws what the check set up (such as a levelled
    /// release mark) and itself decides whether anything has been written since.
    /// </summary>
    public sealed record Cleared(Func<CancellationToken, Task>? Undo = null) : SpawnClearance
    {
        public Task UndoIfNothingWritten(CancellationToken cancellationToken) =>
            Undo?.Invoke(cancellationToken) ?? Task.CompletedTask;
    }

    public sealed record Refused(string UserMessage, string Detail) : SpawnClearance;
}
