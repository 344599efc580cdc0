// Stand-in for the Welsabex host process (see Program.cs): the project session (the catalog's active
// project's board) and the catalog session (the projects of the workspace).
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

/// <summary>
/// The <c>project</c> kind: serves the catalog's active project, read again on every request, so a project
/// opened through the catalog is the one the next request reads. With no project open, the board is empty.
/// The board of an introduction project comes with its introduction (see Introduction.cs).
/// </summary>
internal sealed class ProjectHost(Store store) : IHostKind
{
    public HostResponse Answer(string op, Req request)
    {
        ProjectCatalog catalog = store.Read<ProjectCatalog>(store.CatalogPath);
        string? projectId = catalog.ActiveProjectID is { Length: > 0 } active ? active : null;
        Board board = projectId is null ? new Board() : store.Read<Board>(store.BoardPath(projectId));
        DateTimeOffset now = Clock.Now;
        // An introduction project's board reads carry where its tour stands.
        bool introduction = catalog.Projects.FirstOrDefault(project => project.Id == projectId)?.Introduction is not null;
        HostResponse Reply() => View.Reply(board, request, now, projectId) with
        {
            Introduction = introduction ? IntroductionView.For(board) : null,
        };

        switch (op)
        {
            case "board":
                return Reply();
            case "dispatch":
            {
                (string name, var payload) = request.Command();
                (bool changed, string? created) = board.Dispatch(name, payload, board.Viewer?.Id ?? "local", now);
                Save(Open(projectId), board, changed);
                return Reply() with { Changed = changed, CreatedItemID = created };
            }

            case "seedIntroduction":
            {
                string name = request.Required("viewerDisplayName");
                string email = request.Required("viewerEmail");
                bool changed = Open(projectId).Length > 0 && introduction && board.SeedIntroduction(name, email, now);
                Save(Open(projectId), board, changed);
                return Reply() with { Changed = changed };
            }

            case "momentum":
                MomentumTimeRange range = request.Read<MomentumTimeRange?>("range") is { } asked and not MomentumTimeRange.Unknown
                    ? asked
                    : throw new HostFault(HostErrorKind.MissingField, "A momentum read names its range.");
                // A read that names its authority is answered with governed momentum, as the app asks it.
                HostResponse answer = View.Reply(board, request, now, projectId);
                return request.Node("momentumAuthority") is System.Text.Json.Nodes.JsonObject authority
                    ? answer with { MomentumGoverned = View.Governed(Shared(authority) ?? board, range, now, authority) }
                    : answer with { Momentum = View.Momentum(board, range, now) };
            case "momentumPressure":
                return View.Reply(board, request, now, projectId) with { MomentumPressure = View.Pressure(board, now) };
            default:
                throw new HostFault(HostErrorKind.UnsupportedOperation, $"A project session does not serve \"{op}\".");
        }
    }

    /// <summary>The shared board an authority names, as its account sees it; null when it names none.</summary>
    private Board? Shared(System.Text.Json.Nodes.JsonObject authority)
    {
        if ((string?)authority["workspaceID"] is not { } workspace || (string?)authority["serverProjectID"] is not { } project)
        {
            return null;
        }

        Board board = store.Read<Board>(store.SharedBoardPath(workspace, project));
        (board.ViewerPersonId, board.ViewerBy) = ((string?)authority["accountUserID"], ViewerResolution.AccountMember);
        return board;
    }

    private static string Open(string? projectId) =>
        projectId ?? throw new HostFault(HostErrorKind.PreconditionUnmet, "No project is open in this workspace.");

    private void Save(string projectId, Board board, bool changed)
    {
        if (changed)
        {
            store.Write(store.BoardPath(projectId), board);
        }
    }
}

/// <summary>The <c>catalog</c> kind: the workspace's projects, kept in <c>catalog.json</c> in the wire's own shape.</summary>
internal sealed class CatalogHost(Store store) : IHostKind
{
    private const string IntroductionName = "Introduction";

