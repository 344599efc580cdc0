using Velopack;

namespace Welsabex.App.Shell;

/// <summary>What a check found: the newer release on the feed, or none when <see cref="Version"/> is null.</summary>
public sealed record AppUpdateOffer(ReleaseVersion? Version)
{
    /// <summary>The feed's own answer, which <see cref="VelopackAppUpdater.DownloadAsync"/> downloads.</summary>
    internal UpdateInfo? Update { get; init; }
}
