namespace Welsabex.Boundary;

/// <summary>
/// Helpers over ViewerResolution that keep the rule for account grounding in a single place.
/// </summary>
public static class ViewerResolutions
{
    /// <summary>
    /// Whether a selected entry retains a live account token.
    ///
    /// The token value itself crosses this boundary never. Session availability is
    /// a separate fact: a grounded row with no live holder means the account row
    /// survived but its secret is gone and the session again needs sign-in.
    /// </summary>
    public static bool IsAccountGrounded(this ViewerResolution resolution) =>
        resolution is ViewerResolution.AccountMember
            or ViewerResolution.AccountEmailPerson
            or ViewerResolution.AccountNamePerson;
}
