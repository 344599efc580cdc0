/*
 * Drives the app shell end to end against the StandIns fixture to check account behaviour:
 * email-code sign-in, restoring a session at launch, renaming the profile, signing out, and the
 * General and Sync settings panes. Each test starts its own Shell, calls presenter methods, then
 * waits with Shell.Until for the state it expects, because sign-in and sync effects land
 * asynchronously. Settings renders the settings presentation at the current UTC time in the
 * invariant culture. ShareP1Async creates a shared "Roadmap" project on the server and binds local
 * project "p1" to it, and other test classes reuse it.
 */
using System.Globalization;
using Welsabex.App.Shell;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.Tests;

/// <summary>Jobs 4, 5, 28 and 30: sign-in, restore, profile, sign-out, General and Sync settings.</summary>
public sealed class AccountTests(StandIns stand) : IClassFixture<StandIns>
{
    [Fact]
    public async Task Signing_in_by_email_code_shows_the_account_and_its_shared_projects()
    {
        // signIn: false starts the shell with no session, so the test drives sign-in itself.
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        // A fresh install has no stored session: the restore reads as signed out, with nothing to say.
        await shell.Presenter.AdoptSessionRestoreAsync(shell.Auth.BootstrapAsync());
        // Both parts are checked together: no notice and not signed in.
        Assert.Equal((null, false), (shell.State.AuthNotice, AccountPresentation.For(shell.State).IsSignedIn));

        // The account already shares a project bound to this computer's "p1".
        string email = $"bo-{Guid.NewGuid():N}@example.com", first = "";
        // A token for the same email lets the test create a workspace as that account before the
        // shell signs in.
        string token = await stand.TokenAsync(email);
        first = await stand.CodeAsync(email);
        using WorkspacesClient client = new();
        var created = await client.CreateAsync(stand.Api, token, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        // The credential pairs the token with the first member's user id, written in hyphenated
        // "D" form.
        SyncCredential credential = new(token, created.Workspace.Members[0].UserId.ToString("D"));
        // The sync host is started before BindAsync so that the binding has a running host to
        // record it.
        await shell.Sync.StartAsync();
        await shell.Sync.BindAsync(credential, created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");

        // The padded email checks trimming: the stage holds the trimmed address.
        await shell.Presenter.StartSignInAsync($" {email} ");
        Assert.Equal(new SignInStage.CollectingCode(email), shell.State.SignIn.Stage);
        // A wrong code leaves the form collecting the code and sets an error instead of moving on.
        await shell.Presenter.VerifySignInCodeAsync("wrong");
        Assert.Equal((new SignInStage.CollectingCode(email), "That code is not right."), (shell.State.SignIn.Stage, shell.State.SignIn.Error));
        string code = first;
        for (var wait = 0; wait < 200 && code == first; wait++)
        {
            await Task.Delay(50);
            code = await stand.CodeAsync(email);
        }

        await shell.Presenter.VerifySignInCodeAsync(code);
        // Waiting for the open shared project named "Roadmap" shows that sign-in also loaded the
        // account's project bound to "p1".
        var state = await shell.Until(s => s.OpenSharedProject is { Name: "Roadmap" });
        // Once signed in, the form is reset to SignInForm.Empty.
        Assert.Equal((true, email, SignInForm.Empty), (AccountPresentation.For(state).IsSignedIn, AccountPresentation.For(state).Email, state.SignIn));
    }

    [Fact]
    public async Task A_blank_email_or_code_is_told_in_the_form_and_the_next_entry_signs_in()
    {
        await using var shell = await Shell.StartAsync(stand, signIn: false, launch: false);
        string email = $"cy-{Guid.NewGuid():N}@example.com";
        // A whitespace-only email is refused without leaving the email stage, and the form is not
        // left working.
        await shell.Presenter.StartSignInAsync(" ");
        Assert.Equal((SignInStage.CollectingEmail.Instance, false, "Enter your email address."), (shell.State.SignIn.Stage, shell.State.SignIn.IsWorking, shell.State.SignIn.Error));

        await shell.Presenter.StartSignInAsync(email);
        // An empty code is refused in the same way, and the stage keeps the email.
        await shell.Presenter.VerifySignInCodeAsync("");
        Assert.Equal((new SignInStage.CollectingCode(email), false, "Enter the code from the email."), (shell.State.SignIn.Stage, shell.State.SignIn.IsWorking, shell.State.SignIn.Error));

        await shell.Presenter.VerifySignInCodeAsync(await stand.CodeAsync(email));
        var state = await shell.Until(s => AccountPresentation.For(s).IsSignedIn);
        Assert.Equal((email, SignInForm.Empty), (AccountPresentation.For(state).Email, state.SignIn));
    }

    [Fact]
    public async Task Restoring_at_launch_keeps_the_session_and_says_why_one_ended()
    {
        // The default start signs in, so a stored session exists to restore.
        await using var shell = await Shell.StartAsync(stand);
        await shell.Presenter.AdoptSessionRestoreAsync(shell.Auth.BootstrapAsync());
        Assert.Equal((true, null), (shell.State.Auth is AuthSessionState.SignedIn, shell.State.AuthNotice));

        // The server ended the session: the stored token is refused at the next launch.
        using (AuthApiClient api = new(stand.Api))
        {
            await api.LogoutAsync(shell.Auth.State.CurrentSession!.Tokens.AccessToken);
        }

        // The second restore reads the refused token, ends signed out and sets the expiry notice.
        await shell.Presenter.AdoptSessionRestoreAsync(shell.Auth.BootstrapAsync());
        await shell.Until(s => s.Auth is AuthSessionState.SignedOut && s.AuthNotice == "The session has expired. Sign in again.");
    }

    [Fact]
    public async Task Renaming_the_profile_names_the_account()
    {
        await using var shell = await Shell.StartAsync(stand);
        // The name is typed with surrounding spaces, and the saved name is expected trimmed.
        shell.Presenter.EditProfileName("  Ann Lee ");
        await shell.Presenter.SaveProfileNameAsync();

        // The test waits on the session's profile name because the save reaches the server
        // asynchronously.
        var state = await shell.Until(s => s.Auth.CurrentSession?.User.ProfileDisplayName == "Ann Lee");
        Assert.Equal(("Ann Lee", "Ann Lee"), (AccountPresentation.For(state).AccountName, state.Profile.SavedName));
    }

    [Fact]
    public async Task Signing_out_drops_the_account_and_its_shared_projects()
    {
        await using var shell = await Shell.StartAsync(stand);
        // "p1" is shared first, so the test can check that sign-out drops shared projects as well.
        await ShareP1Async(shell);

        await shell.Presenter.SignOutAsync();
        var state = await shell.Until(s => s.Auth is AuthSessionState.SignedOut && s.SharedProjects.Count == 0);
        Assert.Equal(("Not signed in", null), (AccountPresentation.For(state).AccountName, state.OpenSharedProject));
    }

    [Fact]
    public async Task Turning_off_the_Done_clear_celebration_shows_in_General()
    {
        await using var shell = await Shell.StartAsync(stand, signIn: false);
        shell.Presenter.OpenSettings(SettingsTab.General);
        // This setting applies synchronously, so it is read back without Until.
        shell.Presenter.SetCelebrateDoneClear(false);

        var settings = Settings(shell.State);
        Assert.Equal((NavigationSection.Settings, SettingsTab.General, false), (shell.State.Section, settings.Tab, settings.CelebrateDoneClear));
    }

    [Fact]
    public async Task The_sync_pane_shows_the_shared_boards_freshness()
    {
        await using var shell = await Shell.StartAsync(stand);
        await ShareP1Async(shell);
        AuthSession session = shell.Auth.State.CurrentSession!;
        // Opening p1's shared board first gives the refresh a board to report freshness for.
        Assert.IsType<SharedBoardOutcome.Loaded>(await shell.Sync.OpenAsync(new(session.Tokens.AccessToken, session.User.Id.ToString("D")), "p1"));

        await shell.Presenter.RefreshSyncAsync();
        var pane = Settings(shell.State).Sync;
        // "Updated just now" follows because Settings renders with the current time.
        Assert.Equal(("Updated just now", session.User.Email, session.User.Id.ToString("D")), (pane.LastRefresh, pane.Account, pane.ViewerPersonId));
        // The workspace member summary arrives later than the rest of the pane, so the test waits
        // for it separately.
        await shell.Until(state => Settings(state).Sync.WorkspaceMembers is not null, 10);
        Assert.Equal("1 of 1 named", Settings(shell.State).Sync.WorkspaceMembers);
    }

    /// <summary>
    /// Renders at the current UTC time with the invariant culture, so relative times and formats
    /// are stable across machines.
    /// </summary>
    internal static SettingsPresentation Settings(ShellState state) =>
        SettingsPresentation.For(state, DateTimeOffset.UtcNow, TimeZoneInfo.Utc, CultureInfo.InvariantCulture);

    /// <summary>
    /// Shares a new project "Roadmap" of the signed-in account on the server and binds "p1" to it, as the
    /// Projects pane would once the presenter reconciled the sync host; answers its server ids.
    /// </summary>
    internal static async Task<(Guid Workspace, Guid Project)> ShareP1Async(Shell shell)
    {
        // Waits until the shell's binding knowledge is Answered before creating the workspace and
        // binding p1.
        await shell.Until(state => state.Bindings == BindingKnowledge.Answered);
        AuthSession session = shell.Auth.State.CurrentSession!;
        using WorkspacesClient client = new();
        var created = await client.CreateAsync(shell.Stand.Api, session.Tokens.AccessToken, new WorkspaceCreateRequest(Guid.NewGuid(), "Roadmap", SharedBoardMode.Collective, null));
        await shell.Sync.BindAsync(new(session.Tokens.AccessToken, session.User.Id.ToString("D")), created.Workspace.Id.ToString(), created.Projects[0].Id.ToString(), "p1");
        // The refresh makes the presenter pick up the new binding, and waiting for an open shared
        // project gives callers a shell already showing it.
        await shell.Presenter.RefreshSyncAsync();
        await shell.Until(state => state.OpenSharedProject is not null);
        return (created.Workspace.Id, created.Projects[0].Id);
    }
}
