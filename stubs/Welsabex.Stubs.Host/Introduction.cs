// Stand-in for the Welsabex host process (see Program.cs): the introduction that board reads of an
// introduction project carry: the stage its sample board has reached and the coach's steps for it.
using System.Text.Json;
using System.Text.Json.Serialization;
using Welsabex.Boundary;

namespace Welsabex.Stubs.Host;

internal static class IntroductionView
{
    private static readonly IntroductionArm Arm = new();

    /// <summary>
    /// The stage, read from the sample board: a task blocked on the viewer waits for the task that
    /// unblocks it; once nothing is blocked the introduction is ready to graduate.
    /// </summary>
    public static IntroductionProjection For(Board board)
    {
        Item? blocked = board.Items.Find(item => item.Blocker is not null);
        Item? unblocking = blocked is null ? null : board.Items.Find(item => item.UnblocksItemId == blocked.Id);
        IntroductionStage stage = board.Items.Count == 0
            ? new() { Unavailable = new() { Reason = new() { IncompleteSeed = Arm } } }
            : blocked is null ? new() { ReadyToGraduate = Arm }
            : unblocking is null ? new() { NeedsUnblockingTask = new() { BlockedItemID = blocked.Id } }
            : new() { WorkingOnUnblockingTask = new() { ItemID = unblocking.Id } };
        return new IntroductionProjection { Stage = stage, Coach = board.Items.Count == 0 ? [] : Coach(blocked) };
    }

    private static IReadOnlyList<IntroductionCoachStep> Coach(Item? blocked) => blocked is null
        ?
        [
            Step(null, null, "The note can go out", "Nothing waits on you now. Keep this board as a project of your own.",
                "Make it my project", Action(advance: true), null, Sections(any: true), new() { ProjectSwitcher = Arm }),
        ]
        :
        [
            Step(IntroductionCoachRun.Opening, 0, "A sample board to try things on", "Tasks live in three lanes.",
                "Show me", Action(advance: true), Action(back: true), Sections(only: NavigationSectionWire.Work), new() { BoardLanes = Arm },
                new IntroductionCoachCard
                {
                    Eyebrow = "Start Here",
                    Note = "Nothing you do here touches your work.",
                    SecondaryTitle = "Leave the tour",
                    Steps = [new() { Number = 1, Title = "See what waits on you", Detail = "Heads Up gathers it." }],
                    Timing = "About two minutes",
                }),
            Step(IntroductionCoachRun.Opening, 1, "Heads Up shows what waits on you", "A task is blocked on your decision.",
                "Open Heads Up", Action(advance: true), Action(back: true), Sections(except: NavigationSectionWire.HeadsUp), new() { HeadsUpNavigation = Arm }),
            Step(IntroductionCoachRun.HeadsUp, 0, "Decide, and clear the blocker", blocked.Title,
                "Clear the blocker", Action(clear: blocked.Id), null, Sections(only: NavigationSectionWire.HeadsUp),
                new() { ClearBlockerControl = new() { Value = blocked.Id } }),
        ];

    private static IntroductionCoachStep Step(
        IntroductionCoachRun? run, int? ordinal, string heading, string detail, string primaryTitle, IntroductionCoachAction primary,
        IntroductionCoachAction? back, IntroductionCoachSectionMatch sections, IntroductionCoachTarget target, IntroductionCoachCard? card = null) => new()
    {
        Run = run,
        Ordinal = ordinal,
        Heading = heading,
        Detail = detail,
        PrimaryTitle = primaryTitle,
        PrimaryAction = primary,
        BackAction = back,
        Requires = new() { CreatorOpen = null, DraftHasTitle = null, Sections = sections },
        Target = target,
        Card = card!,
    };

    private static IntroductionCoachAction Action(bool advance = false, bool back = false, string? clear = null) => new()
    {
        Advance = advance ? Arm : null,
        Back = back ? Arm : null,
        ClearBlocker = clear is null ? null : new() { Value = clear },
        Journey = null,
    };

    private static IntroductionCoachSectionMatch Sections(bool any = false, NavigationSectionWire? only = null, NavigationSectionWire? except = null) => new()
    {
        Any = any ? Arm : null,
        Only = only is { } one ? new() { Value = [one] } : null,
        Except = except is { } other ? new() { Value = [other] } : null,
    };
}

/// <summary>
/// Writes the introduction as the client reads it: every key of a step present, null where unset,
/// and the presentation, which names no spelling yet, left out.
/// </summary>
internal sealed class IntroductionWriter : JsonConverter<IntroductionProjection>
{
    private static readonly JsonSerializerOptions Full = new(BoundaryJson.Options) { DefaultIgnoreCondition = JsonIgnoreCondition.Never };

    public static JsonSerializerOptions Options { get; } = new(BoundaryJson.Options) { Converters = { new IntroductionWriter() } };

    public override IntroductionProjection Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        throw new NotSupportedException("The host writes the introduction; it never reads one.");

    public override void Write(Utf8JsonWriter writer, IntroductionProjection value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("coach");
        JsonSerializer.Serialize(writer, value.Coach, Full);
        writer.WritePropertyName("stage");
        JsonSerializer.Serialize(writer, value.Stage, Full);
        writer.WriteEndObject();
    }
}
