using System.Diagnostics;
using System.Text;

namespace Welsabex.Boundary;

/// <summary>The in-process credential a Windows/Android client holds directly.
/// Both fields are required — a real signed-in Auth.js session always carries an api key and
/// its Auth.js <c>UserID</c>. Presence of <see cref="AccessToken"/> is what makes every per-user
/// command on this platform's own path — delegation and qualifying Clockless gear alike — run
/// against the sync-backend rather than a local stub fallback; the element's `!workerMode` branch is
/// external-agent-only and is never what a Windows/Android device takes.
/// </summary>
/// <remarks>Deliberately no delegation-only second key: CoworkRun works a Collective or Multiplayer
/// project's source of truth over the one signed-in api key a collaborator already holds, same
/// as delegation itself. <c>WELSABEX_SYNC_ACCESS_TOKEN</c>'s own absence, not any richer
/// credential shape, is what tells Run there is no api-key credential to source from.</remarks>
[DebuggerDisplay("SyncCredential {{ {AuthUserId,nq}, token redacted }}")]
public sealed record SyncCredential(string AccessToken, string AuthUserId)
{
    /// <summary>
    /// Replaces the synthesized record ToString, which would print AccessToken in plain text into
    /// logs or string interpolation.
    /// </summary>
    public override string ToString() =>
        "SyncCredential { AccessToken = <redacted>, AuthUserId = " + AuthUserId + " }";

    /// <summary>
    /// Replaces the compiler-generated member printer, so any path that still formats members also
    /// redacts the token.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        // Returning true tells the formatting caller that members were written, so it closes the
        // braces with spacing.
        builder.Append("AccessToken = <redacted>, AuthUserId = ").Append(AuthUserId);
        return true;
    }
}
