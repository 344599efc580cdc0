using Welsabex.Boundary;

namespace Welsabex.App.Shell;

/// <summary>
/// The version decision before every host spawn. Levelling the mark clears with an undo that puts
/// the earlier mark back, unless the mark has changed since. A refusal stops the spawn, except on a
/// build whose refusal offers to open anyway, which carries on and leaves the mark as it is.
/// </summary>
public static class SpawnGates
{
    public static HostSpawnCheck For(BuildKind build, ReleaseMarkFile mark, ReleaseVersion ours)
    {
        ArgumentNullException.ThrowIfNull(mark);
        // The three hosts start side by side; one check at a time keeps each read-then-write whole.
        SemaphoreSlim one = new(1, 1);
        return async cancellationToken =>
        {
            await one.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                RecordedRelease previous = mark.Read();
                return ReleaseMarkRule.Decide(ours, previous).Match<SpawnClearance>(
                    levelAndCarryOn: () => Level(mark, ours, previous, one),
                    carryOn: () => new SpawnClearance.Cleared(),
                    refuse: refusal => Refuse(VersionRefusalPresentation.For(refusal, build), refusal));
            }
            finally
            {
                one.Release();
            }
        };
    }

    private static SpawnClearance Level(ReleaseMarkFile mark, ReleaseVersion ours, RecordedRelease previous, SemaphoreSlim one)
    {
        RecordedRelease.At levelled = new(ours);
        try
        {
            mark.Write(levelled);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SpawnClearance.Refused(
                "Welsabex could not note its version for your workspace, so it has not opened it.", ex.Message);
        }

        return new SpawnClearance.Cleared(async cancellationToken =>
        {
            await one.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (mark.Read() == levelled)
                {
                    mark.Write(previous);
                }
            }
            finally
            {
                one.Release();
            }
        });
    }

    private static SpawnClearance Refuse(VersionRefusalPresentation shown, Refusal refusal) =>
        shown.WayOut.Match<SpawnClearance>(
            reset: _ => new SpawnClearance.Refused(shown.Body, refusal.ToString()),
            openAnyway: _ => new SpawnClearance.Cleared());
}
