// Stand-in for the Welsabex host process (see Program.cs): what the sync session carries in from the server
// beside a shared board. Agents report on the tasks handed to them (GET .../agent-reports): each report is
// carried into the agents' board once. The Heads Up of a shared board also lists the drop requests agents
// made and, for the project's owner, the brief proposals waiting for an answer (GET .../brief-proposals).
using System.Text.Json;
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

internal static class Reports
{
    private static string Project(SyncBinding bound) => $"/api/v1/workspaces/{bound.WorkspaceId}/projects/{bound.ServerProjectId}";

    /// <summary>Carries each report not carried yet into the task it is about; true when the board changed.</summary>
    public static bool Pull(Board board, SyncBinding bound, SharedDirectory directory, DateTimeOffset now)
    {
        if (directory.Call(HttpMethod.Get, Project(bound) + "/agent-reports")?["reports"] is not JsonArray reports)
        {
            return false;
        }

        bool changed = false;
        foreach (JsonObject report in reports.OfType<JsonObject>())
        {
            int sequence = (int)report["sequence"]!;
            if (board.Agents.Find(task => task.Id == (string?)report["task_id"]) is not { } task || sequence <= task.ReportedThrough)
            {
                continue;
            }

            task.ReportedThrough = sequence;
            Carry(board, task, report, now);
            changed = true;
        }

        if (changed)
        {
            board.EventCount++;
        }

        return changed;
    }

    /// <summary>
    /// One report: the task's lane (done from now on, an attempt while in progress), provider and words, a drop
    /// request, a request to the person (filed as an assumption for them to answer in Heads Up), an output, and
    /// the tasks it waits after.
    /// </summary>
    private static void Carry(Board board, AgentTask task, JsonObject report, DateTimeOffset now)
    {
        task.LastReportAt = now;
        task.LastReportText = (string?)report["text"] ?? task.LastReportText;
        if (report["provider"]?.Deserialize<AgentProvider>(BoundaryJson.Options) is { } provider and not AgentProvider.Unknown)
        {
            task.Provider = provider;
        }

        if (report["lane"]?.Deserialize<WorkLane>(BoundaryJson.Options) is { } lane and not WorkLane.Unknown)
        {
            (task.Lane, task.DoneAt) = (lane, lane == WorkLane.Done ? now : null);
            task.AttemptId = lane == WorkLane.InProgress ? task.AttemptId ?? Guid.NewGuid().ToString("D") : null;
        }

        task.DropRequested |= report["drop_request"]?.GetValue<bool>() == true;
        if ((string?)report["request"] is { Length: > 0 } prompt)
        {
            Assumption asked = new()
            {
                Id = board.NewId("assumption"),
                Title = prompt,
                Description = $"{Agents.AgentLabel(task)} asks this about “{task.Title}”.",
                ItemIds = [task.Id],
                AffectedPeople = [(string)report["to"]!],
                CreatedAt = now,
            };
            board.Assumptions.Add(asked);
            task.Requests.Add(asked.Id);
        }

        if (report["output"] is JsonObject output)
        {
            task.Outputs.Add(new ReportedOutput((string)output["title"]!, (string)output["url"]!));
        }

        if (report["after"] is JsonArray after)
        {
            task.After = [.. after.Select(id => (string)id!)];
        }
    }

    /// <summary>The reply's Heads Up with the agents' drop requests and the open brief proposals, as the read asks for them.</summary>
    public static HostResponse HeadsUp(HostResponse reply, Board board, Req request, SyncBinding bound, SharedDirectory directory)
    {
        if (reply.HeadsUp?.WaitingOn is not { } waiting)
        {
            return reply;
        }

        List<HeadsUpItem> items = [.. waiting.Items];
        if (request.Flag("showsDropRequestDetails"))
        {
            items.AddRange(board.Agents.Where(task => task.DropRequested).Select(DropRequest));
        }

        if (request.Flag("showsBriefHeadsUp") && directory.Call(HttpMethod.Get, Project(bound) + "/brief-proposals")?["proposals"] is JsonArray proposals)
        {
            items.AddRange(proposals.OfType<JsonObject>().Select(Proposal));
        }

        return reply with
        {
            HeadsUp = reply.HeadsUp with
            {
                WaitingOn = waiting with
                {
                    Items = items,
                    KindOptions = [.. waiting.KindOptions, .. Kind(items, HeadsUpItemKind.Task, "Agent tasks"), .. Kind(items, HeadsUpItemKind.ProposalApproval, "Proposals")],
                },
            },
        };
    }

