/*
 * Record of a connect sheet's state: run number, client kind, connect flow, copy status, busy
 * flag, action error and new project name.
 */
using System;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public sealed record ConnectSheetState(
    int Run,
    AgentConnectionClientKind Kind,
    ConnectFlow Flow,
    ConnectSheetCopied? Copied,
    bool IsWorking,
    string? ActionError,
    string NewProjectName)
{
    /// <summary>
    /// Initial state: flow started from the optional project id, nothing copied, not working, no
    /// error, empty project name.
    /// </summary>
    public static ConnectSheetState Start(int run, AgentConnectionClientKind kind, Guid? projectId)
        => new(
            run,
            kind,
            ConnectFlow.Start(projectId),
            null,
            false,
            null,
            string.Empty);
}
