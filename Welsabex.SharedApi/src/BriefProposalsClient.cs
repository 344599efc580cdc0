/*
 * Sends a member's decision on a brief proposal as a POST to that proposal's path. Each public
 * method builds a JSON body through Body and passes it to SendAsync. SendAsync checks the URL and
 * token, builds the path from the three ids, and hands everything to CappedJsonRequest, together
 * with the contract header and the Decide sentences. Dispose disposes the HttpClient, including
 * one given to the internal constructor.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Welsabex.SharedApi;

/// <summary>
/// The member's side of a proposal: accept it, accept it with edited
/// sections against a base revision, or reject it, each under the
/// caller's command id.
/// </summary>
public sealed class BriefProposalsClient : IBriefProposalsClient, IDisposable
{
    // Sent on every decision by this client.
    private static readonly IReadOnlyDictionary<string, string> Headers =
        new Dictionary<string, string> { ["X-Welsabex-Event-Contract"] = "5" }.ToFrozenDictionary();

    /// <summary>
    /// The sentences handed to CappedJsonRequest for this request. The second one ends in a colon
    /// and space, so other text is expected to follow it.
    /// </summary>
    private static readonly RequestSentences Decide = new(
        "Your answer timed out. Check the proposal before answering again.",
        "Your answer may already have been saved. Check the proposal before answering again: ",
        "proposal answer",
        true);

    private readonly HttpClient _http;

    /// <summary>A client over its own manual-redirect handler.</summary>
    public BriefProposalsClient() : this(new HttpClient(CappedJsonRequest.CreateNonRedirectingHandler()))
    {
    }

    /// <summary>
    /// Takes a ready HttpClient, and Dispose will dispose it too.
    /// </summary>
    internal BriefProposalsClient(HttpClient http) => _http = http;

    /// <inheritdoc />
    public Task AcceptAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        Guid proposalId,
        Guid commandId,
        string? reason = null,
        CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, workspaceId, projectId, proposalId,
            Body(commandId, "accept", null, null, reason), cancellationToken);

    /// <inheritdoc />
    public Task AcceptEditedAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        Guid proposalId,
        Guid commandId,
        long baseRevision,
        IReadOnlyList<BriefSection> sections,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        // Checked here so a null list fails with ArgumentNullException naming sections, not with
        // the pairing ArgumentException in Body.
        ArgumentNullException.ThrowIfNull(sections);
        return SendAsync(baseUrl, accessToken, workspaceId, projectId, proposalId,
            Body(commandId, "accept", baseRevision, sections, reason), cancellationToken);
    }

    /// <inheritdoc />
    public Task RejectAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        Guid proposalId,
        Guid commandId,
        CancellationToken cancellationToken = default) =>
        SendAsync(baseUrl, accessToken, workspaceId, projectId, proposalId,
            Body(commandId, "reject", null, null, null), cancellationToken);

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    internal static JsonObject Body(
        Guid commandId,
        string decision,
        long? baseRevision,
        IReadOnlyList<BriefSection>? sections,
        string? reason)
    {
        // Base revision and sections must come together. A revision of 7 with null sections
        // throws, while both null gives a plain accept or a reject.
        if (baseRevision is null != (sections is null))
        {
            throw new ArgumentException(
                "An edited accept sends its sections and the base revision they were edited against; a plain one sends neither.");
        }
        // The command id is written in the hyphenated "D" form.
        var body = new JsonObject
        {
            ["command_id"] = commandId.ToString("D"),
            ["decision"] = decision,
        };
        // After the check above, either both values are set or neither is.
        if (baseRevision is { } revision && sections is not null)
        {
            body["base_revision"] = revision;
            var edited = new JsonObject();
            foreach (var section in sections)
            {
                // Keys come from each section's wire name. A later section with the same name
                // replaces an earlier one.
                edited[BriefSectionNames.Wire(section.Name)] = section.ToWire();
            }
            body["sections"] = edited;
        }
        // Only an accept sends a reason, and one whose canonical text is empty is dropped. "  \r\n
        // " is omitted, while "ok\r\n" is sent as "ok\n", with line endings fixed but not trimmed.
        if (decision == "accept" && reason is not null && BriefCanonical.Text(reason).Length > 0)
        {
            body["reason"] = BriefCanonical.Lines(reason);
        }
        return body;
    }

    private async Task SendAsync(
        Uri baseUrl,
        string accessToken,
        Guid workspaceId,
        Guid projectId,
        Guid proposalId,
        JsonObject body,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(baseUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(accessToken);
        // Ids appear in the URL in hyphenated "D" form.
        var path = $"/api/v1/workspaces/{workspaceId:D}/projects/{projectId:D}/brief-proposals/{proposalId:D}";
        // The header is passed on every call, so each decision carries the event-contract value.
        await CappedJsonRequest.SendAsync(
            _http,
            HttpMethod.Post,
            baseUrl,
            path,
            accessToken,
            body,
            1048576L,
            Decide,
            cancellationToken,
            Headers).ConfigureAwait(false);
    }
}
