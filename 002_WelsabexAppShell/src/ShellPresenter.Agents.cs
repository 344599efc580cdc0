using Welsabex.Boundary;

namespace Welsabex.App.Shell;

// The agents board: its selection and sheet, the provider filter and done window, and the agent
// operations (stop, reopen, release, enroll, route) with their confirmations.
public sealed partial class ShellPresenter
{
    /// <summary>The agent operation confirmation's answer: the operation runs, or the confirmation closes.</summary>
    internal void AnswerAgentConfirmation(AgentOperationConfirmation confirmation, OverlayAnswer answer) =>
        throw new NotImplementedException("fill: Agents");

    /// <summary>Closes the agent task sheet, when its expanded page still shows.</summary>
    internal void CloseAgentSheet() => throw new NotImplementedException("fill: Agents");

    public void SelectAgentTask(string? taskId) => throw new NotImplementedException("fill: Agents");

    public void ExpandAgentTask(string taskId) => throw new NotImplementedException("fill: Agents");

    public void ChooseAgentProvider(AgentProvider? provider) => throw new NotImplementedException("fill: Agents");

    public void ChooseAgentDoneWindow(AgentDoneWindow window) => throw new NotImplementedException("fill: Agents");

    /// <summary>Asks for an agent operation offered on the task (it confirms first when it must).</summary>
    public void RequestAgentOperation(AgentOperationRequest request) => throw new NotImplementedException("fill: Agents");

    /// <summary>Hands the task shown in the editor to the agents.</summary>
    public Task HandTaskToAgentsAsync(string taskId) => throw new NotImplementedException("fill: Agents");

    /// <summary>Shows the task just handed over on the Agents board.</summary>
    public void ShowHandedOverTask() => throw new NotImplementedException("fill: Agents");

    public void DismissAgentNotice() => Replace(State.AgentNotice is null ? State : State with { AgentNotice = null });
}
