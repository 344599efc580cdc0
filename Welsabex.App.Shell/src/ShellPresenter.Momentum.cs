using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

// Momentum (the governed answer, pressure, signals) and away (availability).
public sealed partial class ShellPresenter
{
    private bool _momentumDirty;
    private IAvailabilityClient? _availabilityClient;
    private int _availabilityRevision;
    private bool _availabilityDisposed;
    private readonly Func<DateTimeOffset> _availabilityNow;

    /// <summary>Momentum's plan wall for the active project.</summary>
    private MomentumSurface MomentumSurface => MomentumGate.SurfaceForActiveProject(State, MomentumGate.IsArmed);

    /// <summary>The account away declarations are read and written for.</summary>
    private Guid? AvailabilityAccount => State.Auth.CurrentSession?.User.Id;

    /// <summary>Today, in this machine's zone, by the presenter's clock.</summary>
    private DateOnly AvailabilityToday => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(_availabilityNow(), TimeZoneInfo.Local).DateTime);

    private bool AvailabilityAccountMatches(Guid? account, int generation) =>
        generation == _accountGeneration && account == AvailabilityAccount;

    /// <summary>Reads the away declarations again.</summary>
    public Task RefreshAvailabilityAsync() => ReloadShellAvailabilityAsync();

    public void ChangeAvailabilityDraft(AvailabilityDraft draft) =>
        Replace(State with { Availability = State.Availability with { Draft = draft, Error = null } });

    /// <summary>Puts one of the person's declarations in the form; its last day away is the day before they are back.</summary>
    public void EditAvailability(Guid id)
    {
        if (State.Availability is { IsSaving: false } availability && availability.Mine.FirstOrDefault(entry => entry.Id == id) is { } entry)
        {
            Replace(State with
            {
                Availability = availability with
                {
                    Draft = new AvailabilityDraft(entry.Id, entry.Kind, entry.Availability, entry.StartsOn, entry.EndsOn.AddDays(1)),
                    Error = null,
                },
            });
        }
    }

    public void NewAvailability() =>
        Replace(State with { Availability = State.Availability with { Draft = AvailabilityDraft.Empty(AvailabilityToday), Error = null } });

    public Task SaveAvailabilityAsync() => ReloadAvailabilityForCurrentSessionAsync(null);

    public Task RemoveAvailabilityAsync(Guid id) => ReloadAvailabilityForCurrentSessionAsync(id);

    /// <summary>Asks the host for momentum over the chosen range, under the governing authority.</summary>
    private void RequestMomentumAsync()
    {
        if (State.Host is not HostCondition.Ready || MomentumSurface.IsWalled)
        {
            return;
        }

        _momentumDirty = false;
        Replace(State with { MomentumFetchAttempt = State.MomentumFetchAttempt + 1 });
        _ = FetchMomentumUntilCurrentAsync();
    }

    /// <summary>Fetches momentum; a reply the view moved away from asks again, unless a newer fetch is already under way.</summary>
    private async Task FetchMomentumUntilCurrentAsync()
    {
        var attempt = State.MomentumFetchAttempt;
        await FetchMomentumAsync(State.MomentumRange, MomentumGovernedAuthority.For(State)!).ConfigureAwait(true);
        if (_momentumDirty && attempt == State.MomentumFetchAttempt && State.Section == NavigationSection.Momentum)
        {
            RequestMomentumAsync();
        }
    }

    /// <summary>Asks the host for the team pressure projection.</summary>
    private void RequestPressureAsync()
    {
        if (State.Host is not HostCondition.Ready || MomentumSurface.IsWalled)
        {
            return;
        }

        _ = ReadPressureAsync(State.MomentumFetchAttempt, _accountGeneration, State.ActiveProjectId);
    }

    private async Task ReadPressureAsync(int attempt, int generation, string? project)
    {
        var pressure = await _session.GetMomentumPressureAsync().ConfigureAwait(true);
        // Pressure read for another account or project is dropped.
        if (generation == _accountGeneration && project == State.ActiveProjectId)
        {
            Replace(State.WithPressure(pressure, attempt));
        }
    }

    /// <summary>Fetches the workspace signals momentum reads from the API.</summary>
    private void RequestPressureFetchAsync()
    {
        if (MomentumSurface.IsWalled)
        {
            return;
        }

        var binding = State.ActiveSharedBinding;
        if (binding is not { WorkspaceId: { Length: > 0 } workspace, ServerProjectId: { Length: > 0 } project }
            || State.SignedInAccountId is null || MomentumClient is not { } client || _auth is null || _appliedApiBaseUrl is not { } baseUrl)
        {
            ApplyMomentumSignals(new MomentumSignals.NotApplicable(binding is null
                ? "Workspace momentum signals require a shared project."
                : "Workspace momentum signals require a signed-in online session."));
            return;
        }

        _ = FetchMomentumSignalsAsync(client, baseUrl, workspace, project);
    }

    private async Task FetchMomentumSignalsAsync(IWorldModelMomentumClient client, Uri baseUrl, string workspace, string project)
    {
        var generation = _accountGeneration;
        ApplyMomentumSignals(MomentumSignals.Checking.Instance);
        MomentumSignals signals;
        try
        {
            var session = await _auth!.ValidSessionAsync(Time.GetUtcNow(), null, default).ConfigureAwait(true);
            signals = await client.FetchMomentumAsync(baseUrl, workspace, project, Time.GetUtcNow(), session.Tokens.AccessToken).ConfigureAwait(true) is { } response
                ? new MomentumSignals.Loaded(response, project)
                : new MomentumSignals.NotApplicable("This project has no momentum report yet.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            signals = new MomentumSignals.Failed(ex.Message, MomentumSignalsAvailability.FromFetchFailure(ex));
        }

        // A reading for another account or project is dropped.
        if (generation == _accountGeneration && State.ActiveSharedBinding?.ServerProjectId == project)
        {
            ApplyMomentumSignals(signals);
        }
    }

    /// <summary>Asks the governed momentum again after its authority or signals changed.</summary>
    private void ReAskGovernedMomentum()
    {
        if (State.Section == NavigationSection.Momentum)
        {
            RequestMomentumAsync();
        }
        else
        {
            _momentumDirty = true;
        }
    }

    public void ChooseMomentumRange(MomentumTimeRange range)
    {
        if (range == MomentumTimeRange.Unknown || range == State.MomentumRange)
        {
            return;
        }

        Replace(State with { MomentumRange = range });
        RequestMomentumAsync();
    }

    /// <summary>Shows a tab of Momentum; Away reads the declarations.</summary>
    public void ChooseMomentumTab(MomentumTab tab)
    {
        Replace(State.MomentumTabChosen(tab));
        if (tab == MomentumTab.Away)
        {
            _ = RefreshAvailabilityAsync();
        }
    }

    /// <summary>
    /// What a state change asks of Momentum while it shows: a newly published board (whose notice drops a reply
    /// in flight) and a lifted wall read momentum again, and another account reads Away again.
    /// </summary>
    private void MomentumEffects(ShellState before, ShellState after)
    {
        if (after.Section != NavigationSection.Momentum)
        {
            return;
        }

        if (!ReferenceEquals(before.Host, after.Host) && after.Host is HostCondition.Ready)
        {
            Post(() =>
            {
                RequestMomentumAsync();
                RequestPressureAsync();
            });
        }

        if (MomentumGate.SurfaceForActiveProject(before, MomentumGate.IsArmed).IsWalled
            && !MomentumGate.SurfaceForActiveProject(after, MomentumGate.IsArmed).IsWalled)
        {
            Post(() => ReReadMomentumAfterWall(wasWalled: true));
        }

        if (before.SignedInAccountId != after.SignedInAccountId && after.MomentumTab == MomentumTab.Away)
        {
            Post(() => _ = RefreshAvailabilityAsync());
        }
    }
}
