using System.ComponentModel;

namespace Welsabex.Boundary;

/// <summary>
/// Starts a host only after the options' spawn check has cleared it.
/// </summary>
public static class GuardedSpawn
{
    /// <exception cref="WelsabexHostException">The spawn check refused the start.</exception>
    /// <exception cref="IOException">The executable could not be started (see <see cref="IsStartFailure"/>).</exception>
    public static async Task<(HostProcess Host, SpawnClearance.Cleared Clearance)> StartAsync(
        WelsabexHostOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        SpawnClearance clearance = await options.SpawnCheck(cancellationToken).ConfigureAwait(false);
        if (clearance is SpawnClearance.Refused refused)
        {
            throw new WelsabexHostException(new BoundaryError
            {
                Treatment = BoundaryFailureTreatment.VersionCheckRefused,
                UserMessage = refused.UserMessage,
                Detail = refused.Detail,
            });
        }

        if (clearance is not SpawnClearance.Cleared cleared)
        {
            throw new InvalidOperationException("The spawn check returned no clearance.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        return (HostProcess.Start(options.HostExecutablePath, options.Launch.Arguments), cleared);
    }

    /// <summary>The host refused the workspace lock another process holds.</summary>
    public static bool RefusedItsLock(BoundaryError error) =>
        error is { Kind: HostErrorKind.AlreadyRunning };

    /// <summary>The executable could not be launched at all.</summary>
    public static bool IsStartFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or Win32Exception;
}
