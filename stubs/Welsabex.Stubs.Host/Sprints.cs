// Stand-in for the Welsabex host process (see Program.cs): a shared board's sprints. The server keeps the
// project's sprints and each task's sprint and kind; the sync session reads them from it, shows the board of
// the sprint picked with the picker beside it, and has the server place a task pulled out of tech debt and the
// unfinished tasks a sprint was started with.
using System.Text.Json.Nodes;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

internal static class Sprints
{
    /// <summary>The task kinds the product names: raw word, glyph, label and title.</summary>
    private static readonly (string Raw, string Glyph, string Label, string Title)[] Kinds =
    [
        ("feature", "sparkle", "Feature", "Feature"), ("bug", "bug", "Bug", "Bug"), ("security", "shield", "Security", "Security"),
        ("performance", "gauge", "Perf", "Performance"), ("refactor", "rearrange", "Refactor", "Refactor"), ("chore", "wrench", "Chore", "Chore"),
        ("docs", "document", "Docs", "Docs"), ("design", "palette", "Design", "Design"), ("research", "magnifier", "Research", "Research"),
    ];

    private static string Project(SyncBinding bound) => $"/api/v1/workspaces/{bound.WorkspaceId}/projects/{bound.ServerProjectId}";

    /// <summary>
    /// The reply with each card's kind, and, while the project works in sprints, the board of the sprint the
    /// request picks and the picker. Without a server it is as it was. An open sprint started with the unfinished
    /// tasks takes those the board held then that the server has not placed yet: the server places them.
    /// </summary>
    public static HostResponse Dressed(HostResponse reply, Board board, Req request, SyncBinding bound, SharedDirectory directory)
    {
        if (reply.Board is null || directory.Call(HttpMethod.Get, Project(bound) + "/brief") is not JsonObject brief
            || directory.Call(HttpMethod.Get, Project(bound) + "/task-sources") is not JsonObject sources)
        {
            return reply;
        }

        Dictionary<string, (string? Sprint, string? Kind)> placed = sources.ToDictionary(
            task => task.Key, task => ((string?)task.Value?["sprint_id"], (string?)task.Value?["kind"]));
        if (brief["sprints_open"]?.AsArray().FirstOrDefault(sprint => sprint?["unfinished_tasks_since"] is not null) is { } carrying)
        {
            DateTimeOffset since = carrying["unfinished_tasks_since"]!.GetValue<DateTimeOffset>();
            foreach (Item item in board.Items.Where(item => item.Lane != WorkLane.Done && !item.TechDebt && item.CreatedAt <= since && !placed.ContainsKey(item.Id)))
            {
                JsonObject place = new() { ["command_id"] = Guid.NewGuid().ToString("D"), ["sprint_id"] = (string?)carrying["id"] };
                if (directory.Call(HttpMethod.Post, $"{Project(bound)}/task-sources/{Uri.EscapeDataString(item.Id)}", place) is not null)
                {
                    placed[item.Id] = ((string?)carrying["id"], null);
                }
            }
        }

        WorkItemCard Dress(WorkItemCard card)
        {
            string? kind = placed.GetValueOrDefault(card.Id).Kind;
            var known = Kinds.FirstOrDefault(each => each.Raw == kind);
            return card with { TaskKind = kind, TaskKindGlyph = known.Glyph ?? "", TaskKindLabel = known.Label ?? "", TaskKindTitle = known.Title ?? "" };
        }

        if (brief["works_in_sprints"]?.GetValue<bool>() != true)
        {
            return reply with { Board = [.. reply.Board.Select(column => Cards(column, Dress, _ => true))] };
        }

        List<(string Id, int Number)> open = [.. brief["sprints_open"]!.AsArray().Select(sprint => ((string)sprint!["id"]!, (int)sprint["number"]!))];
        JsonObject? asked = request.Node("sprintFilter") as JsonObject;
        string? sprintId = (string?)asked?["sprint"]?["id"];
        SprintFilter pick = asked?.ContainsKey("none") == true ? SprintFilter.None
            : sprintId is not null && open.Any(sprint => string.Equals(sprint.Id, sprintId, StringComparison.OrdinalIgnoreCase)) ? SprintFilter.Sprint(sprintId)
            : SprintFilter.All;
        bool Shown(string taskId) => pick.Match(
            all: () => true,
            none: () => placed.GetValueOrDefault(taskId).Sprint is null,
            sprint: id => string.Equals(placed.GetValueOrDefault(taskId).Sprint, id, StringComparison.OrdinalIgnoreCase),
            unreadable: _ => false);
        return reply with
        {
            Board = [.. reply.Board.Select(column => Cards(column, Dress, Shown))],
            SprintPick = pick == SprintFilter.All ? null : pick,
            SprintPicker =
            [
                .. open.OrderBy(sprint => sprint.Number).Select(sprint => new SprintPickerEntry { Filter = SprintFilter.Sprint(sprint.Id), Label = $"Sprint {sprint.Number}" }),
                new SprintPickerEntry { Filter = SprintFilter.None, Label = "Not in a sprint" },
            ],
        };
    }

    private static BoardColumn Cards(BoardColumn column, Func<WorkItemCard, WorkItemCard> dress, Func<string, bool> shown) => column with
    {
        ActiveItems = [.. column.ActiveItems.Where(card => shown(card.Id)).Select(dress)],
        BlockedItems = [.. column.BlockedItems.Where(card => shown(card.Id)).Select(dress)],
    };

    /// <summary>
    /// A board task pulled out of the tech-debt drawer goes into the sprint its scope names (or none): the
    /// server places it there.
    /// </summary>
    public static void PulledIn(Req request, SyncBinding bound, SharedDirectory directory)
    {
        if (request.Node("agentScope")?["pullIn"] is JsonObject target && request.Text("agentTaskID") is { } taskId)
        {
            directory.Call(HttpMethod.Post, $"{Project(bound)}/task-sources/{Uri.EscapeDataString(taskId)}", new JsonObject
            {
                ["command_id"] = Guid.NewGuid().ToString("D"),
                ["sprint_id"] = (string?)target["sprint"]?["id"],
            });
        }
    }
}
