// Stand-in for the Welsabex host process (see Program.cs): the agents' board of a shared project (the
// tasks handed to agents, kept with the shared board), the agent operations that change it, and what
// agents report on their tasks (read from the server by the sync session, see Reports.cs).
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

/// <summary>A board task handed to agents.</summary>
internal sealed class AgentTask
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public WorkLane Lane { get; set; } = WorkLane.Backlog;
    public AgentHandOver HandOver { get; set; }
    public string? AttemptId { get; set; }
    public string? MachineId { get; set; }
    public bool Relegated { get; set; }
    public bool TechDebt { get; set; }
    public bool DropRequested { get; set; }
    public string LastReportText { get; set; } = "";
    public DateTimeOffset LastReportAt { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public AgentProvider Provider { get; set; } = AgentProvider.Unspecified;

    /// <summary>The sequence of the last agent report carried in.</summary>
    public int ReportedThrough { get; set; }

    /// <summary>The assumptions the agent's requests to the person were filed as.</summary>
    public List<string> Requests { get; set; } = [];

    public List<ReportedOutput> Outputs { get; set; } = [];

    /// <summary>The tasks the agent reported it waits after.</summary>
    public List<string> After { get; set; } = [];
}

internal sealed record ReportedOutput(string Title, string Url);

internal static class Agents
{
    private static readonly AgentDoneWindowOption[] DoneWindows =
        [new(AgentDoneWindow.Day, "Last 24 hours"), new(AgentDoneWindow.TwoDays, "Last 48 hours"), new(AgentDoneWindow.Week, "Last 7 days")];

    public static readonly AgentProviderOption[] Providers =
        [new(AgentProvider.Claude, "Claude"), new(AgentProvider.Codex, "Codex"), new(AgentProvider.Other, "Other")];

    /// <summary>The agents' board the query asks for: its lanes, done window and selected task.</summary>
    public static AgentBoardReply Board(Board board, string projectId, JsonObject query, DateTimeOffset now)
    {
        long generation = query["generation"]?.GetValue<long>() ?? 0;
        string zone = query["timeZone"]?.GetValue<string>() ?? "UTC";
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(zone, out TimeZoneInfo? timeZone))
        {
            throw new HostFault(HostErrorKind.MalformedRequest, $"\"agentBoardQuery.timeZone\" is not a time zone this host knows: \"{zone}\".");
        }

