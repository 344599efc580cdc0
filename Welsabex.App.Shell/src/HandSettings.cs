/*
 * Settings actions that can be taken, plus the two device kinds, Mac and Pc.
 */
namespace Welsabex.App.Shell;

public enum SettingsAction
{
    WorkInSprints,
    AgentRules,
    ClearCoordinator,
}

public enum SettingsDevice
{
    Mac,
    Pc,
}
