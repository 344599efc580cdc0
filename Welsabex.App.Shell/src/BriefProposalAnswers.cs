/*
 * Extends the proposals client with one call that sends an accept or reject for a proposal,
 * passing the target's workspace and project ids, the command id and the token through unchanged.
 */
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>A proposal answer sent as the proposals client's accept or reject.</summary>
internal static class BriefProposalAnswers
{
    public static Task AnswerAsync(
        this IBriefProposalsClient client,
        Uri? baseUrl,
        BriefTarget target,
        Guid proposalId,
        ProposalAnswer answer,
        Guid commandId,
        string accessToken)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(target);
        // A missing endpoint is raised as the shared API's own exception, not an argument error.
        if (baseUrl is null)
        {
            throw new SharedApiException("The API endpoint is not valid.", null, null, false, null);
        }

        // Any other enum value throws before a request is made.
        return answer switch
        {
            ProposalAnswer.Accept => client.AcceptAsync(baseUrl, accessToken, target.WorkspaceId, target.ProjectId, proposalId, commandId),
            ProposalAnswer.Reject => client.RejectAsync(baseUrl, accessToken, target.WorkspaceId, target.ProjectId, proposalId, commandId),
            _ => throw new ArgumentOutOfRangeException(nameof(answer), answer, "Not a proposal answer this build sends."),
        };
    }
}
