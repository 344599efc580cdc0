/*
 * Builds the JSON request messages sent over the host and sync IPC surfaces. Each static factory
 * sets Id and Op plus only the fields its operation uses; the remaining nullable fields stay null
 * and are left out by their WhenWritingNull attributes, so each message carries only its own
 * operation's data. Every property but Id has an internal init, so code outside the assembly
 * builds requests through the factories. Factories that take a SyncCredential copy its token and
 * user id into the request, and ToString and PrintMembers print only a marker for the token.
 */
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>Transport for the host IPC surface and the sync IPC surface.</summary>
/// <remarks>
/// Raw access material is an outbound request field, never a reply field.
/// </remarks>
public sealed record HostRequest
{
    /// <summary>
    /// Set only by SyncReconcile, SyncDispatch, SyncOpen and SyncPoll, which copy it from the
    /// credential; on every other request it is null and omitted.
    /// </summary>
    [JsonPropertyName("accessToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessToken { get; internal init; }

    /// <summary>
    /// Always filled from the same SyncCredential as AccessToken, so the two appear or vanish
    /// together.
    /// </summary>
    [JsonPropertyName("authUserID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AuthUserID { get; internal init; }

    /// <summary>
    /// Filled by Dispatch and SyncDispatch; SyncDispatch rejects a null command before building.
    /// </summary>
    [JsonPropertyName("command")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkspaceCommand? Command { get; internal init; }

    /// <summary>
    /// Set only by the three-argument MomentumPressure, always alongside FacadeResponse, which it
    /// pairs with.
    /// </summary>
    [JsonPropertyName("expectedServerProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedServerProjectID { get; internal init; }

    /// <summary>
    /// Host's answer to a sync worker's facade request, present only on
    /// <see cref="HostOperation.MomentumPressure"/>.
    /// </summary>
    [JsonPropertyName("facadeResponse")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FacadeResponse { get; internal init; }
    /// <summary>
    /// Set by the controlling user action; left false otherwise, so the
    /// request does not bring the window forward.
    /// </summary>
    [JsonPropertyName("headsUp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HeadsUp { get; internal init; }

    /// <summary>
    /// Required and carrying no ignore condition, so every serialized request includes it; unlike
    /// the other properties its init is public.
    /// </summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>
    /// The requester's introduction revision for this local volume. Absent
    /// when the caller does not supply it.
    /// </summary>
    [JsonPropertyName("introductionVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? IntroductionVersion { get; internal init; }

    /// <summary>
    /// Optional in Board, Dispatch, SyncDispatch, SyncOpen and SyncPoll, where leaving it null
    /// drops it from the JSON; SetContextTracking always supplies it.
    /// </summary>
    [JsonPropertyName("itemID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ItemID { get; internal init; }

    /// <summary>
    /// Nullable so other operations omit it; CreateProject always assigns it, so a false value is
    /// written explicitly rather than dropped.
    /// </summary>
    [JsonPropertyName("makeActive")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MakeActive { get; internal init; }

    /// <summary>
    /// Sets whether the given item of the project is tracked.
    /// </summary>
    public static HostRequest SetContextTracking(
        string id, string projectId, string itemId, bool tracked) =>
        new()
        {
            Id = id,
            Op = HostOperation.SetContextTracking,
            ProjectID = projectId,
            ItemID = itemId,
            Tracked = tracked
        };

    /// <summary>
    /// Used by CreateProject, RenameProject and GraduateIntroduction.
    /// </summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; internal init; }

    /// <summary>
    /// Set only by GraduateIntroduction, next to the existing ProjectID it replaces or follows.
    /// </summary>
    [JsonPropertyName("newProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewProjectID { get; internal init; }

    /// <summary>
    /// Carries no ignore condition, so it is always written; each factory assigns it.
    /// </summary>
    [JsonPropertyName("op")]
    public HostOperation Op { get; internal init; }

    /// <summary>
    /// Names the local project; SyncBind pairs it with WorkspaceID and ServerProjectID.
    /// </summary>
    [JsonPropertyName("projectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectID { get; internal init; }

    /// <summary>
    /// The window for <see cref="HostOperation.Momentum"/>. Absent otherwise.
    /// </summary>
    [JsonPropertyName("range")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MomentumTimeRange? Range { get; internal init; }

    /// <summary>
    /// Set only by SyncBind; separate from ExpectedServerProjectID, which belongs to
    /// MomentumPressure.
    /// </summary>
    [JsonPropertyName("serverProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerProjectID { get; internal init; }

    /// <summary>
    /// Has no per-property ignore condition, so whether a null is written on requests other than
    /// SetContextTracking depends on the serializer options' default.
    /// </summary>
    [JsonPropertyName("tracked")]
    public bool? Tracked { get; internal init; }

    /// <summary>
    /// The viewer's display name, sent with seed-introduction together with
    /// <see cref="ViewerEmail"/>. Absent when the caller has none.
    /// </summary>
    [JsonPropertyName("viewerDisplayName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ViewerDisplayName { get; internal init; }

    /// <summary>
    /// Set only by SeedIntroduction and omitted when the caller passes null.
    /// </summary>
    [JsonPropertyName("viewerEmail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ViewerEmail { get; internal init; }

    /// <summary>
    /// Set only by SyncBind.
    /// </summary>
    [JsonPropertyName("workspaceID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkspaceID { get; internal init; }

    /// <summary>
    /// Both itemID and introductionVersion default to null and are then omitted; headsUp false is
    /// also dropped under WhenWritingDefault.
    /// </summary>
    public static HostRequest Board(
        string id,
        string? itemID = null,
        bool headsUp = false,
        int? introductionVersion = null) => new()
        {
            Id = id,
            Op = HostOperation.Board,
            ItemID = itemID,
            HeadsUp = headsUp,
            IntroductionVersion = introductionVersion
        };

    /// <summary>
    /// Either viewer field may be null independently; each null one is simply omitted.
    /// </summary>
    public static HostRequest SeedIntroduction(
        string id,
        string? viewerDisplayName,
        string? viewerEmail,
        bool headsUp = false) => new()
        {
            Id = id,
            Op = HostOperation.SeedIntroduction,
            HeadsUp = headsUp,
            ViewerDisplayName = viewerDisplayName,
            ViewerEmail = viewerEmail
        };

    /// <summary>
    /// Unlike SyncDispatch this carries heads-up and the introduction revision but no credential
    /// fields.
    /// </summary>
    public static HostRequest Dispatch(
        string id,
        WorkspaceCommand command,
        string? itemID = null,
        bool headsUp = false,
        int? introductionVersion = null) => new()
        {
            Id = id,
            Op = HostOperation.Dispatch,
            Command = command,
            ItemID = itemID,
            HeadsUp = headsUp,
            IntroductionVersion = introductionVersion
        };

    /// <summary>
    /// Carries only Id and Op.
    /// </summary>
    public static HostRequest Quit(string id) => new()
    {
        Id = id,
        Op = HostOperation.Quit
    };

    /// <summary>
    /// Asks for the local momentum read over <paramref name="range"/>.
    /// Carries no heads-up and no introduction revision.
    /// </summary>
    public static HostRequest Momentum(string id, MomentumTimeRange range) => new()
    {
        Id = id,
        Op = HostOperation.Momentum,
        Range = range
    };

    /// <summary>Pressure inspection with no facade answer.</summary>
    public static HostRequest MomentumPressure(string id) => new()
    {
        Id = id,
        Op = HostOperation.MomentumPressure
    };

    /// <summary>
    /// Pressure inspection carrying the sync worker's facade answer for the expected server project.
    /// </summary>
    public static HostRequest MomentumPressure(
        string id,
        string facadeResponse,
        string expectedServerProjectID)
    {
        // Both checks run before construction, so a pressure request never has a facade answer
        // without its expected project or the reverse; passing null throws ArgumentNullException,
        // while the one-argument overload covers the no-answer case.
        ArgumentNullException.ThrowIfNull(facadeResponse);
        ArgumentNullException.ThrowIfNull(expectedServerProjectID);

        return new HostRequest
        {
            Id = id,
            Op = HostOperation.MomentumPressure,
            FacadeResponse = facadeResponse,
            ExpectedServerProjectID = expectedServerProjectID
        };
    }

    /// <summary>
    /// Carries only Id and Op.
    /// </summary>
    public static HostRequest Catalog(string id) => new()
    {
        Id = id,
        Op = HostOperation.Catalog
    };

    /// <summary>
    /// All arguments are passed through unchecked; makeActive is always serialized because it is
    /// assigned a non-null bool.
    /// </summary>
    public static HostRequest CreateProject(
        string id,
        string projectID,
        string name,
        bool makeActive) => new()
        {
            Id = id,
            MakeActive = makeActive,
            Name = name,
            Op = HostOperation.CreateProject,
            ProjectID = projectID
        };

    /// <summary>
    /// Sends the new name for an existing projectID.
    /// </summary>
    public static HostRequest RenameProject(
        string id,
        string projectID,
        string name) => new()
        {
            Id = id,
            Op = HostOperation.RenameProject,
            ProjectID = projectID,
            Name = name
        };

    /// <summary>
    /// Carries the current projectID, the newProjectID and a name together.
    /// </summary>
    public static HostRequest GraduateIntroduction(
        string id,
        string projectID,
        string newProjectID,
        string name) => new()
        {
            Id = id,
            Op = HostOperation.GraduateIntroduction,
            ProjectID = projectID,
            NewProjectID = newProjectID,
            Name = name
        };

    /// <summary>
    /// Carries only the project id besides Id and Op.
    /// </summary>
    public static HostRequest CreateIntroduction(string id, string projectID) => new()
    {
        Id = id,
        Op = HostOperation.CreateIntroduction,
        ProjectID = projectID
    };

    /// <summary>
    /// Carries only the project id besides Id and Op.
    /// </summary>
    public static HostRequest MarkProjectOpened(string id, string projectID) => new()
    {
        Id = id,
        Op = HostOperation.MarkProjectOpened,
        ProjectID = projectID
    };

    /// <summary>
    /// Carries no credential, unlike SyncReconcile, SyncDispatch, SyncOpen and SyncPoll.
    /// </summary>
    public static HostRequest SyncStatus(string id) => new()
    {
        Id = id,
        Op = HostOperation.SyncStatus
    };

    public static HostRequest SyncReconcile(string id, SyncCredential credential)
    {
        // Checked first because the initializer below dereferences the credential.
        ArgumentNullException.ThrowIfNull(credential);

        return new HostRequest
        {
            Id = id,
            Op = HostOperation.SyncReconcile,
            AccessToken = credential.AccessToken,
            AuthUserID = credential.AuthUserId
        };
    }

    /// <summary>
    /// Links a local project to a service workspace and server project.
    /// </summary>
    public static HostRequest SyncBind(
        string id,
        string workspaceID,
        string serverProjectID,
        string projectID) => new()
        {
            Id = id,
            Op = HostOperation.SyncBind,
            ProjectID = projectID,
            ServerProjectID = serverProjectID,
            WorkspaceID = workspaceID
        };

    /// <summary>
    /// Sends a workspace command through sync with the given credential.
    /// <paramref name="itemID"/> is optional and is dropped from the JSON
    /// when unset.
    /// </summary>
    public static HostRequest SyncDispatch(
        string id,
        SyncCredential credential,
        WorkspaceCommand command,
        string? itemID = null)
    {
        // Both checks precede construction; a null credential or command throws
        // ArgumentNullException instead of yielding a request with missing fields.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(command);

        return new HostRequest
        {
            AccessToken = credential.AccessToken,
            AuthUserID = credential.AuthUserId,
            Command = command,
            Id = id,
            ItemID = itemID,
            Op = HostOperation.SyncDispatch
        };
    }

    public static HostRequest SyncOpen(
        string id,
        SyncCredential credential,
        string projectID,
        string? itemID = null)
    {
        ArgumentNullException.ThrowIfNull(credential);
        // Stricter than the credential check: null throws ArgumentNullException, and "" or "   "
        // throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectID);

        return new HostRequest
        {
            AccessToken = credential.AccessToken,
            AuthUserID = credential.AuthUserId,
            Id = id,
            ItemID = itemID,
            Op = HostOperation.SyncOpen,
            ProjectID = projectID
        };
    }

    /// <summary>
    /// Carries no credential fields.
    /// </summary>
    public static HostRequest SyncRoster(string id) => new()
    {
        Id = id,
        Op = HostOperation.SyncRoster
    };

    /// <summary>
    /// itemID may be null and is then omitted; the credential is still required.
    /// </summary>
    public static HostRequest SyncPoll(
        string id,
        SyncCredential credential,
        string? itemID = null)
    {
        ArgumentNullException.ThrowIfNull(credential);

        return new HostRequest
        {
            AccessToken = credential.AccessToken,
            AuthUserID = credential.AuthUserId,
            Id = id,
            ItemID = itemID,
            Op = HostOperation.SyncPoll
        };
    }

    /// <summary>
    /// Returns the id and operation, with the access token redacted.
    /// </summary>
    public override string ToString() =>
        $"HostRequest {{ Id = {Id}, Op = {Op}, AccessToken = {(AccessToken is null ? "<none>" : "<redacted>")} }}";

    /// <summary>
    /// In a sealed record a private PrintMembers with this signature replaces the default listing
    /// of every property; it writes the same three items as ToString, so the token is masked on
    /// this path too.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws ArgumentNullException on a null builder before anything is appended.
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("Id = ").Append(Id)
               .Append(", Op = ").Append(Op)
               .Append(", AccessToken = ").Append(AccessToken is null ? "<none>" : "<redacted>");
        // Returning true reports that members were appended to the builder.
        return true;
    }
}
