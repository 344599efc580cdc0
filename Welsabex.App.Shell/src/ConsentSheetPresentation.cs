using System;
using System.Linq;
using Welsabex.Auth;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The Compose-free answer to "what does the consent sheet show?", so the
/// states, open questions, and gating are decided once. The platform views
/// render this instead of each branching on <see cref="ConsentFlow"/>.
/// </summary>
public sealed record ConsentSheetPresentation(
    string? SignedInAs,
    bool IsLoading,
    ConsentRequestPresentation? Request,
    string? Outcome,
    bool ShowsReturn,
    string? Line,
    bool CanClose,
    bool ShowsTryAgain,
    bool ShowsDecision,
    bool CanDecline,
    bool CanApprove)
{
    /// <summary>The sheet's heading — one value, because more than one shell
    /// shows it as well as more than one platform.</summary>
    public string Title => "Connect an app to Welsabex Buzz";

    /// <summary>
    /// Derived from <paramref name="state"/> alone.
    /// </summary>
    /// <param name="overlay">Which mode the sheet is in.</param>
    public static ConsentSheetPresentation For(
        ShellState state,
        ConsentSheetOverlay? overlay = null)
    {
        ArgumentNullException.ThrowIfNull(state);

        var email = state.Auth.CurrentSession?.User.Email;
        // An empty email is treated like having no session, so no signed-in line is shown.
        var signedIn = email is { Length: > 0 } ? ConsentCopy.SignedInAs(email) : null;
        var consent = state.Consent;
        // The baseline every state shares. Only the signed-in line and CanClose are set here, so
        // whether the sheet can close is decided by the flow in every state.
        var closable = new ConsentSheetPresentation(
            SignedInAs: signedIn,
            IsLoading: false,
            Request: null,
            Outcome: null,
            ShowsReturn: false,
            Line: null,
            CanClose: consent.CanClose,
            ShowsTryAgain: false,
            ShowsDecision: false,
            CanDecline: false,
            CanApprove: false);

        // Each case starts from closable, so anything a case leaves unset stays off. Deciding
        // shows the decision row with both buttons disabled while the answer is in flight. Decided
        // offers the return action only for an Offered return, and its line is then that return's
        // problem, which may be null. Failed shows Try again only for the Reload and Recheck
        // retries; other retry kinds show just the line. An unrecognised ConsentFlow subtype
        // throws.
        return consent switch
        {
            ConsentFlow.Showing showing => closable with
            {
                Request = ConsentRequestPresentation.For(showing.Consent, showing.Draft, editable: true),
                Line = showing.Line,
                ShowsDecision = true,
                CanDecline = true,
                CanApprove = showing.CanApprove,
            },
            ConsentFlow.Deciding deciding => closable with
            {
                Request = ConsentRequestPresentation.For(deciding.Consent, deciding.Draft, editable: false),
                ShowsDecision = true,
            },
            ConsentFlow.Decided decided => closable with
            {
                Request = ConsentRequestPresentation.For(decided.Consent, decided.Draft, editable: false),
                Outcome = decided.Return switch
                {
                    ConsentReturn.Lost => "The account or request changed. Return to the requesting app to check its connection before trying again.",
                    ConsentReturn.Opened => "Your decision was saved and the return link was opened. Switch back to the requesting app to check the connection.",
                    _ => "Your decision was saved. Return to the requesting app.",
                },
                ShowsReturn = decided.Return is ConsentReturn.Offered,
                Line = decided.Return switch
                {
                    ConsentReturn.Offered offered => offered.Problem,
                    ConsentReturn.Unusable => "The return link expired or is invalid. Start connecting again from the requesting app.",
                    _ => null,
                },
            },
            ConsentFlow.Failed failed => closable with
            {
                Line = failed.Line,
                ShowsTryAgain = failed.Retry is ConsentRetry.Reload or ConsentRetry.Recheck,
            },
            ConsentFlow.InvalidLink => closable with
            {
                Line = "This connection link is invalid. Start connecting again from the requesting app.",
            },
            ConsentFlow.Loading => closable with { IsLoading = true },
            ConsentFlow.None or ConsentFlow.WaitingForSignIn => closable,
            _ => throw new ArgumentOutOfRangeException(nameof(state), consent, "Not a consent flow this build knows."),
        };
    }

    /// <summary>
    /// Whether <paramref name="previous"/> differs from this value in nothing
    /// but the agent's name and whether it can be approved — so a view that
    /// holds its name field as drafted state can adopt the incoming value
    /// instead of resetting that state.
    /// </summary>
    public bool IsNameEditOf(ConsentSheetPresentation? previous)
    {
        // A sheet with no request on either side is never a name edit. This includes a null
        // previous, such as the first value a view receives.
        if (previous?.Request is not { } before || Request is not { } after)
            return false;
        // Copies this value's name and CanApprove onto previous and compares whole records, so any
        // other change (line, outcome, permissions, editability, selected app) counts as a real
        // update and returns false.
        return previous with
        {
            Request = before with { AgentName = after.AgentName },
            CanApprove = CanApprove,
        } == this;
    }
}