    private static IEnumerable<HeadsUpKindOption> Kind(List<HeadsUpItem> items, HeadsUpItemKind kind, string title) =>
        items.Any(item => item.Kind == kind) ? [new HeadsUpKindOption { Id = kind, Title = title }] : [];

    private static HeadsUpItem DropRequest(AgentTask task)
    {
        string agent = Agents.AgentLabel(task);
        string sentence = $"{agent} asks to drop “{task.Title}”";
        return new HeadsUpItem
        {
            Id = "drop-" + task.Id,
            Kind = HeadsUpItemKind.Task,
            AgentTaskId = task.Id,
            AccessibilityText = sentence,
            Sentence = new HeadsUpSentence
            {
                PlainText = sentence,
                Runs = [new() { Strong = true, Text = agent }, new() { Text = " asks to drop " }, new() { Strong = true, Text = $"“{task.Title}”" }],
            },
            Detail = task.LastReportText,
            DetailPrompt = "Keep it, free it for another agent, or move it to Tech Debt.",
            Impact = 3,
            MetaFragments = ["Drop request", $"since {task.LastReportAt:d MMM}"],
            WaitingSince = task.LastReportAt,
            Ref = new HeadsUpRef { DropRequest = new HeadsUpRefId { Value = task.Id } },
            DropRequest = new HeadsUpDropRequest.Request(HeadsUpDropRequestThen.Release, HeadsUpDropRequestState.Requested, task.LastReportAt.AddDays(1))
            {
                Details = new HeadsUpDropRequestDetails(task.Title, agent, null),
            },
        };
    }

    /// <summary>A proposal's row: each section it changes, with what it would read, and the owner's two answers.</summary>
    private static HeadsUpItem Proposal(JsonObject proposal)
    {
        string id = (string)proposal["id"]!;
        List<HeadsUpProposalSection> sections =
        [
            .. proposal["sections"]!.AsObject().Select(section =>
            {
                string text = section.Value is JsonObject { } value && value["text"] is JsonValue words ? (string)words! : section.Value?.ToJsonString() ?? "";
                return new HeadsUpProposalSection
                {
                    Name = section.Key.Replace('_', ' '),
                    Section = section.Key,
                    Runs = [new HeadsUpProposalRun { Change = HeadsUpProposalChange.Added, Text = text, Spoken = text }],
                };
            }),
        ];
        DateTimeOffset filed = proposal["filed_at"]!.GetValue<DateTimeOffset>();
        string names = string.Join(", ", sections.Select(section => section.Name));
        return new HeadsUpItem
        {
            Id = "proposal-" + id,
            Kind = HeadsUpItemKind.ProposalApproval,
            AccessibilityText = $"An agent proposes a change to the brief: {names}",
            Sentence = new HeadsUpSentence
            {
                PlainText = $"An agent proposes a change to the brief: {names}",
                Runs = [new() { Text = "An agent proposes a change to the brief: " }, new() { Strong = true, Text = names }],
            },
            DetailPrompt = "Accept the change, or reject it.",
            Impact = 2,
            MetaFragments = ["Brief proposal", $"since {filed:d MMM}"],
            WaitingSince = filed,
            Ref = new HeadsUpRef { Proposal = new HeadsUpRefId { Value = id } },
            Proposal = new HeadsUpProposal
            {
                Answers =
                [
                    new HeadsUpProposalAction { Answer = HeadsUpProposalAnswer.Accept, Title = "Accept", IsPrimary = true },
                    new HeadsUpProposalAction { Answer = HeadsUpProposalAnswer.Reject, Title = "Reject" },
                ],
                Sections = sections,
            },
        };
    }
}
