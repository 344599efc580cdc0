using Welsabex.Auth;
using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// Sign-in, session restore, the profile name, settings navigation and general settings.
public sealed partial class ShellPresenter
{
    /// <summary>Counts account changes, so work started under one account drops its answer under another.</summary>
    private int _accountGeneration;

    /// <summary>The account's sync session, reconciled with each account that signs in.</summary>
    private readonly AccountSyncSession? _sync;

    /// <summary>Email-code sign-in.</summary>
    public IClerkClient? Clerk { get; set; }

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
            _projectsRevision++;
            _teamsRevision++;
            Replace(State with
            {
                Workspaces = WorkspacesState.Empty,
                ProjectsPane = ProjectsPaneState.Empty,
                TeamsPane = TeamsPaneState.Initial,
                Plan = PlanState.Empty,
                Availability = new AvailabilityState(),
            });
            if (after is null)
            {
                // Signed out: the account's shared projects, and what was read of them, go.
                _syncLoop?.InvalidateContext();
                Replace(State.WithSharedReply(SharedReply.None).AgentsLeft() with
                {
                    SharedProjects = [],
                    Bindings = BindingKnowledge.Unread,
                    SharedRoster = null,
                    SyncFreshness = null,
                    SyncDiagnostics = null,
                });
                return;
            }

            _ = RefreshSyncAsync();
            if (State.Consent is ConsentFlow.WaitingForSignIn waiting)
            {
                ShowConsent(waiting.Id);
            }
        }
    }

    /// <summary>
    /// Reconciles the sync host with the signed-in account (started first when it never was) and
    /// shows the account's shared projects, sync freshness and diagnostics it answers; the Sync
    /// pane's refresh.
    /// </summary>
    public async Task RefreshSyncAsync()
    {
        int generation = _accountGeneration;
        if (_sync is null || _auth is null || State.Auth.CurrentSession is null)
        {
            return;
        }

        SyncOutcome outcome;
        try
        {
            AuthSession session = (await _auth.ValidSessionAsync(Time.GetUtcNow(), null, default).ConfigureAwait(true))!;
            if (_sync.Projection is null)
            {
                await _sync.StartAsync().ConfigureAwait(true);
            }

            outcome = await _sync.ReconcileAsync(new SyncCredential(session.Tokens.AccessToken, session.User.Id.ToString("D")))
                .ConfigureAwait(true);
        }
        catch (AuthException)
        {
            return;
        }

        if (generation == _accountGeneration && outcome is SyncOutcome.Applied { Projection: var sync })
        {
            Replace(State.WithSharedProjects(sync.Projects)
                .WithSyncFreshness(sync.Freshness)
                .WithSyncDiagnostics(SyncDiagnostics.From(sync)) with { Bindings = BindingKnowledge.Answered });
            _syncLoop?.RequestProjectRefresh();
            if (State.ShowsSharedReads)
            {
                RequestBoardRead();
            }
        }
    }

    /// <summary>Opens Settings on <paramref name="tab"/>.</summary>
    public void OpenSettings(SettingsTab tab)
    {
        Replace(State.SettingsTabChosen(tab));
        if (tab is SettingsTab.Connections or SettingsTab.Projects)
        {
            RequestConnectionsRefresh();
        }

        if (State.Section != NavigationSection.Settings)
        {
            Replace(State.Navigated(NavigationSection.Settings));
        }

        _ = ReadAccountTabAsync(tab);
        _ = RefreshSprintsSettingsAsync();
    }

    /// <summary>The General pane's Done-clear celebration toggle.</summary>
    public void SetCelebrateDoneClear(bool celebrate) => Replace(State.CelebratesDoneClear(celebrate));

    /// <summary>Sends the sign-in code to the typed email.</summary>
    public async Task StartSignInAsync(string email)
    {
        if (Clerk is not { } clerk || State.SignIn.IsWorking)
        {
            return;
        }

        string typed = (email ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            Replace(State with { SignIn = State.SignIn with { Email = typed, Error = "Enter your email address." } });
            return;
        }

        Replace(State with { SignIn = State.SignIn with { Email = typed, IsWorking = true, Error = null } });
        string? error = null;
        try
        {
            await clerk.StartEmailCodeSignInAsync(typed).ConfigureAwait(true);
        }
        catch (AuthException failure)
        {
            error = failure.Message;
        }

        Replace(State with
        {
            SignIn = error is null
                ? State.SignIn with { Stage = new SignInStage.CollectingCode(typed), Code = string.Empty, IsWorking = false }
                : State.SignIn with { IsWorking = false, Error = error },
        });
    }

    /// <summary>Verifies the typed code and signs in.</summary>
    public async Task VerifySignInCodeAsync(string code)
    {
        if (Clerk is not { } clerk || _auth is null || State.SignIn is not { Stage: SignInStage.CollectingCode, IsWorking: false })
        {
            return;
        }

        string typed = (code ?? string.Empty).Trim();
        if (typed.Length == 0)
        {
            Replace(State with { SignIn = State.SignIn with { Code = typed, Error = "Enter the code from the email." } });
            return;
        }

        Replace(State with { SignIn = State.SignIn with { Code = typed, IsWorking = true, Error = null } });
        AuthError? error;
        try
        {
            error = await _auth.SignInAsync(await clerk.VerifyEmailCodeAsync(typed).ConfigureAwait(true)).ConfigureAwait(true);
        }
        catch (AuthException failure)
        {
            error = failure.Error;
        }

        Replace(error is null
            ? (State with { SignIn = SignInForm.Empty }).WithAuthNotice(null)
            : State with { SignIn = State.SignIn with { IsWorking = false, Error = new AuthException(error).Message } });
    }

    /// <summary>Goes back to the email step from the code step, keeping the typed address.</summary>
    public void StartSignInOver()
    {
        if (State.SignIn is { Stage: SignInStage.CollectingCode, IsWorking: false })
        {
            Replace(State with { SignIn = State.SignIn with { Stage = SignInStage.CollectingEmail.Instance, Code = string.Empty, Error = null } });
        }
    }

    /// <summary>
    /// The session restore the app started at launch: its error, if any, is shown. A fresh install
    /// has no stored session, which reads as signed out with nothing to say.
    /// </summary>
    public async Task AdoptSessionRestoreAsync(Task<AuthError?> restore)
    {
        ArgumentNullException.ThrowIfNull(restore);
        AuthError? error = await restore.ConfigureAwait(true);
        if (_auth is not null)
        {
            // The restore may have ended before this presenter heard of it.
            AdoptAuth(_auth.State);
        }

        if (error is not null and not AuthError.MissingRefreshToken)
        {
            Replace(State.WithAuthNotice(new AuthException(error).Message));
        }
    }

    public void EditProfileName(string name) => Replace(State with { Profile = State.Profile.NameTyped(name) });

    /// <summary>Saves the typed profile name on the account.</summary>
    public async Task SaveProfileNameAsync()
    {
        if (_auth is null || !State.Profile.CanSave)
        {
            return;
        }

        string name = State.Profile.Name.Trim();
        int generation = _accountGeneration;
        Replace(State with { Profile = State.Profile.Started() });
        AuthError? error = await _auth.UpdateProfileNameAsync(name, Time.GetUtcNow()).ConfigureAwait(true);
        if (generation == _accountGeneration)
        {
            Replace(State with
            {
                Profile = error is null ? State.Profile.SavedAs(name) : State.Profile.Failed(new AuthException(error).Message),
            });
        }
    }
}
