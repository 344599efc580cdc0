namespace Welsabex.App.Shell;

using System.Linq;
using Welsabex.Auth;

/// <summary>
/// The profile editor's form: the two name copies plus a draft state
/// alongside.
/// </summary>
public sealed record ProfileForm
{
    /// <summary>No form — nothing to edit.</summary>
    public static ProfileForm Empty { get; } = new ProfileForm
    {
        Name = string.Empty,
        SavedName = string.Empty,
        Activity = ProfileActivity.Idle.Instance,
    };

    /// <summary>What the text field shows.</summary>
    public required string Name { get; init; }

    /// <summary>The last name sent (or synced).</summary>
    public required string SavedName { get; init; }

    /// <summary>Idle/Working/Saved/Failed.</summary>
    public required ProfileActivity Activity { get; init; }

    /// <summary>
    /// Whether Save is offered: not mid-request, a nonblank trimmed name
    /// that differs from what is saved.
    /// </summary>
    public bool CanSave =>
        this.Activity is not ProfileActivity.Working &&
        this.Name.Trim() is { Length: > 0 } trimmed &&
        trimmed != this.SavedName;

    /// <summary>The user typed: a fresh draft, any outcome dropped.</summary>
    public ProfileForm NameTyped(string? value) =>
        this with
        {
            Name = value ?? string.Empty,
            Activity = this.Activity is ProfileActivity.Working ? this.Activity : ProfileActivity.Idle.Instance,
        };

    /// <summary>Save began — the field is left alone.</summary>
    public ProfileForm Started() =>
        this with { Activity = ProfileActivity.Working.Instance };

    /// <summary>The save succeeded under <paramref name="name"/>.</summary>
    public ProfileForm SavedAs(string name) =>
        this with { Name = name, SavedName = name, Activity = ProfileActivity.Saved.Instance };

    /// <summary>The save failed.</summary>
    public ProfileForm Failed(string message) =>
        this with
        {
            Activity = string.IsNullOrWhiteSpace(message)
                ? ProfileActivity.Idle.Instance
                : new ProfileActivity.Failed(message),
        };

    /// <summary>
    /// Adopt the authoritative name while no request is in flight; a
    /// request in flight is never clobbered.
    /// </summary>
    public ProfileForm SyncedTo(AuthSessionState auth)
    {
        // A null auth state throws ArgumentNullException instead of being read as "no session".
        System.ArgumentNullException.ThrowIfNull(auth);
        // A save in flight keeps the whole form, including what the user typed since, so the later
        // SavedAs or Failed still applies to the state that Started produced.
        if (this.Activity is ProfileActivity.Working)
        {
            // The same instance comes back, so callers comparing references see no change.
            return this;
        }

        // Uses the trimmed profile name if it is nonblank. A blank profile name falls back to the
        // display name, which is not trimmed. With no session or user the result is the empty
        // string. For example, "  Ana " becomes "Ana", and "   " gives the display name.
        var name = Resolve(auth);
        // Already in sync and idle returns the same instance. Otherwise the typed draft and any
        // Saved or Failed outcome are discarded and both names reset to the resolved name with
        // Idle. So a sync right after SavedAs clears the Saved state even when the name matches.
        return this.Name == name && this.SavedName == name && this.Activity is ProfileActivity.Idle
            ? this
            : new ProfileForm { Name = name, SavedName = name, Activity = ProfileActivity.Idle.Instance };
    }

    /// <summary>The trimmed profile name if nonblank, else the display name.</summary>
    private static string Resolve(AuthSessionState auth) =>
        auth.CurrentSession?.User is { } user
            ? (user.ProfileDisplayName?.Trim() is { Length: > 0 } profile ? profile : user.DisplayName)
            : string.Empty;
}

/// <summary>
/// What the project item's contextual menu offers.
/// </summary>
public sealed record ProjectMenuItem(
    ProjectMenuActionKind Kind,
    string? DisabledReason = null,
    bool StartsGroup = false)
{
    /// <summary>Present in this configuration.</summary>
    public bool IsEnabled => this.DisabledReason is null;

    /// <summary>The label — <see cref="ProjectMenuActionKind.Move"/> is
    /// singular here.</summary>
    public string Title => this.Kind switch
    {
        ProjectMenuActionKind.Switch => "Switch to Project",
        ProjectMenuActionKind.Rename => "Rename…",
        ProjectMenuActionKind.Restore => "Restore Project",
        ProjectMenuActionKind.Transfer => "Transfer Ownership…",
        ProjectMenuActionKind.Move => "Move to a Team…",
        ProjectMenuActionKind.Delete => "Delete Project…",
        ProjectMenuActionKind.Leave => "Leave Project…",
        ProjectMenuActionKind.StopSharing => "Stop Sharing…",
        ProjectMenuActionKind.RemoveLocal => "Remove from This Computer…",
    };

    /// <summary>Styled destructive (Delete, Leave).</summary>
    public bool IsDestructive =>
        this.Kind is ProjectMenuActionKind.Delete or ProjectMenuActionKind.Leave;
}

/// <summary>
/// A projects item's invite field.
/// </summary>
public sealed record ProjectInviteField(int ResetKey)
{
    /// <summary>The <see cref="ProjectMenuItem"/> title.</summary>
    public string Label => "Invite Member";

    /// <summary>The email placeholder.</summary>
    public string Placeholder => "name@company.com";

    /// <summary>The explicit invite action.</summary>
    public string ButtonTitle => "Invite";
}

/// <summary>
/// A project item's contextual menu: the ordered, titled,
/// destructive-marked actions.
/// </summary>
/// <param name="Items">The buttons, in display order; ties to
/// <see cref="Equals(ProjectMenu?)"/>.</param>
public sealed record ProjectMenu(System.Collections.Generic.IReadOnlyList<ProjectMenuItem> Items)
{
    /// <summary>Content equality over the ordered items alone.</summary>
    public bool Equals(ProjectMenu? other) =>
        other is not null && this.Items.SequenceEqual(other.Items);

    /// <inheritdoc />
    public override int GetHashCode() => this.Items.Count;

    /// <summary>No menu at all — the empty menu.</summary>
    public static ProjectMenu None { get; } = new(System.Array.Empty<ProjectMenuItem>());
}