    public HostResponse Answer(string op, Req request)
    {
        ProjectCatalog catalog = store.Read<ProjectCatalog>(store.CatalogPath);
        DateTimeOffset now = Clock.Now;
        ProjectCatalog next = op switch
        {
            "catalog" => catalog,
            "createProject" => Create(catalog, request.Required("projectID"), request.Required("name"), request.Flag("makeActive")),
            "renameProject" => Change(catalog, request.Required("projectID"), project => project with { Name = request.Required("name").Trim() }),
            "setContextTracking" => Change(catalog, request.Required("projectID"), project => Track(project, request.Required("itemID"), request.Flag("tracked"))),
            "markProjectOpened" => Opened(catalog, request.Required("projectID"), request.Text("retiringIntroductionID"), now),
            "createIntroduction" => catalog.Projects.Any(project => project.Introduction is not null)
                ? catalog
                : Create(catalog, request.Required("projectID"), IntroductionName, catalog.ActiveProjectID.Length == 0, new CatalogIntroduction { Version = 1 }),
            "graduateIntroduction" => Graduate(catalog, request.Required("projectID"), request.Required("newProjectID"), request.Required("name")),
            _ => throw new HostFault(HostErrorKind.UnsupportedOperation, $"A catalog session does not serve \"{op}\"."),
        };
        bool changed = !Same(catalog, next);
        if (changed)
        {
            store.Write(store.CatalogPath, next);
        }

        return new HostResponse { Catalog = next, Changed = op == "catalog" ? null : changed };
    }

    private static ProjectCatalog Create(ProjectCatalog catalog, string projectId, string name, bool makeActive, CatalogIntroduction? introduction = null)
    {
        if (catalog.Projects.Any(project => project.Id == projectId))
        {
            throw new HostFault(HostErrorKind.PreconditionUnmet, $"A project \"{projectId}\" exists already.");
        }

        return catalog with
        {
            ActiveProjectID = makeActive || catalog.ActiveProjectID.Length == 0 ? projectId : catalog.ActiveProjectID,
            Projects = [.. catalog.Projects, new CatalogProject { Id = projectId, Name = name.Trim(), Introduction = introduction }],
        };
    }

    private static ProjectCatalog Change(ProjectCatalog catalog, string projectId, Func<CatalogProject, CatalogProject> change)
    {
        CatalogProject project = Find(catalog, projectId);
        return catalog with { Projects = [.. catalog.Projects.Select(each => each == project ? change(each) : each)] };
    }

    private static CatalogProject Track(CatalogProject project, string itemId, bool tracked)
    {
        IReadOnlyList<string> ids = project.TrackedContextItemIds ?? [];
        return ids.Contains(itemId) == tracked
            ? project
            : project with { TrackedContextItemIds = tracked ? [.. ids, itemId] : [.. ids.Where(id => id != itemId)] };
    }

    /// <summary>Makes the project the active one; an introduction it replaces leaves the catalog.</summary>
    private static ProjectCatalog Opened(ProjectCatalog catalog, string projectId, string? retiringIntroductionId, DateTimeOffset now)
    {
        ProjectCatalog opened = Change(catalog, projectId, project => project with { LastOpenedAt = now }) with { ActiveProjectID = projectId };
        return retiringIntroductionId is not null && retiringIntroductionId != projectId
            && opened.Projects.FirstOrDefault(project => project.Id == retiringIntroductionId) is { Introduction: not null } retired
            ? opened with { Projects = [.. opened.Projects.Where(project => project != retired)] }
            : opened;
    }

    /// <summary>The introduction becomes a project of its own, under its new id and name, keeping its board.</summary>
    private ProjectCatalog Graduate(ProjectCatalog catalog, string projectId, string newProjectId, string name)
    {
        if (Find(catalog, projectId).Introduction is null)
        {
            throw new HostFault(HostErrorKind.PreconditionUnmet, $"\"{projectId}\" is not the introduction.");
        }

        if (catalog.Projects.Any(project => project.Id == newProjectId))
        {
            throw new HostFault(HostErrorKind.PreconditionUnmet, $"A project \"{newProjectId}\" exists already.");
        }

        if (Directory.Exists(store.ProjectFolder(projectId)))
        {
            Directory.Move(store.ProjectFolder(projectId), store.ProjectFolder(newProjectId));
        }

        return Change(catalog, projectId, project => project with { Id = newProjectId, Name = name.Trim(), Introduction = null }) with
        {
            ActiveProjectID = catalog.ActiveProjectID == projectId ? newProjectId : catalog.ActiveProjectID,
        };
    }

    private static CatalogProject Find(ProjectCatalog catalog, string projectId) =>
        catalog.Projects.FirstOrDefault(project => project.Id == projectId)
            ?? throw new HostFault(HostErrorKind.PreconditionUnmet, $"There is no project \"{projectId}\".");

    /// <summary>An unchanged project keeps its record, so the projects compare one by one.</summary>
    private static bool Same(ProjectCatalog a, ProjectCatalog b) =>
        a.ActiveProjectID == b.ActiveProjectID && a.Projects.SequenceEqual(b.Projects);
}
