/*
 * Runs one catalog host for a workspace and passes everything done with it through a single-permit
 * gate. StartAsync retires any previous client, creates the workspace root, launches the host and
 * reads the catalog once. Each catalog operation sends one request through PerformAsync and wraps
 * the result in a CatalogOutcome. Start and operations record condition changes into a local list
 * while holding the gate and raise ConditionChanged only after releasing it. DisposeAsync takes
 * the same gate for a bounded time and marks the session closed, so later starts return early and
 * operations are refused.
 */
using System.Runtime.Versioning;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

[SupportedOSPlatform("windows")]
public sealed class CatalogSession : ICatalogSession, IAsyncDisposable
{
    /// <summary>
    /// One permit, so start, operations and disposal run one at a time; SemaphoreSlim is not
    /// reentrant, so code holding it must not await another gated method of this session.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly WorkspaceLocation _location;
    private readonly HostSpawnCheck _spawnCheck;
    /// <summary>
    /// Null until a start has launched a host, and again after disposal or while a retry replaces
    /// the old host; PerformAsync refuses while it is null.
    /// </summary>
    private WelsabexCatalogClient? _client;
    private bool _disposed;

    /// <summary>
    /// Updated as soon as Record runs under the gate; ConditionChanged for the same value fires
    /// later, once the gate is released.
    /// </summary>
    public CatalogCondition Condition { get; private set; } = CatalogCondition.Loading.Instance;
    public event EventHandler<CatalogCondition>? ConditionChanged;

