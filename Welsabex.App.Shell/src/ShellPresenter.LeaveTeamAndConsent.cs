/*
 * Posts agent consent decisions, turns on agent reporting for one project, and leaves a team for
 * the presenter. Each operation gathers a client, the auth session store and the applied API base
 * URL, gets a valid session, and then calls the shared API. Consent results reach state only while
 * the same consent id and revision are still current. The completion source the caller passed in
 * is signalled on every exit. Enabling retries once after a 401 with a forced refresh, and
 * otherwise rereads the project's reporting state to pick its result and message.
 */
#pragma warning disable CA1031 // Resource failures need retry and sign-out paths.

using System;
using System.Threading.Tasks;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter : IDisposable
{
    /// <summary>
    /// Sends the consent decision and opens the returned callback. A failed
    /// send rereads the request while it is still the current one.
    /// </summary>
    async Task DecideConsentAsync(
        int revision,
        Guid id,
        AgentConsentDecision decision,
        TaskCompletionSource posted,
        AgentConsent consent,
        ConsentDraft draft)
    {
        // Assigned only at the end of the inner try; every path that skips that assignment
        // returns, so it is set by the time it is used below.
        AgentConsentCallback callback;
        try
        {
            try
            {
                IAgentConsentClient client = ConsentClient
                    ?? throw new SharedApiException(
                        "The request could not be loaded. Try again in a moment.",
                        null,
                        null,
                        false,
                        null);
                AuthSession current = State.Auth.CurrentSession
                    ?? throw new AuthException(AuthError.MissingRefreshToken.Instance);
                Guid account = current.User.Id;
                IAuthSessionStore store = _auth
                    ?? throw new AuthException(AuthError.MissingRefreshToken.Instance);
                Uri baseUrl = _appliedApiBaseUrl
                    ?? throw new SharedApiException(
                        "The API endpoint is not valid.",
                        null,
                        null,
                        false,
                        null);

                AuthSession session = await store
                    .ValidSessionAsync(Time.GetUtcNow(), null, default)
                    .ConfigureAwait(true);
                // If a different user signed in during the await, or a newer consent request
                // replaced this one, nothing is sent and state is left alone.
                if (session.User.Id != account || !IsConsentCurrent(id, revision))
                {
                    return;
                }

                callback = await client
                    .DecideConsentAsync(baseUrl, session.Tokens.AccessToken, id, decision, default)
                    .ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Releases the waiter before the possibly slow reread; the later call in finally
                // then has no effect.
                posted.TrySetResult();
                if (IsConsentCurrent(id, revision))
                {
                    await ReadConsentAsync(id, revision, new ConsentRetry.Recheck(consent, draft))
                        .ConfigureAwait(true);
                }
                return;
            }
        }
        finally
        {
            // Runs on every exit, including the early return and a successful send, so the waiter
            // is always released.
            posted.TrySetResult();
        }

        // Checked again because the revision can move on while the send is in flight; a stale
        // reply then leaves state untouched.
        if (!IsConsentCurrent(id, revision))
        {
            return;
        }

        // Records the decision together with the returned callback before the callback is opened.
        SetConsent(new ConsentFlow.Decided(id, consent, draft, new ConsentReturn.Offered(callback, null)));
        await OpenConsentCallbackAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Turns on agent reporting for one project. An unauthorized answer
    /// renews the session once; any other refusal rereads the project state.
    /// </summary>
    async Task<Enabled> EnableAgentAsync(Guid account, Guid workspaceId, Guid projectId)
    {
        IAgentEnablementClient? client = AgentEnablement;
        IAuthSessionStore? store = _auth;
        Uri? baseUrl = _appliedApiBaseUrl;
        // A missing dependency is reported like a signed-out user, with no reread state.
        if (client is null || store is null || baseUrl is null)
        {
            return new Enabled.Refused("Sign in to Welsabex Buzz to manage app connections.", null);
        }

        // Allows exactly one forced refresh: the second pass asks ValidSessionAsync for
        // ForcedRefreshWindow instead of null.
        bool refreshed = false;
        while (true)
        {
            string token;
            try
            {
                AuthSession session = await store
                    .ValidSessionAsync(
                        DateTimeOffset.UtcNow,
                        refreshed ? ForcedRefreshWindow : default(TimeSpan?),
                        default)
                    .ConfigureAwait(true);
                if (session.User.Id != account)
                {
                    return new Enabled.Refused("Sign in to Welsabex Buzz to manage app connections.", null);
                }
                token = session.Tokens.AccessToken;
            }
            catch (Exception)
            {
                return new Enabled.Refused("Sign in to Welsabex Buzz to manage app connections.", null);
            }

            SharedApiException? failure;
            try
            {
                await client.EnableAsync(baseUrl, token, workspaceId, projectId, default).ConfigureAwait(true);
                return new Enabled.On();
            }
            catch (SharedApiException exception)
            {
                failure = exception;
            }
            catch (Exception)
            {
                // Other exceptions leave failure null, so both 401 checks are false and the flow
                // goes straight to the reread.
                failure = null;
            }

            // For example, a first 401 sets refreshed and loops; a second 401 falls through to the
            // reread.
            if (failure?.StatusCode == 401 && !refreshed)
            {
                refreshed = true;
                continue;
            }

            // The request may have taken effect despite the error, so On from the reread counts as
            // success.
            AgentReportingState reread = await RereadAsync(client, baseUrl, token, workspaceId, projectId)
                .ConfigureAwait(true);
            if (reread is AgentReportingState.On)
            {
                return new Enabled.On();
            }
            if (failure?.StatusCode == 401)
            {
                return new Enabled.Refused("Sign in to Welsabex Buzz to manage app connections.", reread);
            }

            // Other refusals combine the error with the reread state to pick both the reported
            // state and the message.
            AgentReportingState settled = RereadAfterRefusal(failure, reread);
            return new Enabled.Refused(TurnOnRefusalMessage(failure, settled), settled);
        }
    }

    /// <summary>
    /// Leaves the team whose leave is being confirmed. The only owner is
    /// asked to promote someone else first.
    /// </summary>
    /// <param name="teamId">The team to leave.</param>
    public async Task LeaveTeamAsync(Guid teamId)
    {
        // Stale or duplicate calls for a team that is not awaiting leave confirmation do nothing.
        if (State.TeamsPane.ConfirmingLeave != teamId)
        {
            return;
        }

        // Clears the confirmation and shows the sole-owner message without sending any request.
        if (!MayLeave(teamId))
        {
            Replace(State with
            {
                TeamsPane = State.TeamsPane.WithMessage(
                    teamId,
                    new TeamCardMessage("You are this team's only owner. Promote someone else before leaving.", true)) with
                {
                    ConfirmingLeave = null,
                },
            });
            return;
        }

        // Passes the leave request, a pane that forgets the team, a pane with an error message and
        // the confirmation cleared, and a pane with the team's message cleared.
        await RunTeamWriteAsync(
            (client, url, token) => client.LeaveAsync(url, token, teamId, default),
            pane => pane.Forgetting(teamId),
            (pane, message) => pane.WithMessage(teamId, new TeamCardMessage(message, true)) with
            {
                ConfirmingLeave = null,
            },
            pane => pane.WithMessage(teamId, null)).ConfigureAwait(true);

        // Asks for a project refresh after the write whatever its outcome, when a sync loop
        // exists.
        _syncLoop?.RequestProjectRefresh();
    }
}
