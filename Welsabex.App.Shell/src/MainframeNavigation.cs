/*
 * Surface choices for tasks and sprints, and the steps of a create-project request.
 */
namespace Welsabex.App.Shell;

public enum TaskSurface
{
    You,
    Agents,
}

public enum SprintSurface
{
    Board,
    Agents,
}

public enum CreateProjectRequest
{
    Nothing,
    ConfirmAgents,
    Create,
}