        AgentDoneWindow window = query["doneWindow"]?.Deserialize<AgentDoneWindow>(BoundaryJson.Options) is { } asked and not AgentDoneWindow.Unknown
            ? asked : AgentDoneWindow.Day;
        TimeSpan kept = window switch { AgentDoneWindow.Week => TimeSpan.FromDays(7), AgentDoneWindow.TwoDays => TimeSpan.FromDays(2), _ => TimeSpan.FromDays(1) };
        AgentProvider? provider = query["provider"]?.Deserialize<AgentProvider>(BoundaryJson.Options) is { } named && Providers.Any(option => option.Provider == named)
            ? named : null;
        List<AgentTask> shown = [.. board.Agents.Where(task => !task.Relegated && (provider is null || task.Provider == provider))];
        List<AgentDoneCard> done =
        [
            .. shown.Where(task => task.Lane == WorkLane.Done && now - task.DoneAt <= kept)
                .Select(task => new AgentDoneCard(Card(task), new AgentEvidence.None("The agent reported no evidence."))),
        ];
        AgentSelection? selected = query["selectedTaskID"]?.GetValue<string>() is { } id && board.Agents.Find(task => task.Id == id) is { } chosen
            ? new AgentSelection(chosen.Id, Detail(chosen, board, timeZone))
            : null;
        AgentReadyBoard ready = new(
            now, null, new AgentProviderFilter(provider, Providers),
            new AgentLanes(
                Lane("Backlog", shown.Where(task => task.Lane == WorkLane.Backlog), "Nothing waits for an agent."),
                Lane("In progress", shown.Where(task => task.Lane == WorkLane.InProgress), "No agent is working."),
                new AgentDoneLane("Done", done.Count, new AgentDoneWindowChoice(window, DoneWindows),
                    done.Count == 0 ? new AgentLaneContent<AgentDoneCard>.Empty("Nothing finished in this window.") : new AgentLaneContent<AgentDoneCard>.Cards(done))),
            selected!,
            TechDebtDrawer: [.. board.Agents.Where(task => task.Relegated).Select(Card)]);
        return new AgentBoardReply.Readable(new AgentBoard(generation, now, new AgentBoardAvailability.Ready(projectId, now.AddSeconds(30), ready)));
    }

    /// <summary>One agent operation on the task the request names; counts an event when it changed the board.</summary>
    public static (AgentOperation Operation, bool Changed) Operate(Board board, string op, Req request, DateTimeOffset now)
    {
        string taskId = request.Required("agentTaskID");
        AgentTask? task = board.Agents.Find(each => each.Id == taskId);
        (AgentOperationOutcome outcome, bool changed, string message) = op switch
        {
            "syncAgentEnroll" => Enroll(board, taskId, task, request.Read<AgentHandOver>("agentHandOver"), now),
            "syncAgentStop" => task is not { Lane: WorkLane.InProgress }
                ? (new AgentOperationOutcome.Stop(new AgentStopOutcome.AlreadyEnded()), false, "That attempt has ended already.")
                : task.AttemptId != request.Required("attemptID")
                    ? (new AgentOperationOutcome.Stop(new AgentStopOutcome.AnotherAttempt()), false, "Another attempt is under way.")
                    : (new AgentOperationOutcome.Stop(new AgentStopOutcome.Stopped()), Report(task, WorkLane.Backlog, "Stopped.", now), "Stopped."),
            "syncAgentReopen" => task is not { Lane: WorkLane.Done }
                ? (new AgentOperationOutcome.Reopen(new AgentReopenOutcome.NoLongerDone()), false, "The task is not done any more.")
                : (new AgentOperationOutcome.Reopen(new AgentReopenOutcome.Reopened()), Report(task, WorkLane.Backlog, request.Text("reopenNote") ?? "Reopened.", now), "Reopened."),
            "syncAgentRoute" => Move(task, true, request.Node("agentRoute") as JsonObject, now),
            "syncAgentScope" => task is null && board.Items.Find(item => item.Id == taskId) is { } item
                ? Relegate(item, request.Node("agentScope") as JsonObject)
                : Move(task, false, request.Node("agentScope") as JsonObject, now),
            "syncAgentRelease" => Release(board, task, request.Read<AgentReleaseAnswer>("agentRelease")),
            _ => throw new HostFault(HostErrorKind.UnsupportedOperation, $"\"{op}\" is not an agent operation."),
        };
        if (changed)
        {
            board.EventCount++;
        }

        // The offer retires exactly when the operation did what it asked; a changed hand-over is an answer that keeps it.
        bool done = changed && outcome is not AgentOperationOutcome.Enroll { Outcome: AgentEnrollOutcome.Changed };
        return (new AgentOperation(outcome, message,
            done || outcome is AgentOperationOutcome.Enroll { Outcome: AgentEnrollOutcome.Changed } ? AgentOperationPresentation.Answer : AgentOperationPresentation.Problem,
            done ? AgentOperationControl.Retire : AgentOperationControl.Keep), changed);
    }

    /// <summary>A board task handed over keeps its lane; in progress, an agent's attempt starts at once.</summary>
    private static (AgentOperationOutcome, bool, string) Enroll(Board board, string taskId, AgentTask? task, AgentHandOver handOver, DateTimeOffset now)
    {
        if (handOver is AgentHandOver.Unknown || board.Items.Find(item => item.Id == taskId) is not { } item)
        {
            return (new AgentOperationOutcome.Enroll(new AgentEnrollOutcome.Refused()), false, "That task cannot be handed to agents.");
        }

        if (task is not null)
        {
            bool differs = task.HandOver != handOver;
            task.HandOver = handOver;
            return (new AgentOperationOutcome.Enroll(new AgentEnrollOutcome.Changed()), differs, "The hand-over changed.");
        }

        bool working = item.Lane == WorkLane.InProgress;
        board.Agents.Add(new AgentTask
        {
            Id = item.Id,
            Title = item.Title,
            Summary = item.Summary,
            HandOver = handOver,
            Lane = item.Lane,
            AttemptId = working ? Guid.NewGuid().ToString("D") : null,
            LastReportText = working ? "An agent took it." : "Waiting for an agent.",
            LastReportAt = now,
        });
        return (new AgentOperationOutcome.Enroll(new AgentEnrollOutcome.HandedOver(true)), true, "Handed to agents.");
    }

    /// <summary>A route names the machine the task runs on; a scope relegates it off the board or pulls it back in.</summary>
    private static (AgentOperationOutcome, bool, string) Move(AgentTask? task, bool route, JsonObject? choice, DateTimeOffset now)
    {
        AgentOperationOutcome Of(AgentMoveOutcome outcome) =>
            route ? new AgentOperationOutcome.Route(outcome) : new AgentOperationOutcome.Scope(outcome);
        if (choice is null || choice.Count != 1)
        {
            throw new HostFault(HostErrorKind.MissingField, route ? "The route names no machine." : "The scope names no choice.");
        }

        if (task is null)
        {
            return (Of(new AgentMoveOutcome.Refused()), false, "That task is not on the agents' board.");
        }

        string key = choice.First().Key;
        bool changed = route
            ? Set(task.MachineId, key == "machine" ? choice["machine"]?["id"]?.GetValue<string>() : null, value => task.MachineId = value)
            : Set(task.Relegated, key == "relegate", value => task.Relegated = value);
        task.LastReportAt = changed ? now : task.LastReportAt;
        return changed ? (Of(new AgentMoveOutcome.Changed()), true, "Changed.") : (Of(new AgentMoveOutcome.NotSent()), false, "Nothing to change.");
    }

    /// <summary>A board task's scope: relegated to tech debt, or pulled back in.</summary>
    private static (AgentOperationOutcome, bool, string) Relegate(Item item, JsonObject? choice)
    {
        if (choice is null || choice.Count != 1)
        {
            throw new HostFault(HostErrorKind.MissingField, "The scope names no choice.");
        }

        bool changed = Set(item.TechDebt, choice.First().Key == "relegate", value => item.TechDebt = value);
        return changed
            ? (new AgentOperationOutcome.Scope(new AgentMoveOutcome.Changed()), true, item.TechDebt ? "Moved to Tech Debt." : "Back on the board.")
            : (new AgentOperationOutcome.Scope(new AgentMoveOutcome.NotSent()), false, "Nothing to change.");
    }

    private static (AgentOperationOutcome, bool, string) Release(Board board, AgentTask? task, AgentReleaseAnswer answer)
    {
        AgentOperationOutcome Of(AgentReleaseOutcome outcome) => new AgentOperationOutcome.Release(outcome);
        if (task is null)
        {
            return (Of(new AgentReleaseOutcome.AlreadyClosed()), false, "That task has left the agents' board.");
        }

        if (!task.DropRequested || answer is AgentReleaseAnswer.Unknown)
        {
            return (Of(new AgentReleaseOutcome.NotWaiting()), false, "No drop request waits for an answer.");
        }

        task.DropRequested = false;
        _ = answer switch
        {
            AgentReleaseAnswer.FreeIt => board.Agents.Remove(task),
            AgentReleaseAnswer.MoveToTechDebt => task.Relegated = true,
            _ => true,
        };
        return (Of(new AgentReleaseOutcome.Decided(answer)), true, "Answered.");
    }

    private static bool Report(AgentTask task, WorkLane lane, string text, DateTimeOffset now)
    {
        (task.Lane, task.AttemptId, task.DoneAt, task.LastReportText, task.LastReportAt) = (lane, null, null, text, now);
        return true;
    }

    private static bool Set<T>(T current, T next, Action<T> set)
    {
        if (EqualityComparer<T>.Default.Equals(current, next)) return false;
        set(next);
        return true;
    }

    private static AgentLane Lane(string title, IEnumerable<AgentTask> tasks, string emptyNote)
    {
        List<AgentCard> cards = [.. tasks.Select(Card)];
        return new AgentLane(title, cards.Count,
            cards.Count == 0 ? new AgentLaneContent<AgentCard>.Empty(emptyNote) : new AgentLaneContent<AgentCard>.Cards(cards));
    }

    private static AgentCard Card(AgentTask task)
    {
        AgentState state = task switch
        {
            { DropRequested: true } => new(AgentStateGlyph.NeedsYou, "Needs you", null!, null!, AgentTone.Attention),
            { Lane: WorkLane.InProgress } => new(AgentStateGlyph.Working, "Working", null!, null!, AgentTone.Live),
            { Lane: WorkLane.Done } => new(AgentStateGlyph.Done, "Done", null!, null!, AgentTone.Information),
            _ => new(AgentStateGlyph.Waiting, "Waiting", null!, null!, AgentTone.Subdued),
        };
        return new AgentCard(task.Id, task.Title, task.LastReportAt, task.LastReportText,
            new AgentChatLine(task.Provider, AgentLabel(task), new AgentChatName.Unreported("The agent has not named its chat."),
                new AgentChatApp.None(), "No chat reported", "Where the agent works is not reported."),
            state, null!, null!, null!, $"{task.Title}, {state.Word}",
            TechDebt: task.TechDebt || task.Relegated ? true : null,
            ReportedMachine: task.MachineId is { } machine ? new AgentReportedMachine(machine, machine) : null,
            MoveToTechDebt: task.Relegated || task.Lane == WorkLane.Done ? null : TechDebtMoveOffer.Allowed);
    }

    public static string AgentLabel(AgentTask task) => Providers.FirstOrDefault(option => option.Provider == task.Provider)?.Title ?? "Agent";

    /// <summary>
    /// The selected task's detail, its times told in the reader's time zone: the agent's open requests (each
    /// answered from its Heads Up row), the tasks it waits after, and its outputs.
    /// </summary>
    private static AgentTaskDetail Detail(AgentTask task, Board board, TimeZoneInfo timeZone) => new(
        task.Summary, null!,
        task.Lane == WorkLane.Done
            ? new AgentStateSlot.Reopen("The agent finished this task.", new AgentReopenAction("Reopen", "Reopen this task?",
                "An agent picks it up again.", "What should change?", "Reopen", 500))
            : new AgentStateSlot.Note(task.LastReportText),
        task is { Lane: WorkLane.InProgress, AttemptId: { } attempt }
            ? new AgentStopAction(attempt, "An attempt is under way.", "Stop", "Stop this attempt?", "The agent stops working on it.", "Stop")
            : null!,
        null!, Sections(task, board), new AgentFooter($"Last report {TimeZoneInfo.ConvertTime(task.LastReportAt, timeZone):d MMM HH:mm}", "When the agent last reported."));

    private static List<AgentDetailSection> Sections(AgentTask task, Board board)
    {
        List<AgentDetailSection> sections = [];
        List<Assumption> open = [.. task.Requests.Select(id => board.Assumptions.Find(a => a.Id == id)).OfType<Assumption>().Where(a => a.State != "resolved")];
        if (open.Count > 0)
        {
            sections.Add(new AgentDetailSection.Requests([.. open.Select(a => new AgentRequest(a.Id, a.Title, new AgentRequestAction.HeadsUp("assumption-" + a.Id)))]));
        }

        if (task.After.Count > 0)
        {
            sections.Add(new AgentDetailSection.After([.. task.After.Select(id => Link(board, id))]));
        }

        if (task.Outputs.Count > 0)
        {
            sections.Add(new AgentDetailSection.Outputs([.. task.Outputs.Select(output => new AgentOutput(output.Title, "Link", new AgentOutputTarget.Web(output.Url)))]));
        }
        else if (task.Lane == WorkLane.Done)
        {
            sections.Add(new AgentDetailSection.NoOutputs("The agent finished without reporting an output."));
        }

        return sections;
    }

    /// <summary>A task a detail links to, on the board that shows it: the agents' when handed over, else the person's.</summary>
    private static AgentTaskLink Link(Board board, string id) =>
        board.Agents.Find(task => task.Id == id) is { } agents
            ? new AgentTaskLink.Visible(id, agents.Title, AgentTaskBoard.Agents, agents.Lane.ToString(), agents.Lane == WorkLane.Done, agents.Title)
            : board.Items.Find(item => item.Id == id) is { } item
                ? new AgentTaskLink.Visible(id, item.Title, AgentTaskBoard.You, item.Lane.ToString(), item.Lane == WorkLane.Done, item.Title)
                : new AgentTaskLink.Hidden("A task this board does not show");
}
