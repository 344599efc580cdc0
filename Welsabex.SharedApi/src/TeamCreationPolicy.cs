namespace Welsabex.SharedApi;

/// <summary>
/// Who may create a Build Team under this Team.
/// </summary>
public enum TeamCreationPolicy
{
    /// <summary>
    /// Owners is the zero value, so a default policy is the narrower one.
    /// </summary>
    Owners,
    Everyone,

    /// <summary>The shell's name for <see cref="Owners"/>.</summary>
    OwnerOnly = Owners
}
