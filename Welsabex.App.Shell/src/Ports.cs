/*
 * Declares three ports for the shell. ICatalogSession exposes the catalog's current condition, an
 * event for changes to it, and project operations that each return a CatalogOutcome.
 * IExternalLinkOpener opens a URL and reports the result as a bool. IAppUpdater covers checking
 * for, downloading and applying an app update.
 */
using Welsabex.Auth;

namespace Welsabex.App.Shell;

/// <summary>Observes and owns the catalog lifecycle.</summary>
public interface ICatalogSession
{
    CatalogCondition Condition { get; }
    event EventHandler<CatalogCondition> ConditionChanged;
    WorkspaceOrigin Origin { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    Task<CatalogOutcome> CreateProjectAsync(string projectId, string name, bool makeActive, CancellationToken cancellationToken = default);
    /// <summary>
    /// retiringIntroductionId comes after the cancellation token. A caller that passes it but keeps
    /// the default token must therefore name the argument.
    /// </summary>
    Task<CatalogOutcome> MarkProjectOpenedAsync(string projectId, CancellationToken cancellationToken = default, string? retiringIntroductionId = null);
    Task<CatalogOutcome> RenameProjectAsync(string projectId, string name, CancellationToken cancellationToken = default);
    Task<CatalogOutcome> GraduateIntroductionAsync(string introductionProjectId, string newProjectId, string name, CancellationToken cancellationToken = default);
    Task<CatalogOutcome> CreateIntroductionAsync(string projectId, CancellationToken cancellationToken = default);
    Task<CatalogOutcome> SetContextTrackingAsync(string projectId, string itemId, bool tracked, CancellationToken cancellationToken = default);
}

public interface IExternalLinkOpener { Task<bool> OpenAsync(Uri url); }

public interface IAppUpdater
{
    AppUpdateUnavailable? Unavailable { get; }

    ReleaseVersion? Pending { get; }

    Task<AppUpdateOffer> CheckAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes an AppUpdateOffer, the type CheckAsync returns, and reports progress through an int
    /// callback.
    /// </summary>
    Task DownloadAsync(AppUpdateOffer offer, Action<int> progress, CancellationToken cancellationToken);

    string? ApplyBlocker();

    void ApplyAfterExit();
}
