using Velopack;
using Velopack.Locators;

namespace Welsabex.App.Shell;

/// <summary>
/// <see cref="IAppUpdater"/> over Velopack's <see cref="UpdateManager"/>. A development build, or
/// a copy that Velopack did not install, has no updates and says why in <see cref="Unavailable"/>.
/// </summary>
public sealed class VelopackAppUpdater : IAppUpdater
{
    /// <summary>The release feed of the Release build.</summary>
    private const string ReleaseFeed = "https://app.example/releases/windows";

    private readonly UpdateManager? _manager;

    private VelopackAppUpdater(UpdateManager? manager, AppUpdateUnavailable? unavailable)
    {
        _manager = manager;
        Unavailable = unavailable;
    }

    public static VelopackAppUpdater For(BuildKind build)
    {
        if (build is not BuildKind.Release)
        {
            return new(null, AppUpdateUnavailable.DevelopmentBuild);
        }

        // VelopackApp.Build().Run() in Main sets the process's locator; without it, the platform's own.
        UpdateManager manager = new(ReleaseFeed, locator: VelopackLocator.IsCurrentSet ? null : VelopackLocator.CreateDefaultForPlatform());
        return manager.IsInstalled ? new(manager, null) : new(null, AppUpdateUnavailable.NotInstalled);
    }

    public AppUpdateUnavailable? Unavailable { get; }

    public ReleaseVersion? Pending => _manager?.UpdatePendingRestart is { } asset ? Release(asset) : null;

    private UpdateManager Manager => _manager ?? throw new InvalidOperationException($"Updates are unavailable: {Unavailable}.");

    public async Task<AppUpdateOffer> CheckAsync(CancellationToken cancellationToken)
    {
        UpdateInfo? update = await Manager.CheckForUpdatesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        return new AppUpdateOffer(update is null ? null : Release(update.TargetFullRelease)) { Update = update };
    }

    public Task DownloadAsync(AppUpdateOffer offer, Action<int> progress, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(offer);
        return Manager.DownloadUpdatesAsync(
            offer.Update ?? throw new ArgumentException("The offer holds no update.", nameof(offer)), progress, cancellationToken);
    }

    public string? ApplyBlocker() =>
        _manager?.UpdatePendingRestart is null ? "No downloaded update is waiting to be applied." : null;

    /// <summary>Starts Velopack's updater, which waits for this process to exit, applies the update and restarts the app.</summary>
    public void ApplyAfterExit() => Manager.WaitExitThenApplyUpdates(Manager.UpdatePendingRestart, silent: false, restart: true);

    private static ReleaseVersion Release(VelopackAsset asset) =>
        new(asset.Version.Major, asset.Version.Minor, asset.Version.Patch);
}
