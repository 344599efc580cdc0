using System.Diagnostics;
using System.Text;

namespace Welsabex.Boundary;

/// <summary>
/// A caller's proof of one shared-project identity: a confirmed brokered
/// Claude: Code login, or a verified per-workspace Jira account.
/// Carried in a header only — never in a URL, a query, or a
/// log.
/// </summary>
/// <param name="AccessToken">Opaque access token.</param>
/// <param name="AuthUserId">Server-derived stable user id for this credential.</param>
[DebuggerDisplay("SyncCredential {{ {AuthUserId,nq}, token redacted }}")]
public sealed record SyncCredential(string AccessToken, string AuthUserId)
{
    /// <summary>Never leak a bearer token into logs, traces, or reports.</summary>
    public override string ToString() =>
        $"SyncCredential {{ AccessToken = <redacted>, AuthUserId = {AuthUserId} }}";

    /// <summary>
    /// Records call PrintMembers from their generated ToString; overriding it keeps the token out
    /// of derived or composed printing too.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // Matches the record contract of throwing on a null builder.
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("AccessToken = <redacted>, AuthUserId = ").Append(AuthUserId);
        // True tells the caller members were written, so it adds the closing separator.
        return true;
    }
}