    public CatalogSession(WorkspaceLocation location, HostSpawnCheck spawnCheck)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(spawnCheck);
        _location = location;
        _spawnCheck = spawnCheck;
        // Whether the workspace exists is known before any host is asked anything about it.
        Origin = Directory.Exists(location.WorkspaceRootPath)
            ? WorkspaceOrigin.Existing
            : WorkspaceOrigin.Fresh;
    }

    /// <summary>
    /// How this session's workspace came to be: an existing one (even an empty one awaiting its first
    /// project) or one that does not exist yet. This is a fact of the launch, not an inference from
    /// the catalog's content — reading it from the host would conflate a freshly created workspace
    /// with one whose projects all went to the trash.
    /// </summary>
    public WorkspaceOrigin Origin { get; }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Conditions collected here are raised by the outer finally, so an early return or an
        // exception still publishes what was recorded, for example Loading followed by Failed.
        var notices = new List<CatalogCondition>();
        try
        {
            using (BoardLoadDiagnostics.Measure("catalog-gate-wait"))
            {
                // Cancellation while waiting throws before the gate is held, and the inner finally
                // is never entered, so no permit is released that was not taken.
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            using (BoardLoadDiagnostics.Measure("catalog-gate-execution"))
            {
                try
                {
                    // A disposed session launches nothing and records nothing, so Condition keeps
                    // its last value.
                    if (_disposed) return;
                    Record(notices, CatalogCondition.Loading.Instance);
                    // A lifecycle retry must replace a failed start, never add a second host behind it.
                    // Shutdown is attempted first; the new host and workspace are not touched unless that
                    // release succeeds.
                    if (_client is not null)
                    {
                        var retiredClient = _client;
                        // Clearing the field before disposing means that if the old host's
                        // shutdown throws, the session no longer points at it and later operations
                        // are refused rather than sent to it.
                        _client = null;
                        using (BoardLoadDiagnostics.Measure("catalog-old-host-stop"))
                        {
                            await retiredClient.DisposeAsync().ConfigureAwait(false);
                        }
                    }
                    try
                    {
                        // Creating an existing directory succeeds without change; a failure here
                        // ends the start before any host is launched, and the gate is still
                        // released by the inner finally.
                        Directory.CreateDirectory(_location.WorkspaceRootPath);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                    {
                        Record(notices, new CatalogCondition.Failed(new BoundaryError
                        {
                            Treatment = BoundaryFailureTreatment.InspectableFailure,
                            UserMessage = "Welsabex could not open this workspace.",
                            Detail = $"The workspace root \"{_location.WorkspaceRootPath}\" " +
                                     $"could not be created: {ex.Message}",
                        }));
                        return;
                    }

                    WelsabexCatalogClient client;
                    using (BoardLoadDiagnostics.Measure("catalog-host-start-and-first-reply"))
                    {
                        client = await WelsabexCatalogClient.StartAsync(new WelsabexHostOptions
                        {
                            HostExecutablePath = _location.HostExecutablePath,
                            Launch = new HostLaunch.Catalog(_location.WorkspaceRootPath),
                            SpawnCheck = _spawnCheck,
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    // DisposeAsync stops waiting for the gate after ten seconds and marks the
                    // session closed anyway; a host that finished starting after that point is
                    // shut down here instead of being kept.
                    if (_disposed)
                    {
                        _client = null;
                        await client.DisposeAsync().ConfigureAwait(false);
                        return;
                    }
                    // Stored before the first read so that, if that read fails, a later StartAsync
                    // finds this client and retires it before launching another.
                    _client = client;
                    // The first read is the proof the boundary speaks the language the catalog was
                    // built for; only its success means the protocol works.
                    CatalogSnapshot initial;
                    using (BoardLoadDiagnostics.Measure("catalog-startup-read"))
                    {
                        initial = await client.GetCatalogAsync(cancellationToken).ConfigureAwait(false);
                    }
                    Record(notices, new CatalogCondition.Ready(initial.Catalog));
                }
                catch (WelsabexHostException ex)
                {
                    // The host's own error, treatment included, becomes the Failed condition
                    // unchanged.
                    Record(notices, new CatalogCondition.Failed(ex.Error));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                {
                    // Launch-level OS failures carry no host error, so one is built here naming
                    // the executable path.
                    Record(notices, new CatalogCondition.Failed(BoundaryError.HostUnavailable(
                        userMessage: "Welsabex could not start.",
                        detail: $"The host at \"{_location.HostExecutablePath}\" could not be launched. " +
                                $"The workspace was not opened and has not been changed: {ex.Message}")));
                }
                finally { _gate.Release(); }
            }
        }
        finally
        {
            using (BoardLoadDiagnostics.Measure("catalog-notices-publish"))
            {
                Flush(notices);
            }
        }
    }

    /// <summary>
    /// Not async, so null or blank arguments throw to the caller directly instead of returning a
    /// faulted task, and no request is sent.
    /// </summary>
    public Task<CatalogOutcome> CreateProjectAsync(string projectId, string name, bool makeActive,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return PerformAsync(c => c.CreateProjectAsync(projectId, name, makeActive, cancellationToken), cancellationToken);
    }

    public Task<CatalogOutcome> MarkProjectOpenedAsync(string projectId, CancellationToken cancellationToken = default,
        string? retiringIntroductionId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        return PerformAsync(c => c.MarkProjectOpenedAsync(projectId, cancellationToken, retiringIntroductionId), cancellationToken);
    }

    /// <summary>
    /// Unlike the other operations, arguments are not checked here and publish is false: the caller
    /// gets the outcome, but Condition and ConditionChanged stay as they were, even on a modal or
    /// fatal failure.
    /// </summary>
    public Task<CatalogOutcome> SetContextTrackingAsync(string projectId, string itemId, bool tracked,
        CancellationToken cancellationToken = default)
        => PerformAsync(
            c => c.SetContextTrackingAsync(projectId, itemId, tracked, cancellationToken), cancellationToken,
            publish: false);

    public Task<CatalogOutcome> RenameProjectAsync(string projectId, string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return PerformAsync(c => c.RenameProjectAsync(projectId, name, cancellationToken), cancellationToken);
    }

    public Task<CatalogOutcome> GraduateIntroductionAsync(string introductionProjectId, string newProjectId,
        string name, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(introductionProjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(newProjectId);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return PerformAsync(
            c => c.GraduateIntroductionAsync(introductionProjectId, newProjectId, name, cancellationToken),
            cancellationToken);
    }

    public Task<CatalogOutcome> CreateIntroductionAsync(string projectId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectId);
        return PerformAsync(c => c.CreateIntroductionAsync(projectId, cancellationToken), cancellationToken);
    }

    /// <summary>
    /// Takes the gate, refuses when closed or not started, runs op against the current client and
    /// turns its snapshot or host error into a CatalogOutcome. Exceptions other than
    /// WelsabexHostException, cancellation included, propagate after the gate is released and
    /// recorded notices are flushed.
    /// </summary>
    private async Task<CatalogOutcome> PerformAsync(
        Func<WelsabexCatalogClient, Task<CatalogSnapshot>> op, CancellationToken cancellationToken, bool publish = true)
    {
        var notices = new List<CatalogCondition>();
        try
        {
            using (BoardLoadDiagnostics.Measure("catalog-gate-wait"))
            {
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            using (BoardLoadDiagnostics.Measure("catalog-gate-execution"))
            {
                try
                {
                    // No request is sent here; the detail tells a closed session apart from one
                    // whose start never produced a client.
                    if (_disposed || _client is not { } client)
                        return new CatalogOutcome.Refused(BoundaryError.HostUnavailable(
                            userMessage: "Welsabex could not update your projects.",
                            detail: _disposed
                                ? "The catalog session was closed before the request was sent."
                                : "There is no running catalog session. The request was not sent and the catalog is unchanged."));

                    CatalogSnapshot snapshot;
                    using (BoardLoadDiagnostics.Measure("catalog-operation-roundtrip"))
                    {
                        snapshot = await op(client).ConfigureAwait(false);
                    }
                    if (publish) Record(notices, new CatalogCondition.Ready(snapshot.Catalog));
                    return new CatalogOutcome.Applied(snapshot);
                }
                catch (WelsabexHostException ex)
                {
                    // Only modal and fatal failures move the session to Failed; other treatments
                    // reach the caller through Refused while Condition keeps its previous value.
                    if (publish && ex.Error.Treatment is BoundaryFailureTreatment.ModalFailure or BoundaryFailureTreatment.FatalFailure)
                        Record(notices, new CatalogCondition.Failed(ex.Error));
                    return new CatalogOutcome.Refused(ex.Error);
                }
                finally { _gate.Release(); }
            }
        }
        finally
        {
            using (BoardLoadDiagnostics.Measure("catalog-notices-publish"))
            {
                Flush(notices);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A call after disposal has been marked returns at once without touching the gate.
        if (_disposed) return;
        // Disposal must actually mean it: Dispose races primarily StartAsync at launch, and a host
        // spawned after teardown would outlive the window and keep this isolated session's workspace
        // locked with no surface left to stop it. The bounded wait is the cancel signal — an operation
        // holding the host is past where disposal should block the process.
        var held = await _gate.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
        // held is false when the ten seconds ran out; teardown then proceeds without the gate, and
        // the permit is released only if it was taken, because an extra release would push the
        // one-permit semaphore past its maximum.
        try
        {
            _disposed = true;
            var client = _client;
            _client = null;
            if (client is not null) await client.DisposeAsync().ConfigureAwait(false);
        }
        finally { if (held) _gate.Release(); }
    }

    /// <summary>
    /// Condition changes at once; the notice waits in the caller's list until Flush.
    /// </summary>
    private void Record(List<CatalogCondition> notices, CatalogCondition condition)
    {
        Condition = condition;
        notices.Add(condition);
    }

    private void Flush(List<CatalogCondition> notices)
    {
        // Handlers may run off the caller's synchronization context, because the awaits above use
        // ConfigureAwait(false); clearing the list keeps a notice from being raised twice.
        foreach (var notice in notices) ConditionChanged?.Invoke(this, notice);
        notices.Clear();
    }
}
