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
    private MomentumSurface MomentumSurface => MomentumGate.SurfaceForActiveProject(State, armed: true);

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

    public void EditAvailability(Guid id) => throw new NotImplementedException("fill: Momentum");

    public void NewAvailability() =>
        Replace(State with { Availability = State.Availability with { Draft = AvailabilityDraft.Empty(AvailabilityToday), Error = null } });

    public Task SaveAvailabilityAsync() => ReloadAvailabilityForCurrentSessionAsync(null);

    public Task RemoveAvailabilityAsync(Guid id) => ReloadAvailabilityForCurrentSessionAsync(id);

    /// <summary>Asks the host for momentum over the chosen range, under the governing authority.</summary>
    private void RequestMomentumAsync() => throw new NotImplementedException("fill: Momentum");

    /// <summary>Asks the host for the team pressure projection.</summary>
    private void RequestPressureAsync() => throw new NotImplementedException("fill: Momentum");

    /// <summary>Fetches the workspace signals momentum reads from the API.</summary>
    private void RequestPressureFetchAsync() => throw new NotImplementedException("fill: Momentum");

    /// <summary>Asks the governed momentum again after its authority or signals changed.</summary>
    private void ReAskGovernedMomentum() => throw new NotImplementedException("fill: Momentum");

    public void ChooseMomentumRange(MomentumTimeRange range) => throw new NotImplementedException("fill: Momentum");

    public void ChooseMomentumTab(MomentumTab tab) => Replace(State.MomentumTabChosen(tab));
}
