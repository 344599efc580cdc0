using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>
/// A request to the Workspace Host — one UTF-8 line of JSON on request-(pid).json. Mirrors HostRequest in
/// HostProtocol.swift.
/// </summary>
/// <remarks>
/// Every property after <see cref="Op"/> must stay optional and omitted-when-null: the host run-contract's
/// backward-compatibility rule grows new optional fields without bumping the version. The string-shaped
/// bounded-enum fields (<see cref="SprintFilter"/> excepted) carry the wire words built here, so the host never
/// holds a spelling twin of the macOS client's domain enums.
/// </remarks>
public sealed record HostRequest {
    /// <summary>
    /// An exported sync credential. The host accepts it only on exact server/project matches and treats the
    /// account token as process-memory input; it is never copied into Workspace State or Project Briefs.
    /// </summary>
    [JsonPropertyName("accessToken")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AccessToken { get; internal init; }

    /// <summary>The agent board's sections this request wants now.</summary>
    [JsonPropertyName("agentBoardQuery")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentBoardQuery? AgentBoardQuery { get; internal init; }

    /// <summary>
    /// The brief's last unanswered drop request, inflated: it must spell the very request the session last read
    /// off the card. Rides only a <c>SyncAgentRelease</c>. Outbound-only: <see cref="AgentDropRequestShownWire"/>
    /// is what goes on the wire.
    /// </summary>
    [JsonIgnore]
    public HeadsUpDropRequest? AgentDropRequestShown { get; internal init; }

    /// <summary>
    /// The shown request as the wire spells it. Null when no request was shown, so the property omits.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("agentDropRequestShown")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    internal HeadsUpDropRequestWire? AgentDropRequestShownWire {
        // This is worked out on each serialization rather than stored, so a copy made with "with"
        // always spells the copy's own AgentDropRequestShown.
        get {
            // The inflated request is read once, so the null test and the spelling see the same
            // value.
            var shown = AgentDropRequestShown;
            // A null result is omitted by WhenWritingNull, so a release with nothing shown sends
            // no "agentDropRequestShown" key at all. SyncAgentRelease refuses the Unreadable case
            // before it can reach this spelling.
            return shown is null ? null : HeadsUpDropRequestConverter.Spelled(shown);
        }
    }

    /// <summary>The hand-over a <c>SyncAgentEnroll</c> request carries.</summary>
    [JsonPropertyName("agentHandOver")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentHandOver? AgentHandOver { get; internal init; }

    /// <summary>The drop-request answer a <c>SyncAgentRelease</c> records.</summary>
    [JsonPropertyName("agentRelease")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentReleaseAnswer? AgentRelease { get; internal init; }

    /// <summary>The route a <c>SyncAgentRoute</c> request carries.</summary>
    [JsonPropertyName("agentRoute")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentRoute? AgentRoute { get; internal init; }

    /// <summary>The session scope a <c>SyncAgentScope</c> request carries.</summary>
    [JsonPropertyName("agentScope")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public AgentScope? AgentScope { get; internal init; }

    /// <summary>The agent task the request addresses.</summary>
    [JsonPropertyName("agentTaskID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AgentTaskID { get; internal init; }

    /// <summary>The attempt the agent-control request addresses.</summary>
    [JsonPropertyName("attemptID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AttemptID { get; internal init; }

    /// <summary>
    /// The exported client-side account boundary for a synchronized project; the host requires it to match the
    /// token identity used to open the server project and rejects same-server cross-account rebinding.
    /// </summary>
    [JsonPropertyName("authUserID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? AuthUserID { get; internal init; }

    /// <summary>The structured command a <see cref="HostOperation.Dispatch"/> request carries.</summary>
    [JsonPropertyName("command")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkspaceCommand? Command { get; internal init; }

    /// <summary>
    /// The server project the caller read the loop state under, on a managed Momentum pressure request.
    /// </summary>
    [JsonPropertyName("expectedServerProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ExpectedServerProjectID { get; internal init; }

    /// <summary>The human-is-there echo on a managed Momentum pressure request.</summary>
    [JsonPropertyName("facadeResponse")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FacadeResponse { get; internal init; }

    /// <summary>Whether the watched project's heads-up drawer is open.</summary>
    [JsonPropertyName("headsUp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HeadsUp { get; internal init; }
    /// <summary>The request's id — the host echoes it on response-(pid).json, which is how a response finds its request.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }
    /// <summary>The semantic introduction storyline version already shown by the client.</summary>
    [JsonPropertyName("introductionVersion")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? IntroductionVersion { get; internal init; }
    /// <summary>An Item ID, set on a request whose named card wants its embedded view; omitted otherwise.</summary>
    [JsonPropertyName("itemID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ItemID { get; internal init; }
    /// <summary>makeActive — a CreateProject flag: when true the host switches to the new project.</summary>
    [JsonPropertyName("makeActive")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MakeActive { get; internal init; }
    /// <summary>
    /// The Momentum cell movement attributed by the request's authority (Momentum Fill and Movement); omitted
    /// otherwise.
    /// </summary>
    [JsonPropertyName("momentumAuthority")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MomentumAuthority? MomentumAuthority { get; internal init; }

    /// <summary>The project name — carried by CreateProject, RenameProject and GraduateIntroduction.</summary>
    [JsonPropertyName("name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Name { get; internal init; }
    /// <summary>The new project's ID — a GraduateIntroduction required.</summary>
    [JsonPropertyName("newProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? NewProjectID { get; internal init; }

    /// <summary>Builds a set-context-tracking request for the named Item.</summary>
    public static HostRequest SetContextTracking(string id, string projectId, string itemId, bool tracked) =>
            new() {
                Id = id,
                Op = HostOperation.SetContextTracking,
                ProjectID = projectId,
                ItemID = itemId,
                Tracked = tracked,
            };

    /// <summary>The operation to perform.</summary>
    [JsonPropertyName("op")]
    public HostOperation Op { get; internal init; }
    /// <summary>projectID — the project the request addresses.</summary>
    [JsonPropertyName("projectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProjectID { get; internal init; }
    /// <summary>The selected Momentum time range (<see cref="MomentumTimeRange"/>), present exactly on Momentum bundles.</summary>
    [JsonPropertyName("range")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public MomentumTimeRange? Range { get; internal init; }

    /// <summary>The note a reopen asks its agent to apply (<see cref="HostOperation.SyncAgentReopen"/>), omitted when empty.</summary>
    [JsonPropertyName("reopenNote")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReopenNote { get; internal init; }
    /// <summary>The intro project a mark-opened request retires.</summary>
    [JsonPropertyName("retiringIntroductionID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RetiringIntroductionID { get; internal init; }
    /// <summary>The server project a local project binds to — a SyncBind required.</summary>
    [JsonPropertyName("serverProjectID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServerProjectID { get; internal init; }
    /// <summary>Whether the watched project's brief heads-up is open.</summary>
    [JsonPropertyName("showsBriefHeadsUp")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowsBriefHeadsUp { get; internal init; }
    /// <summary>Whether the watched project's Proposals board is open.</summary>
    [JsonPropertyName("showsBriefProposals")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowsBriefProposals { get; internal init; }
    /// <summary>Whether the drop request's details are open.</summary>
    [JsonPropertyName("showsDropRequestDetails")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowsDropRequestDetails { get; internal init; }
    /// <summary>Whether the watched project's hand-to-agents view is open.</summary>
    [JsonPropertyName("showsHandToAgents")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowsHandToAgents { get; internal init; }
    /// <summary>Whether the watched project's tech debt drawer is open.</summary>
    [JsonPropertyName("showsTechDebtDrawer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool ShowsTechDebtDrawer { get; internal init; }
    /// <summary>The board's sprint filter, as the wire spells it.</summary>
    [JsonPropertyName("sprintFilter")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SprintFilter? SprintFilter { get; internal init; }
    /// <summary>The sprint a SyncClosedSprintTasks request reads.</summary>
    [JsonPropertyName("sprintID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SprintID { get; internal init; }
    /// <summary>The requested membership in the selected workspace's effective local Context — required on set-context-tracking.</summary>
    [JsonPropertyName("tracked")]
    public bool? Tracked { get; internal init; }
    /// <summary>
    /// The introduction's viewer name — used only when the host creates or refreshes that project's private
    /// introduction seed. Normal Board and Agent Board reads keep both fields omitted so they cannot create a
    /// creator-visible project.
    /// </summary>
    [JsonPropertyName("viewerDisplayName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ViewerDisplayName { get; internal init; }
    /// <summary>
    /// The introduction's sign-in email — sent with <see cref="ViewerDisplayName"/> on a seed request, omitted
    /// otherwise.
    /// </summary>
    [JsonPropertyName("viewerEmail")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ViewerEmail { get; internal init; }
    /// <summary>Whether the teaching-vocabulary drawer is open; omitted (false) otherwise.</summary>
    [JsonPropertyName("vocabulary")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Vocabulary { get; internal init; }

    /// <summary>workspaceID — a SyncBind optional landing the project in a specific workspace.</summary>
    [JsonPropertyName("workspaceID")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? WorkspaceID { get; internal init; }

    /// <summary>Builds a board read bundle, optionally naming the card whose embedded view the read wants.</summary>
    public static HostRequest Board(string id, BoardRequestOptions? options = null, int? introductionVersion = null) =>
            new() {
                AgentBoardQuery = options?.AgentBoardQuery,
                Id = id,
                Op = HostOperation.Board,
                ItemID = options?.ItemId,
                HeadsUp = options?.HeadsUp ?? false,
                Vocabulary = options?.Vocabulary ?? false,
                ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
                ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
                ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
                ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
                ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
                SprintFilter = options?.SprintFilter.OnTheWire,
                IntroductionVersion = introductionVersion,
            };

    /// <summary>Builds a seed-only introduction request.</summary>
    public static HostRequest SeedIntroduction(string id, string viewerDisplayName, string viewerEmail, bool headsUp = false) =>
            new() { Id = id, Op = HostOperation.SeedIntroduction, HeadsUp = headsUp, ViewerDisplayName = viewerDisplayName, ViewerEmail = viewerEmail };

    /// <summary>Builds a mutation bundle carrying the structured command plus an optional board bundle.</summary>
    public static HostRequest Dispatch(
            string id, WorkspaceCommand command, BoardRequestOptions? options = null,
            int? introductionVersion = null) =>
            new () {
                AgentBoardQuery = options?.AgentBoardQuery,
                Id = id,
                Op = HostOperation.Dispatch,
                Command = command,
                ItemID = options?.ItemId,
                HeadsUp = options?.HeadsUp ?? false,
                Vocabulary = options?.Vocabulary ?? false,
                ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
                ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
                ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
                ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
                ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
                SprintFilter = options?.SprintFilter.OnTheWire,
                IntroductionVersion = introductionVersion,
            };

    /// <summary>Builds a quit request.</summary>
    public static HostRequest Quit(string id) => new() { Id = id, Op = HostOperation.Quit };

    /// <summary>Builds a Momentum read bundle for <paramref name="range"/>; the board bundle does not ride.</summary>
    public static HostRequest Momentum(string id, MomentumTimeRange range) => new() { Id = id, Op = HostOperation.Momentum, Range = range };

    /// <summary>
    /// Builds a Momentum read that reports and stores the selected cell's movement attributed by
    /// <paramref name="authority"/> (Momentum Fill and Movement).
    /// </summary>
    public static HostRequest Momentum(string id, MomentumTimeRange range, MomentumAuthority authority) {
        // A null authority would leave "momentumAuthority" omitted, which would make this
        // indistinguishable from the plain Momentum read. It is refused instead.
        ArgumentNullException.ThrowIfNull(authority);
        // The range rides alongside the authority, as on the plain Momentum read.
        return new HostRequest { Id = id, MomentumAuthority = authority, Op = HostOperation.Momentum, Range = range };
    }

    /// <summary>Builds a Momentum pressure request: no range and no movement baggage.</summary>
    public static HostRequest MomentumPressure(string id) =>
            new() { Id = id, Op = HostOperation.MomentumPressure };

    /// <summary>
    /// Builds a managed pressure request: the human is there, so the host may deliver once.
    /// <paramref name="facadeResponse"/> records that human-is-there; an empty caller-held string is nonetheless
    /// "is there". <paramref name="expectedServerProjectID"/> is the server project the caller read the loop state
    /// under.
    /// </summary>
    public static HostRequest MomentumPressure(string id, string facadeResponse, string expectedServerProjectID) {
        // Only null is refused here. An empty facadeResponse still counts as the human being
        // there. Because it is non-null it is written as "", which keeps this request distinct on
        // the wire from the plain pressure read, where the key is absent.
        ArgumentNullException.ThrowIfNull(facadeResponse);
        // The expected server project is likewise checked only for null, so an empty string is
        // sent as "".
        ArgumentNullException.ThrowIfNull(expectedServerProjectID);
        // Both strings are non-null by now, so both keys are always present on this overload.
        return new HostRequest {
            Id = id,
            Op = HostOperation.MomentumPressure,
            FacadeResponse = facadeResponse,
            ExpectedServerProjectID = expectedServerProjectID,
        };
    }

    /// <summary>Builds a catalog read bundle; the board bundle does not ride.</summary>
    public static HostRequest Catalog(string id) => new() { Id = id, Op = HostOperation.Catalog };

    /// <summary>Builds a create-project request.</summary>
    public static HostRequest CreateProject(string id, string projectID, string name, bool makeActive) =>
            new() { Id = id, MakeActive = makeActive, Name = name, Op = HostOperation.CreateProject, ProjectID = projectID };

    /// <summary>Builds a rename-project request.</summary>
    public static HostRequest RenameProject(string id, string projectID, string name) =>
            new() { Id = id, Op = HostOperation.RenameProject, ProjectID = projectID, Name = name };

    /// <summary>Builds a graduate-introduction request.</summary>
    public static HostRequest GraduateIntroduction(string id, string projectID, string newProjectID, string name) =>
            new() { Id = id, Op = HostOperation.GraduateIntroduction, ProjectID = projectID, NewProjectID = newProjectID, Name = name };

    /// <summary>Builds a create-introduction request.</summary>
    public static HostRequest CreateIntroduction(string id, string projectID) =>
            new() { Id = id, Op = HostOperation.CreateIntroduction, ProjectID = projectID };

    /// <summary>Builds a mark-opened request, retiring <paramref name="retiringIntroductionID"/> when the replace-on-open rule applies.</summary>
    public static HostRequest MarkProjectOpened(string id, string projectID, string? retiringIntroductionID = null) =>
            new() { Id = id, Op = HostOperation.MarkProjectOpened, ProjectID = projectID, RetiringIntroductionID = retiringIntroductionID };

    /// <summary>Builds a sync-status request.</summary>
    public static HostRequest SyncStatus(string id) => new() { Id = id, Op = HostOperation.SyncStatus };

    /// <summary>Builds a SyncReconcile (identity) request from an exported sync credential.</summary>
    public static HostRequest SyncReconcile(string id, SyncCredential credential) {
        // The credential is required. Its token and account ID are copied onto the request, and a
        // null member is omitted rather than sent as null.
        ArgumentNullException.ThrowIfNull(credential);

        // No board bundle rides on this identity request.
        return new HostRequest {
            Id = id,
            Op = HostOperation.SyncReconcile,
            AccessToken = credential.AccessToken,
            AuthUserID = credential.AuthUserId,
        };
    }

    /// <summary>Builds a sync-bind request.</summary>
    public static HostRequest SyncBind(string id, string workspaceID, string serverProjectID, string projectID) =>
            new() { Id = id, Op = HostOperation.SyncBind, ProjectID = projectID, ServerProjectID = serverProjectID, WorkspaceID = workspaceID };

    /// <summary>Builds a sync-open request, piggybacking the editor's watched Item (and <see cref="HeadsUp"/>) and vocabulary flag like a board bundle.</summary>
    public static HostRequest SyncOpen(
            string id, SyncCredential credential, string projectID, BoardRequestOptions? options = null) {
        // The credential is required. The host matches its account against the server project.
        ArgumentNullException.ThrowIfNull(credential);
        // ThrowIfNullOrWhiteSpace throws ArgumentNullException for null and ArgumentException for
        // an empty or all-whitespace project ID.
        ArgumentException.ThrowIfNullOrWhiteSpace(projectID);

        // The token and account come from the credential. If either is null on the credential,
        // that key is simply omitted. The board bundle fields mirror a Board read built from the
        // same options.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AuthUserID = credential.AuthUserId,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = HostOperation.SyncOpen,
            ProjectID = projectID,
        };
    }

    /// <summary>Builds a sync-roster request.</summary>
    public static HostRequest SyncRoster(string id) => new() { Id = id, Op = HostOperation.SyncRoster };

    /// <summary>Builds a sync-poll request, piggybacking the editor's watched Item (and <see cref="HeadsUp"/>) and vocabulary flag like a board bundle.</summary>
    public static HostRequest SyncPoll(string id, SyncCredential credential, BoardRequestOptions? options = null) {
        // A poll names no project. Only the credential is required.
        ArgumentNullException.ThrowIfNull(credential);

        // Same board bundle as SyncOpen, without a project ID.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AuthUserID = credential.AuthUserId,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = HostOperation.SyncPoll,
        };
    }

    /// <summary>
    /// Builds a sync-dispatch request carrying the <paramref name="command"/> and piggybacking the editor's
    /// watched Item (and <see cref="HeadsUp"/>) and vocabulary flag like a board bundle.
    /// </summary>
    public static HostRequest SyncDispatch(
            string id, SyncCredential credential, WorkspaceCommand command, BoardRequestOptions? options = null) {
        // The credential and command are both required. A null command would omit "command" and
        // send a dispatch with nothing to apply.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(command);

        // The command and credential ride together with the board bundle from options.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AuthUserID = credential.AuthUserId,
            Command = command,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = HostOperation.SyncDispatch,
        };
    }

    /// <summary>Builds a SyncAgentBoard request: the named agent board read for a synchronized project.</summary>
    public static HostRequest SyncAgentBoard(
            string id, SyncCredential credential, AgentBoardQuery query, BoardRequestOptions? options = null) {
        // The credential and query are both required. A null query would drop the
        // "agentBoardQuery" key and leave a read with nothing named.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentNullException.ThrowIfNull(query);

        // Unlike the other synced builders, only the Shows* flags come from options here. HeadsUp,
        // Vocabulary, ItemID and SprintFilter are never sent on this read. The query is the
        // required argument, not options.AgentBoardQuery.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = query,
            AuthUserID = credential.AuthUserId,
            Id = id,
            Op = HostOperation.SyncAgentBoard,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
        };
    }

    /// <summary>Builds a SyncAgentStop request addressed to the named attempt, piggybacking a board bundle.</summary>
    public static HostRequest SyncAgentStop(
            string id, SyncCredential credential, string agentTaskId, string attemptId,
            BoardRequestOptions? options = null) {
        // Null, empty and whitespace task and attempt IDs are all refused: a stop must name both.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentTaskId);
        ArgumentException.ThrowIfNullOrWhiteSpace(attemptId);

        // The stop carries both IDs plus the full board bundle from options.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AgentTaskID = agentTaskId,
            AttemptID = attemptId,
            AuthUserID = credential.AuthUserId,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = HostOperation.SyncAgentStop,
        };
    }

    /// <summary>Builds a SyncAgentReopen request naming the session's own task ID, piggybacking a board bundle.</summary>
    public static HostRequest SyncAgentReopen(
            string id, SyncCredential credential, string agentTaskId, string? note,
            BoardRequestOptions? options = null) {
        // The note is optional. Only the credential and task ID are validated.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentTaskId);

        // An empty note becomes null and is omitted, so "" and null both send a reopen with no
        // "reopenNote" key.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AgentTaskID = agentTaskId,
            AuthUserID = credential.AuthUserId,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = HostOperation.SyncAgentReopen,
            ReopenNote = string.IsNullOrEmpty(note) ? null : note,
        };
    }

    /// <summary>Builds a SyncAgentRoute request carrying the picked <paramref name="route"/>, piggybacking a board bundle.</summary>
    public static HostRequest SyncAgentRoute(
            string id, SyncCredential credential, string agentTaskId, AgentRoute route,
            BoardRequestOptions? options = null) {
        // The route is required. A null route would omit "agentRoute" and leave the operation with
        // nothing to apply.
        ArgumentNullException.ThrowIfNull(route);

        // "with" copies the shared brief-agent request and sets only the route. The null route
        // check above therefore fires before any credential or task-ID error.
        return BriefHostWrite(id, credential, agentTaskId, HostOperation.SyncAgentRoute, options) with {
            AgentRoute = route,
        };
    }

    /// <summary>Builds a SyncAgentScope request carrying the picked session <paramref name="scope"/>.</summary>
    public static HostRequest SyncAgentScope(
            string id, SyncCredential credential, string agentTaskId, AgentScope scope,
            BoardRequestOptions? options = null) {
        // The scope is required for the same reason: a null scope would be omitted from the wire.
        ArgumentNullException.ThrowIfNull(scope);

        // Same shape as the route write: the shared base, then the one operation-specific field.
        return BriefHostWrite(id, credential, agentTaskId, HostOperation.SyncAgentScope, options) with {
            AgentScope = scope,
        };
    }

    /// <summary>Builds a SyncAgentEnroll request to hand the brief over to an agent.</summary>
    public static HostRequest SyncAgentEnroll(
            string id, SyncCredential credential, string agentTaskId, AgentHandOver handOver,
            BoardRequestOptions? options = null) {
        // The Unknown hand-over has no wire word and is rejected up front. Like the other agent
        // writes, this check runs before BriefHostWrite validates the credential and task ID.
        WireEnumGuard.RefuseUnspellable(handOver, Welsabex.Boundary.AgentHandOver.Unknown);

        // The hand-over is set on the copy. Every other field comes from BriefHostWrite unchanged.
        return BriefHostWrite(id, credential, agentTaskId, HostOperation.SyncAgentEnroll, options) with {
            AgentHandOver = handOver,
        };
    }

    /// <summary>
    /// Builds a SyncAgentRelease request echoing the <paramref name="answer"/> the brief plugged in, and the
    /// <paramref name="shown"/> request the session last read off the card. Throws on an
    /// <see cref="AgentReleaseAnswer.Unknown"/> answer or a <see cref="HeadsUpDropRequest.Unreadable">drop
    /// request this build could not read</see>, both of which have no spelling to send.
    /// </summary>
    public static HostRequest SyncAgentRelease(
            string id, SyncCredential credential, string agentTaskId, AgentReleaseAnswer answer,
            BoardRequestOptions? options = null, HeadsUpDropRequest? shown = null) {
        // An Unknown answer has no wire word. It is rejected before the credential and task checks
        // in BriefHostWrite, so it is the first thing reported when several arguments are bad.
        WireEnumGuard.RefuseUnspellable(answer, AgentReleaseAnswer.Unknown);
        // An Unreadable drop request has no wire spelling. It is refused here, before any request
        // exists, so no built release can carry one to the serializer.
        if (shown is HeadsUpDropRequest.Unreadable) {
            throw new ArgumentException(
                    "A drop request this build couldn't read has no spelling, so it is never echoed.", nameof(shown));
        }

        // The release shares the common brief-agent fields and adds the answer and the shown
        // request. A null shown request leaves the wire property omitted.
        return BriefHostWrite(id, credential, agentTaskId, HostOperation.SyncAgentRelease, options) with {
            AgentRelease = answer,
            AgentDropRequestShown = shown,
        };
    }

    /// <summary>Builds a standalone closed-sprint-tasks request for the named sprint.</summary>
    public static HostRequest SyncClosedSprintTasks(string id, string sprintId) {
        // The sprint ID must be non-blank. This read carries no credential and no board bundle.
        ArgumentException.ThrowIfNullOrWhiteSpace(sprintId);
        // Only the id, op and sprint are set. Every optional field stays omitted.
        return new HostRequest { Id = id, Op = HostOperation.SyncClosedSprintTasks, SprintID = sprintId };
    }

    /// <summary>Builds a brief-agent attempt-lifecycle request with a board bundle.</summary>
    private static HostRequest BriefHostWrite(
            string id, SyncCredential credential, string agentTaskId, HostOperation op,
            BoardRequestOptions? options) {
        // These checks are shared by the route, scope, enroll and release writes, so each of them
        // refuses a null credential and a null, empty or whitespace task ID.
        ArgumentNullException.ThrowIfNull(credential);
        ArgumentException.ThrowIfNullOrWhiteSpace(agentTaskId);

        // This is the common agent-write request: token, account, task, and a board bundle taken
        // from options. With options null, every flag is false and omitted, and the query and
        // sprint filter are null and omitted.
        return new HostRequest {
            AccessToken = credential.AccessToken,
            AgentBoardQuery = options?.AgentBoardQuery,
            AgentTaskID = agentTaskId,
            AuthUserID = credential.AuthUserId,
            HeadsUp = options?.HeadsUp ?? false,
            Vocabulary = options?.Vocabulary ?? false,
            ShowsBriefHeadsUp = options?.ShowsBriefHeadsUp ?? false,
            ShowsDropRequestDetails = options?.ShowsDropRequestDetails ?? false,
            ShowsBriefProposals = options?.ShowsBriefProposals ?? false,
            ShowsHandToAgents = options?.ShowsHandToAgents ?? false,
            ShowsTechDebtDrawer = options?.ShowsTechDebtDrawer ?? false,
            SprintFilter = options?.SprintFilter.OnTheWire,
            Id = id,
            ItemID = options?.ItemId,
            Op = op,
        };
    }

    /// <summary>
    /// Redacts the credential: synthesized printing spans every property, including the workspace token, so
    /// hostile receipt logging and unit assertions would otherwise leak the secret.
    /// </summary>
    public override string ToString() =>
            $"HostRequest {{ Id = {this.Id}, Op = {this.Op}, AccessToken = {(this.AccessToken is null ? "<none>" : "<redacted>")} }}";

    /// <summary>Prints the same redacted members as <see cref="ToString"/>.</summary>
    private bool PrintMembers(StringBuilder builder) {
        // The builder is required. A null builder fails here rather than partway through
        // appending.
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append("Id = ").Append(this.Id).Append(", Op = ").Append(this.Op).Append(", AccessToken = ")
                .Append(this.AccessToken is null ? "<none>" : "<redacted>");
        // Returning true tells the record printer that members were written, so it adds a space
        // before the closing brace.
        return true;
    }
}
