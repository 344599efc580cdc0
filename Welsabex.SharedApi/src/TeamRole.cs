namespace Welsabex.SharedApi;

/// <summary>A member's role in a shared team.</summary>
public enum TeamRole
{
    /// <summary>
    /// Owner is the zero value, so a default TeamRole reads as Owner, not Member.
    /// </summary>
    Owner,
    Member,

    /// <summary>The shell's name for <see cref="Owner"/>.</summary>
    Admin = Owner
}
