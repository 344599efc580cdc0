using Welsabex.Auth;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// Auth, sign-in, profile, the settings surface, and what every surface shares: the section shown,
// the overlay up, the clock reading of the last redraw.
public sealed partial record ShellState
{
    public AuthSessionState Auth { get; init; } = AuthSessionState.SignedOut.Instance;

    /// <summary>Whether this shell can sign in at all (the app composed an auth store).</summary>
    public bool HasAuthStore { get; init; }

    public SignInForm SignIn { get; init; } = SignInForm.Empty;

    public ProfileForm Profile { get; init; } = ProfileForm.Empty;

    /// <summary>The line the account surfaces show about the last sign-in or sign-out, if any.</summary>
    public string? AuthNotice { get; init; }

    /// <summary>The edits that stopped the last sign-out, so their notices say why.</summary>
    public IReadOnlyList<HeldEditKey> SignOutStoppedFor { get; init; } = [];

    /// <summary>The signed-in user's id, in the form held edits and held writes are keyed by.</summary>
    public string? SignedInAccountId => Auth.CurrentSession?.User.Id.ToString();

    public SettingsTab SettingsTab { get; init; } = SettingsTabs.Default;

    /// <summary>Counts visits to Settings, so a view can tell a new visit from a redraw.</summary>
    public int SettingsVisit { get; init; }

    /// <summary>Whether clearing the Done column plays its celebration (General settings).</summary>
    public bool CelebrateDoneClear { get; init; } = true;

    /// <summary>Whether this computer's workspace was there before this launch.</summary>
    public WorkspaceOrigin Origin { get; init; }

    public NavigationSection Section { get; init; } = NavigationSections.Default;

    /// <summary>Whether the Brief page is shown over the section.</summary>
    public bool ShowsBrief { get; init; }

    public ShownOverlay? Overlay { get; init; }

    /// <summary>The presenter's clock at the last state change that needed it.</summary>
    public DateTimeOffset Now { get; init; }

    public ShellState WithAuthNotice(string? notice) =>
        AuthNotice == notice ? this : this with { AuthNotice = notice };

    /// <summary>The sign-in state and the profile form that follows it.</summary>
    public ShellState WithAuth(AuthSessionState auth) =>
        this with { Auth = auth, Profile = Profile.SyncedTo(auth) };

    /// <summary>Shows <paramref name="section"/> and leaves the Brief page; a visit to Settings counts.</summary>
    public ShellState Navigated(NavigationSection section) =>
        Section == section && !ShowsBrief
            ? this
            : this with
            {
                Section = section,
                ShowsBrief = false,
                SettingsVisit = section == NavigationSection.Settings && Section != section ? SettingsVisit + 1 : SettingsVisit,
            };

    public ShellState SettingsTabChosen(SettingsTab tab) =>
        SettingsTab == tab ? this : this with { SettingsTab = tab };

    public ShellState CelebratesDoneClear(bool celebrate) =>
        CelebrateDoneClear == celebrate ? this : this with { CelebrateDoneClear = celebrate };
}
