/*
 * Runs two async flows for the shell presenter. The first saves or removes the signed-in user's
 * away declarations, then reloads them together with the active workspace's entries. The second
 * loads an agent consent request and opens its return link. Before each await, a flow records a
 * revision counter, and the availability flow also records the account generation. After the
 * await, it compares them again so that a late result never overwrites newer state. Every change
 * goes through Replace or SetConsent as a record `with` copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed partial class ShellPresenter : IDisposable
{
    /// <summary>
    /// A non-null removeId deletes that declaration. A null removeId saves the current draft
    /// instead.
    /// </summary>
    private async Task ReloadAvailabilityForCurrentSessionAsync(Guid? removeId)
    {
        // Returns early if dependencies are missing, availability was disposed, a save is already
        // running, or the momentum surface is walled.
        if (_availabilityClient == null || _auth == null || _availabilityDisposed || State.Availability.IsSaving || MomentumSurface.IsWalled)
            return;
        // Acts only when the loaded availability state belongs to the current account, so lists
        // from a previous account are never edited.
        if (AvailabilityAccount is not Guid account || State.Availability.AccountId != account)
            return;

        AvailabilityDraft? draft = State.Availability.Draft;
        if (removeId is Guid removing)
        {
            // Removing an id that is not in Mine returns without sending any request.
            if (!State.Availability.Mine.Any(entry => entry.Id == removing))
                return;
        }
        else
        {
            if (draft == null)
                return;
            // Validation runs locally against today's date and the existing declarations. Any
            // message it returns is shown, and no request is sent.
            string? error = draft.Validate(AvailabilityToday, State.Availability.Mine);
            if (error != null)
            {
                Replace(State with { Availability = State.Availability with { Error = error } });
                return;
            }
        }

        int generation = _accountGeneration;
        // Incrementing the revision makes any refresh already in flight fail its own IsCurrent
        // check and drop its result.
        int revision = ++_availabilityRevision;
        // IsRefreshing is cleared because a refresh invalidated by the new revision will never
        // clear it itself.
        Replace(State with { Availability = State.Availability with { IsSaving = true, IsRefreshing = false, Error = null } });

        // Reports whether the account is unchanged and no newer availability operation has
        // started.
        bool IsCurrent() => generation == _accountGeneration && revision == _availabilityRevision && AvailabilityAccount == account;

        try
        {
            // A missing base URL is thrown as a SharedApiException, so the catch shows its
            // message.
            Uri baseUrl = _appliedApiBaseUrl ?? throw new SharedApiException("The API endpoint is not valid.", null, null, false, null);
            AuthSession session = await _auth.ValidSessionAsync(_availabilityNow(), null, default).ConfigureAwait(true);
            // A session for a different user abandons the save. IsSaving is cleared only if this
            // call is still current, because otherwise a newer operation owns the state.
            if (!IsCurrent() || session.User.Id != account)
            {
                if (IsCurrent())
                    Replace(State with { Availability = State.Availability with { IsSaving = false } });
                return;
            }

            AvailabilityDeclaration? saved = null;
            if (removeId is Guid id)
                await _availabilityClient.RemoveAsync(baseUrl, session.Tokens.AccessToken, id, default).ConfigureAwait(true);
            else
                saved = await _availabilityClient.SaveAsync(baseUrl, session.Tokens.AccessToken, draft!.Id, draft.Request(), default).ConfigureAwait(true);

            if (!IsCurrent())
                return;

            // The list is rebuilt locally: the removed id and any older copy of the saved id are
            // dropped, then the saved entry is appended. For example, [A, B] plus a saved B' with
            // B's id gives [A, B'].
            List<AvailabilityDeclaration> mine = State.Availability.Mine
                .Where(entry => entry.Id != removeId && entry.Id != saved?.Id)
                .ToList();
            if (saved != null)
                mine.Add(saved);

            // The draft survives only when a different declaration than the one being edited is
            // removed. Saving, or removing the draft's own entry, resets it to an empty draft for
            // today.
            Replace(State with
            {
                Availability = State.Availability with
                {
                    Mine = mine,
                    IsSaving = false,
                    Draft = removeId.HasValue && State.Availability.Draft?.Id != removeId
                        ? State.Availability.Draft
                        : AvailabilityDraft.Empty(AvailabilityToday)
                }
            });
            // The refresh can proceed because IsSaving is false again, and it reconciles the local
            // list with the server.
            await RefreshAvailabilityAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            if (IsCurrent())
            {
                // A failure that is not an API error leaves the outcome unknown, so the message
                // asks the user to refresh and check.
                Replace(State with { Availability = State.Availability with { IsSaving = false, Error = ex is SharedApiException ? ex.Message : "The change could not be confirmed. Refresh to check whether it was saved." } });
            }
        }
    }

    private async Task PromptedReturnAsync()
    {
        // Acts only when consent is decided and a return link is still offered.
        if (State.Consent is not ConsentFlow.Decided decided || decided.Return is not ConsentReturn.Offered offered)
            return;

        AgentConsentCallback callback = offered.Callback;
        // A null link marks the return as unusable, and nothing is opened.
        CheckedReturnLink? link = ConsentCallback.Url(callback, Time.GetUtcNow());
        if (link == null)
        {
            SetConsent(decided with { Return = ConsentReturn.Unusable.Instance });
            return;
        }

        // The final update applies only if _consentRevision still equals the value read before
        // Opening was shown.
        int revision = _consentRevision;
        ConsentFlow.Decided opening = decided with { Return = new ConsentReturn.Opening(callback) };
        SetConsent(opening);

        bool opened;
        try
        {
            IRawLinkOpener? opener = ConsentLinkOpener;
            // A missing opener and a thrown exception are both treated as a failed open.
            opened = opener != null && await opener.OpenAsync(link).ConfigureAwait(true);
        }
        catch (Exception)
        {
            opened = false;
        }

        if (revision == _consentRevision)
        {
            // On failure, Offered is restored with the same callback so the user can try again.
            SetConsent(opening with
            {
                Return = opened
                    ? ConsentReturn.Opened.Instance
                    : new ConsentReturn.Offered(callback, "Could not open your browser. Try returning again before this link expires.")
            });
        }
    }

    /// <summary>
    /// A non-null recheck carries the user's draft from an earlier attempt. With a recheck, an
    /// Active consent shows that draft with a notice, and an Approved or Denied consent becomes
    /// Decided with the return marked lost.
    /// </summary>
    private async Task ReloadConsentAsync(Guid id, int revision, ConsentRetry.Recheck? recheck)
    {
        bool IsCurrent() => revision == _consentRevision;

        ConsentFlow next;
        try
        {
            IAgentConsentClient client = ConsentClient ?? throw new SharedApiException("The request could not be loaded. Try again in a moment.", null, null, false, null);
            AgentConsent consent = await WithConnectionsTokenAsync<AgentConsent>((baseUrl, accessToken) => client.ReadConsentAsync(baseUrl, accessToken, id)).ConfigureAwait(true);
            // A response for a different id is treated as a load failure.
            if (consent.AuthorizationId != id)
                throw new SharedApiException("The request could not be loaded. Try again in a moment.", null, null, false, null);

            AgentConsentStatus status = consent.Status;
            if (status == AgentConsentStatus.Active)
            {
                next = recheck == null
                    ? new ConsentFlow.Showing(id, consent, ConsentDraft.For(consent), null)
                    : new ConsentFlow.Showing(id, consent, recheck.Draft, "That didn't go through. Nothing was granted — try again.");
            }
            else if ((status == AgentConsentStatus.Approved || status == AgentConsentStatus.Denied) && recheck != null)
            {
                next = new ConsentFlow.Decided(id, consent, recheck.Draft, ConsentReturn.Lost.Instance);
            }
            else
            {
                // Any other status, or Approved or Denied without a recheck, shows the
                // already-decided problem with no retry.
                next = new ConsentFlow.Failed(id, ConsentCopy.LoadProblem("AUTHORIZATION_DECIDED").Line, ConsentRetry.None.Instance);
            }
        }
        catch (Exception ex)
        {
            // Only a SharedApiException supplies a code; other exceptions pass null.
            ConsentLoadProblem problem = ConsentCopy.LoadProblem((ex as SharedApiException)?.Code);
            ConsentRetry retry;
            // Problems tied to this request allow no retry, and problems tied to the account offer
            // switching accounts. Anything else retries the recheck, or a plain reload if there is
            // no recheck.
            if (problem.Kind == ConsentProblemKind.ForThisRequest)
                retry = ConsentRetry.None.Instance;
            else if (problem.Kind == ConsentProblemKind.ForThisAccount)
                retry = ConsentRetry.AnotherAccount.Instance;
            else if (recheck != null)
                retry = recheck;
            else
                retry = ConsentRetry.Reload.Instance;
            next = new ConsentFlow.Failed(id, problem.Line, retry);
        }

        // Only the latest consent load writes its result.
        if (IsCurrent())
            SetConsent(next);
    }

    private async Task ReloadShellAvailabilityAsync()
    {
        if (_availabilityClient == null || _auth == null || _availabilityDisposed || State.Availability.IsSaving || MomentumSurface.IsWalled)
            return;

        if (AvailabilityAccount is not Guid account)
        {
            // With no account, the revision bump invalidates in-flight work and availability
            // resets to an empty state.
            _availabilityRevision++;
            Replace(State with { Availability = new AvailabilityState() });
            return;
        }

        int generation = _accountGeneration;
        int revision = ++_availabilityRevision;
        string? workspace = State.ActiveSharedBinding?.WorkspaceId;
        DateOnly today = AvailabilityToday;
        // Existing state is reused only when it belongs to the same account.
        AvailabilityState current = State.Availability.AccountId == account ? State.Availability : new AvailabilityState();
        // Workspace entries are kept only if the workspace id matches case-insensitively. A
        // missing draft becomes an empty draft for today.
        Replace(State with
        {
            Availability = current with
            {
                AccountId = account,
                WorkspaceId = workspace,
                Today = today,
                Workspace = string.Equals(current.WorkspaceId, workspace, StringComparison.OrdinalIgnoreCase) ? current.Workspace : Array.Empty<AvailabilityEntry>(),
                Draft = current.Draft ?? AvailabilityDraft.Empty(today),
                IsRefreshing = true,
                Error = null
            }
        });

        // A change of active workspace also makes this refresh stale.
        bool IsCurrent() =>
            generation == _accountGeneration
            && revision == _availabilityRevision
            && AvailabilityAccount == account
            && string.Equals(State.ActiveSharedBinding?.WorkspaceId, workspace, StringComparison.OrdinalIgnoreCase);

        try
        {
            Uri baseUrl = _appliedApiBaseUrl ?? throw new SharedApiException("The API endpoint is not valid.", null, null, false, null);
            AuthSession session = await _auth.ValidSessionAsync(_availabilityNow(), null, default).ConfigureAwait(true);
            if (!IsCurrent() || session.User.Id != account)
            {
                if (IsCurrent())
                    Replace(State with { Availability = State.Availability with { IsRefreshing = false } });
                return;
            }

            IReadOnlyList<AvailabilityDeclaration> mine = await _availabilityClient.ListMineAsync(baseUrl, session.Tokens.AccessToken, default).ConfigureAwait(true);
            if (!IsCurrent())
                return;
            // Mine is published before the workspace request, so the user's own list appears even
            // if the workspace fetch fails.
            Replace(State with { Availability = State.Availability with { Mine = mine, HasLoaded = true } });

            IReadOnlyList<AvailabilityEntry> entries = Array.Empty<AvailabilityEntry>();
            // A null or non-Guid workspace id skips the fetch and leaves the entries empty.
            if (Guid.TryParse(workspace, out Guid workspaceId))
                entries = await _availabilityClient.ListWorkspaceAsync(baseUrl, session.Tokens.AccessToken, workspaceId, default).ConfigureAwait(true);

            if (IsCurrent())
                Replace(State with { Availability = State.Availability with { Workspace = entries, IsRefreshing = false } });
        }
        catch (Exception ex)
        {
            if (IsCurrent())
            {
                // On failure, workspace entries are cleared, while Mine keeps whatever was already
                // loaded.
                Replace(State with { Availability = State.Availability with { Workspace = Array.Empty<AvailabilityEntry>(), IsRefreshing = false, Error = ex is SharedApiException ? ex.Message : "Away declarations could not be refreshed. Please try again." } });
            }
        }
    }
}
