using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>One agent operation, named for the workspace it acts on.</summary>
/// <param name="ProjectId">The project this operation runs against.</param>
/// <param name="AccountId">The account on whose behalf it asks.</param>
public sealed record AgentOpScope(string ProjectId, string AccountId);

public sealed partial record ShellState
{
    /// <summary>
    /// The one shared starting state: signed out, catalog loading, nothing being written. Later
    /// states are derived from it with `with`, which leaves this instance unchanged.
    /// </summary>
    public static ShellState Initial { get; } = new()
    {
        Host = HostCondition.Starting.Instance,
        Catalog = CatalogCondition.Loading.Instance,
        Section = NavigationSections.Default,
        Write = WriteCondition.Idle.Instance,
        Auth = AuthSessionState.SignedOut.Instance,
        HasAuthStore = false,
        Origin = WorkspaceOrigin.Existing,
        SignIn = SignInForm.Empty,
        Profile = ProfileForm.Empty,
        CelebrateDoneClear = true,
        DoneClear = DoneClearArming.Idle.Instance,
        MomentumRange = MomentumTimeRange.Month
    };

    /// <summary>
    /// Keys compare ordinally, so they match only with exactly the same characters, with no case or
    /// culture folding.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, UnsentText> NoUnsentText =
        new Dictionary<string, UnsentText>(StringComparer.Ordinal);
}
