/*
 * Applies momentum reads and user-initiated writes (workspace changes, team changes and Brief
 * proposal answers) to the presenter's immutable State, checking after each await whether the
 * result still belongs to the situation it was requested for. Each method snapshots generation
 * counters, revisions, the viewing account or the pending state before awaiting, then compares
 * them afterwards and drops or flags replies that no longer match. Both pane writers share one
 * sequence: raise the pane's working flag, obtain a valid session, confirm it belongs to the
 * captured account, run the caller's write delegate, map any failure to a pane message, then
 * reread and lower the flag only while still current.
 */
using System.Collections.Immutable;
using Welsabex.Auth;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter : IDisposable
{
    /// <summary>
    /// Fetches the momentum answer for a range and authority, and applies it only while
    /// the notice generation, account, range, attempt, and governed scope still match
    /// what the request was made for; a stale reply marks the momentum dirty instead.
    /// </summary>
    private async Task FetchMomentumAsync(MomentumTimeRange range, MomentumAuthority authority)
    {
        // Snapshots taken before the await; every later staleness check compares against these.
        var attempt = State.MomentumFetchAttempt;
        var scope = MomentumGovernedAuthority.Scope.For(State);
        var noticeGeneration = _session.NoticeGeneration;
        var accountGeneration = _accountGeneration;

        MomentumAuthorityReply? reply = await _session.GetMomentumAsync(range, authority).ConfigureAwait(true);

        // A changed notice generation or a host that is no longer Ready drops the reply without
        // marking momentum dirty.
        if (noticeGeneration != _session.NoticeGeneration || State.Host is not HostCondition.Ready)
            return;
        // A reply stamped with a different notice generation than the one captured is discarded
        // the same way.
        if (reply is { } received && received.Generation != noticeGeneration)
            return;

        // The request itself is outdated (other account, range, attempt, scope or authority), so
        // the reply is not applied and _momentumDirty is set instead.
        if (accountGeneration != _accountGeneration
            || range != State.MomentumRange
            || attempt != State.MomentumFetchAttempt
            || scope != MomentumGovernedAuthority.Scope.For(State)
            || authority != MomentumGovernedAuthority.For(State))
        {
            _momentumDirty = true;
            return;
        }

        // Exactly one of Momentum or Governed must be present: the equality is true when both are
        // null or both are set. The range check prefers Governed's range and falls back to
        // Momentum's.
        if (reply is not { } answer
            || (answer.Momentum is null) == (answer.Governed is null)
            || (answer.Governed?.Range ?? answer.Momentum?.Range) != range)
        {
            Replace(State with { MomentumGoverned = null, MomentumGovernedReplyFailed = true });
            return;
        }

        MomentumGovernedProjection? governed = answer.Governed;
        // A legacy-only answer is applied but MomentumGovernedReplyFailed stays true, so the
        // governed part is still reported as failed.
        Replace(governed is null
            ? State.WithLegacyMomentumAnswer(answer.Momentum) with { MomentumGovernedReplyFailed = true }
            : State.WithMomentumGoverned(governed));
    }

    /// <summary>
    /// Runs one workspace write for the projects pane: raises the working flag, writes
    /// with a valid session of the same account, applies the outcome while the account
    /// and projects revision still hold, then rereads and lowers the flag.
    /// </summary>
    private async Task WriteProjectsAsync<T>(
        Guid workspaceId,
        Func<IWorkspaceWritesClient, Uri, string, Task<T>> write,
        Func<ProjectsPaneState, T, ProjectsPaneState> succeeded,
        Func<ProjectsPaneState, SharedApiException, ProjectsPaneState> failed,
        bool releasesProject,
        bool rereadsTeams)
    {
        IWorkspaceWritesClient? client = _workspaceWrites;
        // IsWorking blocks overlapping writes; any missing dependency or viewer makes the call a
        // silent no-op.
        if (client is null || _auth is null || State.ProjectsPane.IsWorking || ProjectsViewer is not { } account)
            return;

        var generation = _accountGeneration;
        var revision = _projectsRevision;

        // True only while the account generation, projects revision and viewer all still equal
        // their captured values.
        bool Current() =>
            _accountGeneration == generation && _projectsRevision == revision && ProjectsViewer == account;

        // Resolved before the write; shared projects whose WorkspaceId does not parse as a Guid
        // never match.
        string? releasedProjectId = State.SharedProjects.FirstOrDefault(project => Guid.TryParse(project.WorkspaceId, out var id) && id == workspaceId)?.Id;
        bool written = false;
        // Clears any earlier message for this workspace in the same update that raises the flag.
        Replace(State with { ProjectsPane = State.ProjectsPane.WithMessage(workspaceId, null) with { IsWorking = true } });

        try
        {
            // A missing base URL throws here and is turned into a pane failure by the catch below.
            Uri apiBaseUrl = _appliedApiBaseUrl ?? throw new SharedApiException("The API endpoint is not valid.");
            AuthSession session = await _auth.ValidSessionAsync(DateTimeOffset.UtcNow).ConfigureAwait(true);
            // Returning here leaves the whole method, so neither the rereads nor the flag lowering
            // run for a stale write.
            if (!Current()) return;

            // The session belongs to someone other than the captured viewer, so the write is
            // refused without contacting the server.
            if (session.User.Id != account)
            {
                Replace(State with
                {
                    ProjectsPane = failed(State.ProjectsPane, new SharedApiException("Teams require a signed-in online session."))
                });
            }
            else
            {
                T result = await write(client, apiBaseUrl, session.Tokens.AccessToken).ConfigureAwait(true);
                if (!Current()) return;

                // Set only after a successful, still-current write; it gates leaving the released
                // project.
                written = true;
                Replace(State with { ProjectsPane = succeeded(State.ProjectsPane, result) });
            }
        }
        catch (Exception ex)
        {
            if (!Current()) return;

            // API errors keep their own message; auth errors and anything else become fixed
            // messages, the latter saying the outcome is unknown.
            SharedApiException error = ex switch
            {
                SharedApiException apiError => apiError,
                AuthException => new SharedApiException("Teams require a signed-in online session."),
                _ => new SharedApiException("The team change could not be confirmed. Refresh to check whether it was saved."),
            };
            Replace(State with { ProjectsPane = failed(State.ProjectsPane, error) });
        }

        try
        {
            // Leaves the project only when the write landed, the caller asked for release, and a
            // matching project was found beforehand.
            if (written && releasesProject && releasedProjectId is not null)
                await LeaveReleasedProjectAsync(releasedProjectId).ConfigureAwait(true);
            await RereadSyncAfterWriteAsync().ConfigureAwait(true);
            await RefreshWorkspacesAsync().ConfigureAwait(true);
            if (rereadsTeams)
                await RefreshPlanAsync().ConfigureAwait(true);
        }
        finally
        {
            // Runs even if a refresh throws; that exception still reaches the caller after the
            // flag is handled.
            if (Current()) LowerProjectsFlag();
        }
    }

    /// <summary>
    /// Runs one team write for the teams pane: raises the working flag, writes with a
    /// valid session of the same account, applies the outcome while the account and
    /// teams revision still hold, then refreshes the plan and lowers the flag.
    /// </summary>
    private async Task WriteTeamsAsync(
        Func<TeamsPaneState, TeamsPaneState> before,
        Func<ITeamWritesClient, Uri, string, Task> write,
        Func<TeamsPaneState, TeamsPaneState> succeeded,
        Func<TeamsPaneState, string, TeamsPaneState> failed)
    {
        // Same guards as the projects writer, but against the teams pane and TeamsViewer.
        ITeamWritesClient? client = _teamWrites;
        if (client is null || _auth is null || State.TeamsPane.IsWorking || TeamsViewer is not { } account)
            return;

        var generation = _accountGeneration;
        var revision = _teamsRevision;

        bool Current() =>
            _accountGeneration == generation && _teamsRevision == revision && TeamsViewer == account;

        // The caller's before transform is applied first, then the flag is raised on its result.
        Replace(State with { TeamsPane = before(State.TeamsPane) with { IsWorking = true } });

        try
        {
            Uri apiBaseUrl = _appliedApiBaseUrl ?? throw new SharedApiException("The API endpoint is not valid.");
            AuthSession session = await _auth.ValidSessionAsync(DateTimeOffset.UtcNow).ConfigureAwait(true);
            // A stale write returns from the method entirely, skipping the plan refresh and the
            // flag lowering.
            if (!Current()) return;

            if (session.User.Id != account)
            {
                Replace(State with { TeamsPane = failed(State.TeamsPane, "Teams require a signed-in online session.") });
            }
            else
            {
                await write(client, apiBaseUrl, session.Tokens.AccessToken).ConfigureAwait(true);
                if (!Current()) return;

                Replace(State with { TeamsPane = succeeded(State.TeamsPane) });
            }
        }
        catch (Exception ex)
        {
            if (!Current()) return;

            // Unlike the projects writer, failures reach the pane as plain strings;
            // SharedApiException passes its own Message through.
            string message = ex switch
            {
                SharedApiException => ex.Message,
                AuthException => "Teams require a signed-in online session.",
                _ => "The team change could not be confirmed. Refresh to check whether it was saved.",
            };
            Replace(State with { TeamsPane = failed(State.TeamsPane, message) });
        }

        try
        {
            await RefreshPlanAsync().ConfigureAwait(true);
        }
        finally
        {
            // Lowers the flag only if account, teams revision and viewer are unchanged.
            if (Current()) LowerTeamsFlag();
        }
    }

    /// <summary>
    /// Sends an answer to a Brief proposal and records its outcome (answered, held as
    /// unconfirmed, or refused) unless a newer answer replaced the sending state.
    /// </summary>
    private async Task AnswerProposalAsync(
        BriefTarget target,
        Guid proposalId,
        ProposalAnswer answer,
        Guid commandId,
        bool isResend)
    {
        // This Sending value is stored now and compared with the stored state after the send, to
        // detect a newer answer for the same proposal.
        var sending = new ProposalAnswerState.Sending(answer, commandId, isResend);
        Replace(State with { ProposalAnswers = State.ProposalAnswers.With(target, proposalId, sending) });

        BriefRefusal? refusal = null;
        try
        {
            var client = BriefProposals;
            if (client is null)
            {
                // Without a client, no request is made; a local refusal carrying status 404 stands
                // in for a server reply.
                refusal = new BriefRefusal(
                    default,
                    null,
                    "The Brief is available on shared projects once you’re signed in.",
                    true,
                    false,
                    404,
                    null,
                    ImmutableArray<BriefSectionKey>.Empty,
                    null);
            }
            else
            {
                await WithBriefTokenAsync(accessToken =>
                    client.AnswerAsync(_appliedApiBaseUrl, target, proposalId, answer, commandId, accessToken)).ConfigureAwait(true);
            }
        }
        catch (SharedApiException error)
        {
            refusal = BriefRefusal.From(error);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded, so it propagates and leaves the Sending state in place.
            refusal = BriefRefusal.Unreached(
                "Welsabex couldn’t confirm your answer to this proposal. Try again: it won’t be sent twice.");
        }

        // Another answer replaced this one while it was in flight, so this outcome is dropped.
        if (State.ProposalAnswers.For(target, proposalId) != sending)
            return;

        // No refusal, or a refusal BriefRefusals.MeansLanded accepts, counts as answered.
        bool landed = refusal is null || BriefRefusals.MeansLanded(refusal);
        // When landed is false the refusal is non-null; Holds decides between Unconfirmed, which
        // keeps the commandId for a resend, and Refused with a message.
        ProposalAnswerState outcome = landed
            ? new ProposalAnswerState.Answered(answer)
            : BriefRefusals.Holds(refusal!, isResend)
                ? new ProposalAnswerState.Unconfirmed(answer, commandId)
                : new ProposalAnswerState.Refused(ProposalWords.Refused(refusal!, isResend));
        Replace(State with { ProposalAnswers = State.ProposalAnswers.With(target, proposalId, outcome) });

        // The Brief is refreshed only when it is currently showing this target.
        if (landed && State.Brief.Target == target)
            await RefreshBriefAsync().ConfigureAwait(true);

        // The short-circuit means refusal is dereferenced only when landed is false, so it is
        // non-null there.
        if (landed || BriefRefusals.Refetches(refusal!))
        {
            _syncLoop?.RefreshNow();
            RequestBoardRead();
        }
    }
}
