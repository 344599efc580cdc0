using Welsabex.Auth;

namespace Welsabex.App.Shell;

// Sign-in, session restore, the profile name, settings navigation and general settings.
public sealed partial class ShellPresenter
{
    /// <summary>Counts account changes, so work started under one account drops its answer under another.</summary>
    private int _accountGeneration;

    /// <summary>
    /// Takes the auth store's state: a different account bumps the generation, so every answer in
    /// flight for the old one is dropped, and the per-account panes start again.
    /// </summary>
    private void AdoptAuth(AuthSessionState auth)
    {
        ArgumentNullException.ThrowIfNull(auth);
        var before = State.Auth.CurrentSession?.User.Id;
        var after = auth.CurrentSession?.User.Id;
        Replace(State.WithAuth(auth));
        if (before != after)
        {
            _accountGeneration++;
            ResetConnectionsForAccount();
        }
    }

    /// <summary>Opens Settings on <paramref name="tab"/>.</summary>
    public void OpenSettings(SettingsTab tab)
    {
        Replace(State.SettingsTabChosen(tab));
        if (State.Section != NavigationSection.Settings)
        {
            Replace(State.Navigated(NavigationSection.Settings));
        }

        _ = ReadAccountTabAsync(tab);
    }

    /// <summary>The General pane's Done-clear celebration toggle.</summary>
    public void SetCelebrateDoneClear(bool celebrate) => Replace(State.CelebratesDoneClear(celebrate));

    /// <summary>Sends the sign-in code to the typed email.</summary>
    public Task StartSignInAsync(string email) => throw new NotImplementedException("fill: Account");

    /// <summary>Verifies the typed code and signs in.</summary>
    public Task VerifySignInCodeAsync(string code) => throw new NotImplementedException("fill: Account");

    /// <summary>The session restore the app started at launch: its error, if any, is shown.</summary>
    public Task AdoptSessionRestoreAsync(Task<AuthError?> restore) => throw new NotImplementedException("fill: Account");

    public void EditProfileName(string name) => Replace(State with { Profile = State.Profile.NameTyped(name) });

    public Task SaveProfileNameAsync() => throw new NotImplementedException("fill: Account");
}
