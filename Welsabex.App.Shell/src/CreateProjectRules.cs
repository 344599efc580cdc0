using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

/// <summary>
/// The decisions the new-project sheet makes out of its own state.
/// </summary>
public static class CreateProjectRules
{
    /// <summary>
    /// Whether the Create action may fire. Nothing is working, the request has not
    /// already partly succeeded, and there is a name worth creating: a blank name
    /// never reaches the server.
    /// </summary>
    public static bool CanCreate(string typedName, bool isWorking, bool createdWithoutReporting) =>
        !isWorking && !createdWithoutReporting && WelsabexText.Trimmed(typedName).Length > 0;

    /// <summary>
    /// What Create actually does once it may run: nothing, a plain create, or a
    /// create that first asks the viewer to confirm use with agents.
    /// </summary>
    public static CreateProjectRequest Request(bool canCreate, bool useWithAgents) =>
        !canCreate ? CreateProjectRequest.Nothing
        : useWithAgents ? CreateProjectRequest.ConfirmAgents
        : CreateProjectRequest.Create;

    /// <summary>
    /// What the create button is titled: "Creating" while working, otherwise
    /// "Create Collective Project" for a collective board and "Create Project" for
    /// any other.
    /// </summary>
    public static string CreateTitle(SharedBoardMode boardMode, bool isWorking) =>
        !isWorking
            ? boardMode == SharedBoardMode.Collective
                ? "Create Collective Project" : "Create Project"
            : "Creating";

    /// <summary>Cancel becomes Done once the project exists: dismissing is then more forward than back.</summary>
    public static string DismissTitle(bool createdWithoutReporting) =>
        createdWithoutReporting ? "Done" : "Cancel";
}
