/*
 * Holds the Teams card's fixed user-facing strings for the Windows shell. It also has three small
 * helpers that build text from state: a plan label from a paid flag, a company-link line with a
 * fallback when no name is given, and the team-creation policy choices paired with their labels.
 * Everything is static and read-only, so there is no shared mutable state or required call order.
 */
using System.Collections.Generic;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>The Windows shell's Teams card copy.</summary>
public static class TeamsCopy
{
    public const string HeaderDetail =
        "A team owns projects and carries the plan. People you add reach every project it owns.";

    public const string EmptyLine =
        "No teams yet. Create one when you want a group of people to share every project it owns, and one plan to cover them.";

    public const string UnavailableLine =
        "Teams could not be loaded. If this keeps happening, the server may not support teams yet.";

    public const string SignedOutLine = "Sign in on the Profile tab to see and manage your teams.";
    public const string CreateDetail = "You will be its first owner. You can invite people and move projects into it afterwards.";
    public const string CreatePlaceholder = "Acme design";
    public const string InvitePlaceholder = "name@company.com";
    public const string InviteSent = "Invitation sent.";
    public const string NonOwnerNotice = "Only team owners can invite people or manage the plan.";
    public const string LastOwnerLeaveNotice = "You are this team's only owner. Promote someone else before leaving.";

    public const string CompanyLinkExplanation =
        "A label shared with Collie. Linking doesn't move projects, change who can see what, or affect the plan.";

    public const string CompanyLinkHelp = "Link this team to the company you manage in Collie";
    public const string SessionRequired = "Teams require a signed-in online session.";
    public const string Unconfirmed = "The team change could not be confirmed. Refresh to check whether it was saved.";

    /// <summary>"Team plan" when the team is paid, otherwise "Free".</summary>
    public static string PlanLabel(bool paid) => paid ? "Team plan" : "Free";

    /// <summary>
    /// Null, empty or whitespace-only names take the generic sentence, so "  " never yields a blank
    /// name; "Acme" gives "Linked to Acme in Collie."
    /// </summary>
    public static string LinkedLine(string? companyName) =>
        string.IsNullOrWhiteSpace(companyName) ? "Linked to a company in Collie." : $"Linked to {companyName} in Collie.";

    /// <summary>
    /// Created once with the type; entries keep this order, Everyone first, then OwnerOnly.
    /// </summary>
    public static IReadOnlyList<(TeamCreationPolicy Policy, string Label)> PolicyChoices { get; } =
        [(TeamCreationPolicy.Everyone, "Everyone"), (TeamCreationPolicy.OwnerOnly, "Owners only")];
}
