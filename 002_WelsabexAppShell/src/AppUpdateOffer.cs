namespace Welsabex.App.Shell;

/// <summary>The update <see cref="IAppUpdater.CheckAsync"/> found: the version <see cref="IAppUpdater.DownloadAsync"/> fetches.</summary>
public sealed record AppUpdateOffer(ReleaseVersion Version);