/// <summary>
/// What the request table shows — everything the agent is asking for, once, and
/// the draft's choices against it.
/// </summary>
/// <param name="Apps">Everything the user can connect this account to.</param>
/// <param name="SelectedApp">The draft's <i>destination</i> — which client the
/// user is connecting.</param>
/// <param name="Reconnect">Null unless the request reconnects an existing agent
/// for the selected kind; then says which.</param>
public sealed record ConsentRequestPresentation(
    string? ClientName,
    string? Project,
    string? ReturnsTo,
    ValueList<ConsentAppChoice> Apps,
    AgentConnectionClientKind SelectedApp,
    string? Reconnect,
    string AgentName,
    ValueList<ConsentPermission> Permissions,
    string Persistence,
    bool IsEditable)
{
    public string NameWarning => "The requesting app supplies its name. Only approve a connection you started.";

    public string AppPickerLabel => "App";

    public string AgentNameLabel => "New agent name";

    public string SeparateAgent => "This creates a separate agent. To reconnect an existing agent, use the browser option.";

    public string PermissionsHeading => "Permissions";

    public string DisconnectHint => "You can disconnect this app in Settings → Connections.";

    /// <param name="editable">False once the answer is committed — the table
    /// shows what it was rather than inviting an edit that can't be sent.</param>
    public static ConsentRequestPresentation For(
        AgentConsent consent, ConsentDraft draft, bool editable)
    {
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(draft);

        // Apps always lists every kind in ConsentReview.Kinds, not just the selected one.
        // Reconnect is computed for the draft's kind, so picking another app can add or clear it.
        // Permissions follow the order of RequestedScopes. Each one is marked selected when the
        // draft holds it and locked when ConsentReview says so.
        return new ConsentRequestPresentation(
            ClientName: consent.ClientName,
            Project: ConsentCopy.Project(consent.ProjectName),
            ReturnsTo: ConsentCopy.ReturnsTo(consent.RedirectHost),
            Apps: ValueList.Create<ConsentAppChoice>(
                [.. ConsentReview.Kinds.Select(kind => new ConsentAppChoice(kind, AgentConnectionKinds.Title(kind)))]),
            SelectedApp: draft.Kind,
            Reconnect: consent.Reconnect(draft.Kind) is { } reconnect
                ? ConsentCopy.Reconnects(reconnect) : null,
            AgentName: draft.Label,
            Permissions: ValueList.Create<ConsentPermission>(
                [.. consent.RequestedScopes.Select(scope => new ConsentPermission(
                    Scope: scope,
                    Title: ConsentReview.ScopeTitle(scope),
                    IsOn: draft.Scopes.Contains(scope),
                    IsLocked: ConsentReview.IsScopeLocked(scope)))]),
            Persistence: ConsentCopy.Persistence(consent.InactivityDays),
            IsEditable: editable);
    }
}

public sealed record ConsentAppChoice(AgentConnectionClientKind Kind, string Title);
