using System.Globalization;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter
{
    private int _connectionsRevision;
    private int _connectionsCopyGeneration;
    private int _consentRevision;
    private int? _reopenAfterSwitch;
    private CancellationTokenSource? _connectRun;
    private int _connectSheetRuns;

    /// <summary>What turning on agent reporting came to.</summary>
    private abstract record Enabled
    {
        private Enabled() { }

        public sealed record On : Enabled;

        public sealed record Refused(string Message, AgentReportingState? Reread) : Enabled;
    }

    /// <summary>What reading a project's connection setup came to.</summary>
    private abstract record SetupRead
    {
        private SetupRead() { }

        public sealed record Loaded(AgentConnectionSetup Setup) : SetupRead;

        public sealed record Refused(ConnectProblem Problem) : SetupRead;
    }

    /// <summary>One read of the account's connections: how it went and the rows it listed.</summary>
    private sealed record ConnectionsListRead(ConnectionsLoadState Load, IReadOnlyList<AgentConnection> Rows);

    /// <summary>The connections the pane lists: those of the open shared project.</summary>
    private static IReadOnlyList<AgentConnection> ScopedConnections(ShellState state) =>
        ConnectionsPanelPresentation.Scoped(state, CultureInfo.CurrentCulture);

    /// <summary>The selected row, as the list resolves the remembered selection.</summary>
    private static Guid? SelectedConnection(ShellState state) =>
        ConnectionsPanelPresentation.SelectionIn(state, CultureInfo.CurrentCulture);

    /// <summary>Reads the connections again, for the refresh button and the row's refresh action.</summary>
    public void RequestConnectionsRefresh() => _ = RefreshConnectionsAsync();

    /// <summary>Remembers the row the person selected.</summary>
    public void SelectConnection(Guid connectionId) =>
        Replace(State.WithConnections(pane => pane.Selection == connectionId ? pane : pane with { Selection = connectionId }));

    /// <summary>Moves the selection one row up (negative) or down (positive) the listed rows.</summary>
    public void StepConnectionSelection(int step)
    {
        var rows = ScopedConnections(State);
        if (rows.Count == 0)
        {
            return;
        }

        var at = SelectedConnection(State) is { } selected ? rows.ToList().FindIndex(row => row.Id == selected) : -1;
        var next = Math.Clamp(at < 0 ? (step < 0 ? rows.Count - 1 : 0) : at + Math.Sign(step), 0, rows.Count - 1);
        SelectConnection(rows[next].Id);
    }

    /// <summary>Reads the account's connections into the pane; null when the read did not land.</summary>
    private Task<ConnectionsListRead?> RefreshConnectionsAsync() => throw new NotImplementedException("fill: Connections");

    /// <summary>Reads the connection setup of one shared project.</summary>
    private Task<SetupRead> LoadConnectionSetupAsync(Guid workspaceId, Guid projectId) =>
        throw new NotImplementedException("fill: Connections");

    /// <summary>Waits, re-reading at <see cref="ConnectWaitInterval"/>, for a new connection of that kind on the project.</summary>
    private Task<ConnectWaitOutcome> AwaitNewConnectionAsync(
        AgentConnectionClientKind kind,
        Guid projectId,
        ValueList<Guid> excluding,
        Func<bool> stillCurrent,
        CancellationToken cancellation) =>
        throw new NotImplementedException("fill: Connections");

    /// <summary>Runs a call with the API base URL and a valid access token of the signed-in account.</summary>
    private async Task<T> WithConnectionsTokenAsync<T>(Func<Uri, string, Task<T>> call)
    {
        IAuthSessionStore store = _auth ?? throw new AuthException(AuthError.MissingRefreshToken.Instance);
        Uri baseUrl = _appliedApiBaseUrl
            ?? throw new SharedApiException("The API endpoint is not valid.", null, null, false, null);
        AuthSession session = await store.ValidSessionAsync(Time.GetUtcNow(), null, default).ConfigureAwait(true);
        return await call(baseUrl, session.Tokens.AccessToken).ConfigureAwait(true);
    }

    /// <summary>Turns reporting on for the project; null when it is on, else the line that says why not.</summary>
    private async Task<string?> EnableReportingAsync(Guid workspaceId, Guid projectId)
    {
        if (State.Auth.CurrentSession?.User.Id is not { } account)
        {
            return "Sign in to Welsabex Buzz to manage app connections.";
        }

        return await EnableAgentAsync(account, workspaceId, projectId).ConfigureAwait(true) switch
        {
            Enabled.Refused refused => refused.Message,
            _ => null,
        };
    }

    /// <summary>Reads the project's reporting state again after a refused turn-on.</summary>
    private static Task<AgentReportingState> RereadAsync(
        IAgentEnablementClient client, Uri baseUrl, string token, Guid workspaceId, Guid projectId) =>
        throw new NotImplementedException("fill: Connections");

    /// <summary>The state to settle on after a refusal: the reread, unless the refusal itself says more.</summary>
    private static AgentReportingState RereadAfterRefusal(SharedApiException? failure, AgentReportingState reread) =>
        throw new NotImplementedException("fill: Connections");

    /// <summary>The line a refused turn-on shows.</summary>
    private static string TurnOnRefusalMessage(SharedApiException? failure, AgentReportingState settled) =>
        throw new NotImplementedException("fill: Connections");

    /// <summary>Answers the turn-on-agent-reporting confirmation: turns reporting on for the project.</summary>
    internal Task TurnOnAgentReportingAsync(Guid workspaceId, Guid projectId) =>
        throw new NotImplementedException("fill: Connections");

    // MARK: - Consent

    private void SetConsent(ConsentFlow next) => Replace(State.WithConsent(next));

    private bool IsConsentCurrent(Guid id, int revision) =>
        revision == _consentRevision && State.Consent is ConsentFlow.Deciding deciding && deciding.Id == id;

    /// <summary>Reads the consent request again, for a retry or after a send that did not land.</summary>
    private Task ReadConsentAsync(Guid id, int revision, ConsentRetry.Recheck? recheck) =>
        ReloadConsentAsync(id, revision, recheck);

    /// <summary>Opens the decided request's return link in the browser.</summary>
    private Task OpenConsentCallbackAsync() => PromptedReturnAsync();

    /// <summary>The consent sheet's end: the flow it showed is over.</summary>
    internal void ConsentSheetAnswered()
    {
        // Work still running for the flow that was shown drops its answer.
        _consentRevision++;
        SetConsent(ConsentFlow.None.Instance);
    }

    /// <summary>A consent link handed to the app: the request is shown and read.</summary>
    public void ReceiveConsentLink(ConsentLink link) => throw new NotImplementedException("fill: Connections");
}
