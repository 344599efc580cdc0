using System;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The role control a team member row can show. One shape, two readings:
/// <see cref="Change" /> asks for what the member becomes; <see cref="OnlyOwner" /> names why
/// someone (the user) can't be changed or left.
/// </summary>
public abstract record TeamRoleControl
{
    /// <summary>
    /// Only the nested records can derive from this, so None, Change and OnlyOwner are the whole
    /// set.
    /// </summary>
    private TeamRoleControl()
    {
    }

    public sealed record None : TeamRoleControl
    {
        public static readonly None Instance = new();

        public override T Match<T>(Func<None, T> none, Func<Change, T> change, Func<OnlyOwner, T> onlyOwner) => none(this);
    }

    public sealed record Change(TeamRole To, bool IsEnabled) : TeamRoleControl
    {
        /// <summary>
        /// Any target role other than Admin reads as "Make member".
        /// </summary>
        public string Label => To == TeamRole.Admin ? "Make owner" : "Make member";

        /// <summary>
        /// Only a demotion carries help text; promotions have none.
        /// </summary>
        public string? Help => To == TeamRole.Member ? "Demote to member" : null;

        public override T Match<T>(Func<None, T> none, Func<Change, T> change, Func<OnlyOwner, T> onlyOwner) => change(this);
    }

    public sealed record OnlyOwner : TeamRoleControl
    {
        public const string Label = "Only owner";

        public const string Help =
            "You are this team's only owner. Promote someone else before leaving.";

        public static readonly OnlyOwner Instance = new();

        public override T Match<T>(Func<None, T> none, Func<Change, T> change, Func<OnlyOwner, T> onlyOwner) => onlyOwner(this);
    }

    public abstract T Match<T>(
        Func<None, T> none,
        Func<Change, T> change,
        Func<OnlyOwner, T> onlyOwner);
}

/// <summary>
/// A team member row: who the member is, whether they own the team, and the role control the
/// row shows.
/// </summary>
public sealed record TeamMemberRowPresentation(
    Guid UserId,
    string Label,
    bool IsOwner,
    TeamRoleControl Control)
{
    /// <summary>
    /// Follows IsOwner alone, whatever control the row shows.
    /// </summary>
    public string RoleLabel => IsOwner ? "Owner" : "Member";
}
