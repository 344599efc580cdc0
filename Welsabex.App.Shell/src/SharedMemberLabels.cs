using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// Resolves the shared-inbox member names the shell shows: the
/// server's member list plus the roster's own members, the roster's names
/// winning. The <c>created by</c> line resolves the same two sources, but a
/// roster name that is an address is never used for it.
/// </summary>
public sealed class SharedMemberLabels
{
    private readonly IReadOnlyDictionary<string, string> _names;
    private readonly IReadOnlyDictionary<string, string> _creators;

    private SharedMemberLabels(
        IReadOnlyDictionary<string, string> names,
        IReadOnlyDictionary<string, string> creators)
    {
        _names = names;
        _creators = creators;
    }

    /// <summary>
    /// Ids match ignoring case, so a roster id and the server's UserId text that differ only in
    /// letter case land on one entry.
    /// </summary>
    private static Dictionary<string, string> ById() => new(StringComparer.OrdinalIgnoreCase);

    public static SharedMemberLabels For(
        SharedRoster roster,
        IReadOnlyList<SharedWorkspaceMemberSummary>? members)
    {
        var names = ById();
        var creators = ById();
        // Server members go in first so the roster loop below can overwrite them.
        foreach (var member in members ?? [])
        {
            var id = member.UserId.ToString();
            if (Name(member.DisplayName) is { } directoryName)
            {
                names[id] = directoryName;
            }

            if (Name(WorkspaceRoster.DisplayName(member.DisplayName, member.Email)) is { } shown)
            {
                creators[id] = shown;
            }
        }

        foreach (var directoryMember in roster?.Members ?? [])
        {
            var id = directoryMember.UserId;
            // Entries without an id cannot be looked up and are skipped.
            if (id is null || id.Length == 0)
            {
                continue;
            }

            // A blank roster name leaves the server's entries for that id in place.
            if (Name(directoryMember.DisplayName) is { } rosterName)
            {
                names[id] = rosterName;

                // The roster's display name wins over the server member list
                // for the creator line too — but never a bare address: then
                // the server member list's entry from the loop above stays.
                if (!rosterName.Contains('@', StringComparison.Ordinal))
                {
                    creators[id] = rosterName;
                }
            }
        }

        return new SharedMemberLabels(names, creators);
    }

    /// <summary>
    /// Unknown ids give null; a null id throws from the dictionary lookup.
    /// </summary>
    public string? NameOf(string memberId) =>
        _names.GetValueOrDefault(memberId);

    /// <summary>
    /// The <c>created by</c> line's name: the same sources as
    /// <see cref="NameOf"/>, without taking an address from the roster.
    /// </summary>
    public string? CreatorNameOf(string memberId) =>
        _creators.GetValueOrDefault(memberId);

    /// <summary>
    /// Whitespace-only names count as absent; kept names are trimmed.
    /// </summary>
    private static string? Name(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    public static SharedMemberLabels None { get; } = new(ById(), ById());
}
