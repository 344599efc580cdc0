/*
 * Translates the Agent Board JSON to and from its model types: each Read method builds a model
 * value from an AgentWireObject, and its Write partner emits the same keys through a
 * Utf8JsonWriter. ReadBoard, ReadOperation, WriteBoard and WriteOperation are the public entry
 * points, and the private helpers each handle one nested object beneath them. Tagged unions are
 * read through Sum, one case per kind tag, and written through Match, one lambda per case in the
 * order Match declares. Reads also refuse shapes the model forbids by throwing what Illegal
 * returns. The static outcome tables feed both the outcome readers and OutcomeKinds.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace Welsabex.Boundary;

/// <summary>
/// Reads and writes the Agent Board wire: the board with its availability, lanes, cards and task
/// detail, and the answers to board operations. Each closed sum is read by its kind tag.
/// </summary>
internal static class AgentBoardCodec
{
    // ---- The board and its availability -----------------------------------------------------------

    public static AgentBoard ReadBoard(AgentWireObject o)
    {
        // The basis object is read before availability because the ready case needs the project
        // ID. refreshAfter sits on the envelope rather than inside availability, so both are read
        // here and handed down to ReadAvailability.
        var projectId = o.Object("basis", basis => basis.OptionalString("projectID"));
        var refreshAfter = o.OptionalDate("refreshAfter");
        // The envelope o is passed along with the availability object so that a refreshAfter or
        // basis error is raised against the envelope, where those keys live, rather than against
        // the nested availability object.
        return new AgentBoard(
            o.Long("generation"),
            o.Date("asOf"),
            o.Object("availability", availability => ReadAvailability(availability, o, projectId, refreshAfter)));
    }

    /// <summary>
    /// Writes the envelope in the shape ReadBoard reads: generation, a basis object with the
    /// optional project ID, asOf, an envelope-level refreshAfter, then the availability object.
    /// </summary>
    public static void WriteBoard(Utf8JsonWriter w, AgentBoard board)
    {
        w.WriteStartObject();
        w.WriteNumber("generation", board.Generation);
        // basis is written as an object holding only the optional projectID key, which ReadBoard
        // reads back through basis.OptionalString.
        AgentWireWriter.Object(w, "basis", board.ProjectId, (b, id) =>
        {
            b.WriteStartObject();
            AgentWireWriter.OptionalString(b, "projectID", id);
            b.WriteEndObject();
        });
        AgentWireWriter.Date(w, "asOf", board.AsOf);
        // refreshAfter is lifted out of the availability value. The first four lambdas match
        // loading, unavailable, updateRequired and noAccess and give null, and only the ready case
        // supplies its RefreshAfter. This mirrors the read side, which refuses refreshAfter on any
        // case but ready.
        AgentWireWriter.OptionalDate(w, "refreshAfter", board.Availability.Match(
            _ => (DateTimeOffset?)null,
            _ => null,
            _ => null,
            _ => null,
            ready => ready.RefreshAfter));
        AgentWireWriter.Object(w, "availability", board.Availability, WriteAvailability);
        w.WriteEndObject();
    }

    /// <summary>
    /// Reads the availability union. projectId and refreshAfter come from the envelope, and
    /// envelope is kept only to build errors that point at it.
    /// </summary>
    private static AgentBoardAvailability ReadAvailability(AgentWireObject o, AgentWireObject envelope, string? projectId, DateTimeOffset? refreshAfter)
    {
        // Wraps each non-ready case: if the envelope carried refreshAfter the read fails, and
        // otherwise the case value passes through unchanged. It is generic so one helper serves
        // the four case types. Example: kind loading with refreshAfter present throws "only a
        // ready board carries refreshAfter."
        T WithoutRefreshAfter<T>(T value)
        {
            if (refreshAfter is not null)
                throw envelope.Illegal("only a ready board carries refreshAfter.");
            return value;
        }

        // Each tuple pairs a kind tag with the reader for that case's fields. The four non-ready
        // cases carry only text: either a spoken line, or a title and detail.
        return o.Sum<AgentBoardAvailability>(
        [
            ("loading", c => WithoutRefreshAfter(new AgentBoardAvailability.Loading(projectId!, c.String("spoken")))),
            ("unavailable", c => WithoutRefreshAfter(new AgentBoardAvailability.Unavailable(projectId!, c.String("title"), c.String("detail")))),
            ("updateRequired", c => WithoutRefreshAfter(new AgentBoardAvailability.UpdateRequired(projectId!, c.String("title"), c.String("detail")))),
            ("noAccess", c => WithoutRefreshAfter(new AgentBoardAvailability.NoAccess(projectId!, c.String("title"), c.String("detail")))),
            ("ready", c =>
            {
                // The ready payload is read in full before the project check, so a malformed ready
                // board reports its own field error first. A ready board without basis.projectID
                // is then refused, and refreshAfter, which may be null here, goes into Ready.
                var ready = ReadReady(c);
                return projectId is null
                    ? throw envelope.Illegal("a ready board must name the project it was projected for (basis.projectID).")
                    : (AgentBoardAvailability)new AgentBoardAvailability.Ready(projectId, refreshAfter, ready);
            })
        ]);
    }

    /// <summary>
    /// Writes the availability object with its kind tag and that case's fields. The ready case
    /// writes the ready board's fields directly inside this object, matching ReadReady, which reads
    /// them from the same object.
    /// </summary>
    private static void WriteAvailability(Utf8JsonWriter w, AgentBoardAvailability availability)
    {
        w.WriteStartObject();
        // Match is used with object?, and every branch returns null, only because Match needs a
        // result type; the writing itself is a side effect on w.
        availability.Match<object?>(
            loading => { AgentWireWriter.Kind(w, "loading"); w.WriteString("spoken", loading.Spoken); return null; },
            unavailable => TitledCase(w, "unavailable", unavailable.Title, unavailable.Detail),
            update => TitledCase(w, "updateRequired", update.Title, update.Detail),
            noAccess => TitledCase(w, "noAccess", noAccess.Title, noAccess.Detail),
            ready =>
            {
                var board = ready.Board;
                AgentWireWriter.Kind(w, "ready");
                AgentWireWriter.OptionalDate(w, "reportsSyncedAt", board.ReportsSyncedAt);
                AgentWireWriter.OptionalObject(w, "staleBanner", board.StaleBanner,
                    (b, banner) => WriteText(b, banner.Text));
                AgentWireWriter.OptionalObject(w, "filter", board.Filter, WriteFilter);
                AgentWireWriter.Object(w, "lanes", board.Lanes, WriteLanes);
                AgentWireWriter.OptionalObject(w, "selected", board.Selected, WriteSelection);
                // These four helpers each write their own optional key, mirroring the four readers
                // called at the end of ReadReady.
                WriteSprintPick(w, board.SprintPick);
                WriteSprintPicker(w, board.SprintPicker);
                WriteMachines(w, board.Machines);
                WriteTechDebtDrawer(w, board.TechDebtDrawer);
                return null;
            });
        w.WriteEndObject();
    }

    /// <summary>
    /// Shared by the unavailable, updateRequired and noAccess cases, which have the same
    /// title-and-detail shape. It returns null to fit a Match branch.
    /// </summary>
    private static object? TitledCase(Utf8JsonWriter w, string kind, string title, string detail)
    {
        AgentWireWriter.Kind(w, kind);
        w.WriteString("title", title);
        w.WriteString("detail", detail);
        return null;
    }

    /// <summary>
    /// Writes a one-key object with text. The stale banner uses it, and ReadReady reads it back
    /// with b.String("text").
    /// </summary>
    private static void WriteText(Utf8JsonWriter w, string text)
    {
        w.WriteStartObject();
        w.WriteString("text", text);
        w.WriteEndObject();
    }

    private static AgentReadyBoard ReadReady(AgentWireObject o)
    {
        // Argument order follows the AgentReadyBoard constructor, not key order on the wire. The
        // last four values come from helpers that each read their own optional key from o.
        return new AgentReadyBoard(
            o.OptionalDate("reportsSyncedAt"),
            o.OptionalObject("staleBanner", b => new AgentStaleBanner(b.String("text"))),
            o.OptionalObject("filter", ReadFilter),
            o.Object("lanes", ReadLanes),
            o.OptionalObject("selected", ReadSelection),
            ReadSprintPick(o),
            ReadSprintPicker(o),
            ReadMachines(o),
            ReadTechDebtDrawer(o));
    }

    // ---- A lane's sprint picker -------------------------------------------------------------------

    private static SprintFilter ReadSprintPick(AgentWireObject o) =>
        o.OptionalObject("sprintPick", ReadSprintFilter);

    /// <summary>
    /// A present pick is written by SprintFilterWriter.Write, the counterpart of
    /// SprintFilter.FromJson used in ReadSprintFilter; a null pick is left to OptionalObject.
    /// </summary>
    private static void WriteSprintPick(Utf8JsonWriter w, SprintFilter? pick) =>
        AgentWireWriter.OptionalObject(w, "sprintPick", pick, SprintFilterWriter.Write);

    /// <summary>
    /// The sprintPicker list itself is optional, but each entry in it must carry a filter object
    /// and a label.
    /// </summary>
    private static IReadOnlyList<SprintPickerEntry> ReadSprintPicker(AgentWireObject o) =>
        o.OptionalList("sprintPicker", entry => new SprintPickerEntry
        {
            Filter = entry.Object("filter", ReadSprintFilter),
            Label = entry.String("label")
        });

    /// <summary>
    /// Each entry becomes an object holding a filter object and its label, the shape
    /// ReadSprintPicker reads.
    /// </summary>
    private static void WriteSprintPicker(Utf8JsonWriter w, IReadOnlyList<SprintPickerEntry> picker) =>
        AgentWireWriter.OptionalList(w, "sprintPicker", picker,
            (a, entry) =>
            {
                a.WriteStartObject();
                AgentWireWriter.Object(a, "filter", entry.Filter, SprintFilterWriter.Write);
                a.WriteString("label", entry.Label);
                a.WriteEndObject();
            });

    /// <summary>
    /// Hands the raw JSON element to SprintFilter.FromJson rather than reading named keys, so the
    /// sprint filter's shape is decided there and not in this codec.
    /// </summary>
    private static SprintFilter ReadSprintFilter(AgentWireObject o) =>
        SprintFilter.FromJson(o.Element);

    // ---- The machine survey -----------------------------------------------------------------------

    private static IReadOnlyList<AgentMachineChip> ReadMachines(AgentWireObject o) =>
        o.OptionalList("machines", chip => new AgentMachineChip(
            ReadReportedMachine(chip), chip.Int("working"), chip.Int("quiet"), chip.Int("waiting")));

    /// <summary>
    /// Each chip is one flat object, with the reported machine's keys beside the working, quiet and
    /// waiting counts. This is because ReadMachines passes the same chip object to
    /// ReadReportedMachine.
    /// </summary>
    private static void WriteMachines(Utf8JsonWriter w, IReadOnlyList<AgentMachineChip> machines) =>
        AgentWireWriter.OptionalList(w, "machines", machines, (a, chip) =>
        {
            a.WriteStartObject();
            WriteReportedMachineFields(a, chip.Machine);
            a.WriteNumber("working", chip.Working);
            a.WriteNumber("quiet", chip.Quiet);
            a.WriteNumber("waiting", chip.Waiting);
            a.WriteEndObject();
        });

    // ---- The Tech-Debt drawer ----------------------------------------------------------------------

    private static IReadOnlyList<AgentCard> ReadTechDebtDrawer(AgentWireObject o) =>
        o.OptionalList("techDebtDrawer", ReadCard);

    /// <summary>
    /// The drawer holds ordinary cards, written with WriteCard just as the backlog and in-progress
    /// lanes are.
    /// </summary>
    private static void WriteTechDebtDrawer(Utf8JsonWriter w, IReadOnlyList<AgentCard> drawer) =>
        AgentWireWriter.OptionalList(w, "techDebtDrawer", drawer, WriteCard);

    /// <summary>
    /// machineID may be absent but reportedName may not. The same reader is used for a machine chip
    /// and for a card's reportedMachine.
    /// </summary>
    private static AgentReportedMachine ReadReportedMachine(AgentWireObject o) =>
        new(o.OptionalString("machineID"), o.String("reportedName"));

    /// <summary>
    /// Writes the two keys without braces so the caller decides the enclosing object. The machine
    /// chip adds its counts beside them, while WriteCardFields wraps them in their own
    /// reportedMachine object.
    /// </summary>
    private static void WriteReportedMachineFields(Utf8JsonWriter w, AgentReportedMachine machine)
    {
        AgentWireWriter.OptionalString(w, "machineID", machine.MachineId);
        w.WriteString("reportedName", machine.ReportedName);
    }

    // ---- The filter ------------------------------------------------------------------------------

    private static AgentProviderFilter ReadFilter(AgentWireObject o)
    {
        // selected is optional, but the options list is required.
        var selected = o.OptionalEnum<AgentProvider>("selected");
        var options = o.List("options", option => new AgentProviderOption(option.Enum<AgentProvider>("provider"), option.String("title")));
        // A named selection must match one option's provider. Example: selected X with options [Y,
        // Z] throws, and an absent selected is accepted with any options. selected X with an empty
        // options list also throws, since All over no options is true.
        return selected is { } named && options.All(option => option.Provider != named)
            ? throw o.Illegal("the selected provider is not among the options.")
            : new AgentProviderFilter(selected, options);
    }

    /// <summary>
    /// Mirrors ReadFilter's keys: an optional selected, then the options in list order, each an
    /// object of provider and title.
    /// </summary>
    private static void WriteFilter(Utf8JsonWriter w, AgentProviderFilter filter)
    {
        w.WriteStartObject();
        AgentWireWriter.OptionalEnum(w, "selected", filter.Selected);
        AgentWireWriter.List(w, "options", filter.Options, (a, option) =>
        {
            a.WriteStartObject();
            AgentWireWriter.Enum(a, "provider", option.Provider);
            a.WriteString("title", option.Title);
            a.WriteEndObject();
        });
        w.WriteEndObject();
    }

    // ---- The lanes ---------------------------------------------------------------------------------

    private static AgentLanes ReadLanes(AgentWireObject o) =>
        new(o.Object("backlog", ReadLane), o.Object("inProgress", ReadLane), o.Object("done", ReadDoneLane));

    /// <summary>
    /// The three lanes are fixed keys. The done lane has its own writer because its cards carry
    /// evidence and its count is optional.
    /// </summary>
    private static void WriteLanes(Utf8JsonWriter w, AgentLanes lanes)
    {
        w.WriteStartObject();
        AgentWireWriter.Object(w, "backlog", lanes.Backlog, WriteLane);
        AgentWireWriter.Object(w, "inProgress", lanes.InProgress, WriteLane);
        AgentWireWriter.Object(w, "done", lanes.Done, WriteDoneLane);
        w.WriteEndObject();
    }

    /// <summary>
    /// An ordinary lane has a required count and content whose cards are plain cards; ReadContent
    /// decides between the cards and empty cases.
    /// </summary>
    private static AgentLane ReadLane(AgentWireObject o) =>
        new(o.String("title"), o.Int("count"), o.Object("content", content =>
            ReadContent(content, ReadCard)));

    private static void WriteLane(Utf8JsonWriter w, AgentLane lane)
    {
        w.WriteStartObject();
        w.WriteString("title", lane.Title);
        w.WriteNumber("count", lane.Count);
        AgentWireWriter.Object(w, "content", lane.Content,
            (a, content) => WriteContent(a, content, WriteCard));
        w.WriteEndObject();
    }

    /// <summary>
    /// The done lane differs from an ordinary lane in three ways. Its count may be absent, it
    /// carries a doneWindow choice of a selected value and its options, and its content holds done
    /// cards read with ReadDoneCard.
    /// </summary>
    private static AgentDoneLane ReadDoneLane(AgentWireObject o) =>
        new(
            o.String("title"),
            o.OptionalInt("count"),
            o.Object("doneWindow", window => new AgentDoneWindowChoice(
                window.Enum<AgentDoneWindow>("selected"),
                window.List("options", option => new AgentDoneWindowOption(option.Enum<AgentDoneWindow>("value"), option.String("title"))))),
            o.Object("content", content => ReadContent(content, ReadDoneCard)));

    /// <summary>
    /// Mirrors ReadDoneLane; count is written through OptionalInt because a done lane may have
    /// none.
    /// </summary>
    private static void WriteDoneLane(Utf8JsonWriter w, AgentDoneLane lane)
    {
        w.WriteStartObject();
        w.WriteString("title", lane.Title);
        AgentWireWriter.OptionalInt(w, "count", lane.Count);
        // doneWindow is written as selected plus the options list, each option an object of value
        // and title, the shape ReadDoneLane reads.
        AgentWireWriter.Object(w, "doneWindow", lane.DoneWindow, (b, window) =>
        {
            b.WriteStartObject();
            AgentWireWriter.Enum(b, "selected", window.Selected);
            AgentWireWriter.List(b, "options", window.Options, (a, option) =>
            {
                a.WriteStartObject();
                AgentWireWriter.Enum(a, "value", option.Value);
                a.WriteString("title", option.Title);
                a.WriteEndObject();
            });
            b.WriteEndObject();
        });
        AgentWireWriter.Object(w, "content", lane.Content,
            (c, content) => WriteContent(c, content, WriteDoneCard));
        w.WriteEndObject();
    }

    /// <summary>
    /// Generic over the card type so that ordinary lanes and the done lane share one reader; the
    /// caller supplies the card reader.
    /// </summary>
    private static AgentLaneContent<TCard> ReadContent<TCard>(AgentWireObject o, Func<AgentWireObject, TCard> readCard) =>
        o.Sum<AgentLaneContent<TCard>>(
        [
            ("cards", c =>
            {
                var cards = c.List("cards", readCard);
                // The cards case must hold at least one card. A lane with none is written as the
                // empty case with a note instead, so an empty cards list is refused rather than
                // read. Because a list count is never negative, the <= 0 test fires only at zero.
                return cards.Count <= 0
                    ? throw c.Illegal("a lane's cards case carries at least one card; no card is the empty case.")
                    : (AgentLaneContent<TCard>)new AgentLaneContent<TCard>.Cards(cards);
            }),
            ("empty", c => new AgentLaneContent<TCard>.Empty(c.String("note")))
        ]);

    /// <summary>
    /// Writes kind cards with the list under the key cards, or kind empty with its note. writeCard
    /// is the caller's writer, either WriteCard or WriteDoneCard.
    /// </summary>
    private static void WriteContent<TCard>(Utf8JsonWriter w, AgentLaneContent<TCard> content, Action<Utf8JsonWriter, TCard> writeCard)
    {
        w.WriteStartObject();
        // The cards branch goes through KindAndList, whose kind and key are both "cards" here.
        content.Match<object?>(
            cards => KindAndList(w, "cards", "cards", cards, writeCard),
            note => { AgentWireWriter.Kind(w, "empty"); w.WriteString("note", note); return null; });
        w.WriteEndObject();
    }

    // ---- A card and its state ------------------------------------------------------------------------

    private static AgentCard ReadCard(AgentWireObject o) =>
        new(
            o.String("id"),
            o.String("title"),
            o.Date("lastReportAt"),
            o.String("lastReportText"),
            o.Object("chatLine", ReadChatLine),
            o.Object("state", ReadState),
            o.OptionalString("taggedCaption"),
            o.OptionalObject("after", after => new AgentAfterLine(after.String("title"), after.Int("more"))),
            o.OptionalString("phaseCount"),
            o.String("spoken"),
            o.OptionalString("taskKind"),
            o.OptionalString("taskKindGlyph"),
            o.OptionalString("taskKindLabel"),
            o.OptionalString("taskKindTitle"),
            o.OptionalObject("runsOn", ReadRunsOn),
            o.OptionalString("splitFrom"),
            o.OptionalBool("techDebt"),
            o.OptionalObject("reportedMachine", ReadReportedMachine),
            ReadMoveOffer(o));

    /// <summary>
    /// Reads the tech-debt move offer from two flat card keys rather than from a nested object.
    /// </summary>
    private static TechDebtMoveOffer? ReadMoveOffer(AgentWireObject o)
    {
        var canMove = o.TrueOrAbsent("canMoveToTechDebt");
        var block = o.OptionalString("moveToTechDebtBlock");
        // canMove false with no block gives null, meaning no offer, and canMove true with no block
        // gives Allowed. canMove false with a non-blank sentence gives Blocked carrying that
        // sentence, while a blank or whitespace-only sentence throws. The last arm, reached only
        // by canMove true with any sentence, also throws.
        return (canMove, block) switch
        {
            (false, null) => null,
            (true, null) => TechDebtMoveOffer.Allowed,
            (false, { } sentence) when !string.IsNullOrWhiteSpace(sentence) => TechDebtMoveOffer.Blocked(sentence),
            (false, not null) => throw o.Illegal("`moveToTechDebtBlock` is Core's sentence, never blank."),
            _ => throw o.Illegal("a card carries `canMoveToTechDebt` or `moveToTechDebtBlock`, never both."),
        };
    }

    private static TaskRunsOn ReadRunsOn(AgentWireObject o) =>
        new() { Id = o.String("id"), Name = o.String("name") };

    private static void WriteRunsOn(Utf8JsonWriter w, TaskRunsOn runsOn)
    {
        w.WriteStartObject();
        w.WriteString("id", runsOn.Id);
        w.WriteString("name", runsOn.Name);
        w.WriteEndObject();
    }

    /// <summary>
    /// Wraps WriteCardFields in braces; this is used wherever a plain card stands alone, as in
    /// lanes and the tech-debt drawer.
    /// </summary>
    private static void WriteCard(Utf8JsonWriter w, AgentCard card)
    {
        w.WriteStartObject();
        WriteCardFields(w, card);
        w.WriteEndObject();
    }

    // The card's fields without its braces — the done card writes its evidence beside them.
    private static void WriteCardFields(Utf8JsonWriter w, AgentCard card)
    {
        w.WriteString("id", card.Id);
        w.WriteString("title", card.Title);
        AgentWireWriter.Date(w, "lastReportAt", card.LastReportAt);
        w.WriteString("lastReportText", card.LastReportText);
        AgentWireWriter.Object(w, "chatLine", card.ChatLine, WriteChatLine);
        AgentWireWriter.Object(w, "state", card.State, WriteState);
        AgentWireWriter.OptionalString(w, "taggedCaption", card.TaggedCaption);
        AgentWireWriter.OptionalObject(w, "after", card.After,
            (a, after) => { a.WriteStartObject(); a.WriteString("title", after.Title); a.WriteNumber("more", after.More); a.WriteEndObject(); });
        AgentWireWriter.OptionalString(w, "phaseCount", card.PhaseCount);
        w.WriteString("spoken", card.Spoken);
        AgentWireWriter.OptionalString(w, "taskKind", card.TaskKind);
        AgentWireWriter.OptionalString(w, "taskKindGlyph", card.TaskKindGlyph);
        AgentWireWriter.OptionalString(w, "taskKindLabel", card.TaskKindLabel);
        AgentWireWriter.OptionalString(w, "taskKindTitle", card.TaskKindTitle);
        AgentWireWriter.OptionalObject(w, "runsOn", card.RunsOn, WriteRunsOn);
        AgentWireWriter.OptionalString(w, "splitFrom", card.SplitFrom);
        AgentWireWriter.OptionalBool(w, "techDebt", card.TechDebt);
        AgentWireWriter.OptionalObject(w, "reportedMachine", card.ReportedMachine,
            (b, machine) => { b.WriteStartObject(); WriteReportedMachineFields(b, machine); b.WriteEndObject(); });
        // The offer is spread back over the two flat keys ReadMoveOffer reads. With no offer,
        // CanMove falls back to false and Block to null.
        AgentWireWriter.TrueOrAbsent(w, "canMoveToTechDebt", card.MoveToTechDebt?.CanMove ?? false);
        AgentWireWriter.OptionalString(w, "moveToTechDebtBlock", card.MoveToTechDebt?.Block);
    }

    /// <summary>
    /// A done card is one flat object: ReadCard reads the card's keys, and evidence is read from
    /// the same object beside them.
    /// </summary>
    private static AgentDoneCard ReadDoneCard(AgentWireObject o) =>
        new(ReadCard(o), o.Object("evidence", ReadEvidence));

    /// <summary>
    /// Writes the card's keys and its evidence inside one pair of braces, which is why
    /// WriteCardFields leaves the braces to its caller.
    /// </summary>
    private static void WriteDoneCard(Utf8JsonWriter w, AgentDoneCard card)
    {
        w.WriteStartObject();
        WriteCardFields(w, card.Card);
        AgentWireWriter.Object(w, "evidence", card.Evidence, WriteEvidence);
        w.WriteEndObject();
    }

    /// <summary>
    /// Evidence is either reported, with a shown text, a count of more and a spoken line, or none,
    /// carrying only a text.
    /// </summary>
    private static AgentEvidence ReadEvidence(AgentWireObject o) =>
        o.Sum<AgentEvidence>(
        [
            ("reported", c => new AgentEvidence.Reported(c.String("shown"), c.Int("more"), c.String("spoken"))),
            ("none", c => new AgentEvidence.None(c.String("text")))
        ]);

    /// <summary>
    /// The none case goes through KindAndString because its single field is its text.
    /// </summary>
    private static void WriteEvidence(Utf8JsonWriter w, AgentEvidence evidence)
    {
        w.WriteStartObject();
        evidence.Match<object?>(
            reported =>
            {
                AgentWireWriter.Kind(w, "reported");
                w.WriteString("shown", reported.Shown);
                w.WriteNumber("more", reported.More);
                w.WriteString("spoken", reported.Spoken);
                return null;
            },
            text => KindAndString(w, "none", "text", text));
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes a kind tag and one string field, the shape of most single-text cases in this file. It
    /// returns null to fit a Match branch.
    /// </summary>
    private static object? KindAndString(Utf8JsonWriter w, string kind, string key, string value)
    {
        AgentWireWriter.Kind(w, kind);
        w.WriteString(key, value);
        return null;
    }

    /// <summary>
    /// name is a union of reported text or unreported detail text. app is a three-case union whose
    /// none case carries no fields.
    /// </summary>
    private static AgentChatLine ReadChatLine(AgentWireObject o) =>
        new(
            o.Enum<AgentProvider>("provider"),
            o.String("providerTitle"),
            o.Object("name", name => name.Sum<AgentChatName>(
            [
                ("reported", c => new AgentChatName.Reported(c.String("text"))),
                ("unreported", c => new AgentChatName.Unreported(c.String("detailText")))
            ])),
            o.Object("app", app => app.Sum<AgentChatApp>(
            [
                ("none", _ => new AgentChatApp.None()),
                ("detailOnly", c => new AgentChatApp.DetailOnly(c.String("text"))),
                ("both", c => new AgentChatApp.Both(c.String("text")))
            ])),
            o.String("spoken"),
            o.String("tooltip"));

    private static void WriteChatLine(Utf8JsonWriter w, AgentChatLine line)
    {
        w.WriteStartObject();
        AgentWireWriter.Enum(w, "provider", line.Provider);
        w.WriteString("providerTitle", line.ProviderTitle);
        AgentWireWriter.Object(w, "name", line.Name, (b, name) =>
        {
            b.WriteStartObject();
            name.Match<object?>(
                text => KindAndString(b, "reported", "text", text),
                detailText => KindAndString(b, "unreported", "detailText", detailText));
            b.WriteEndObject();
        });
        AgentWireWriter.Object(w, "app", line.App, (c, app) =>
        {
            c.WriteStartObject();
            // The none branch of app takes no argument, so it writes only the kind, which
            // ReadChatLine turns into AgentChatApp.None without reading any other key.
            app.Match<object?>(
                () => { AgentWireWriter.Kind(c, "none"); return null; },
                text => KindAndString(c, "detailOnly", "text", text),
                text => KindAndString(c, "both", "text", text));
            c.WriteEndObject();
        });
        w.WriteString("spoken", line.Spoken);
        w.WriteString("tooltip", line.Tooltip);
        w.WriteEndObject();
    }

    /// <summary>
    /// glyph and tone are enums and word is required, while heading and referent may be absent.
    /// </summary>
    private static AgentState ReadState(AgentWireObject o) =>
        new(
            o.Enum<AgentStateGlyph>("glyph"),
            o.String("word"),
            o.OptionalString("heading"),
            o.OptionalString("referent"),
            o.Enum<AgentTone>("tone"));

    private static void WriteState(Utf8JsonWriter w, AgentState state)
    {
        w.WriteStartObject();
        AgentWireWriter.Enum(w, "glyph", state.Glyph);
        w.WriteString("word", state.Word);
        AgentWireWriter.OptionalString(w, "heading", state.Heading);
        AgentWireWriter.OptionalString(w, "referent", state.Referent);
        AgentWireWriter.Enum(w, "tone", state.Tone);
        w.WriteEndObject();
    }

    // ---- The selection and its detail ------------------------------------------------------------------

    private static AgentSelection ReadSelection(AgentWireObject o) =>
        new(o.String("taskID"), o.Object("detail", ReadDetail));

    /// <summary>
    /// Written as taskID plus the nested detail object, the shape ReadSelection reads.
    /// </summary>
    private static void WriteSelection(Utf8JsonWriter w, AgentSelection selection)
    {
        w.WriteStartObject();
        w.WriteString("taskID", selection.TaskId);
        AgentWireWriter.Object(w, "detail", selection.Detail, WriteDetail);
        w.WriteEndObject();
    }

    /// <summary>
    /// Every field is read first and the pair rule is checked afterwards, so a field error anywhere
    /// in the detail is raised before the stop-versus-reopen conflict.
    /// </summary>
    private static AgentTaskDetail ReadDetail(AgentWireObject o)
    {
        var summary = o.OptionalString("summary");
        var reopenLine = o.OptionalObject("reopenLine", line => new AgentReopenLine(line.String("text"), line.OptionalString("note")));
        var stateSlot = o.Object("stateSlot", ReadStateSlot);
        var stop = o.OptionalObject("stop", ReadStop);
        var waitingOn = o.OptionalObject("waitingOn", ReadLink);
        var sections = o.List("sections", ReadSection);
        var footer = o.Object("footer", f => new AgentFooter(f.String("text"), f.String("tooltip")));
        // A stop offer and a reopen offer cannot both be present. If stop was read and
        // AgentTaskDetail.OffersReopen says the state slot offers reopen, the detail is refused. A
        // missing stop, or a slot that does not offer reopen, passes.
        return stop is not null && AgentTaskDetail.OffersReopen(stateSlot)
            ? throw o.Illegal("a stop offer never sits beside a reopen offer (Stale and Done cannot both hold).")
            : new AgentTaskDetail(summary, reopenLine, stateSlot, stop, waitingOn, sections, footer);
    }

    /// <summary>
    /// Keys mirror ReadDetail. reopenLine and footer are small inline objects written in place
    /// rather than through named helpers.
    /// </summary>
    private static void WriteDetail(Utf8JsonWriter w, AgentTaskDetail detail)
    {
        w.WriteStartObject();
        AgentWireWriter.OptionalString(w, "summary", detail.Summary);
        AgentWireWriter.OptionalObject(w, "reopenLine", detail.ReopenLine,
            (a, line) => { a.WriteStartObject(); a.WriteString("text", line.Text); AgentWireWriter.OptionalString(a, "note", line.Note); a.WriteEndObject(); });
        AgentWireWriter.Object(w, "stateSlot", detail.StateSlot, WriteStateSlot);
        AgentWireWriter.OptionalObject(w, "stop", detail.Stop, WriteStop);
        AgentWireWriter.OptionalObject(w, "waitingOn", detail.WaitingOn, WriteLink);
        AgentWireWriter.List(w, "sections", detail.Sections, WriteSection);
        AgentWireWriter.Object(w, "footer", detail.Footer, (b, footer) => { b.WriteStartObject(); b.WriteString("text", footer.Text); b.WriteString("tooltip", footer.Tooltip); b.WriteEndObject(); });
        w.WriteEndObject();
    }

    /// <summary>
    /// The state slot is one of three cases. reopen carries a note and the reopen action's button
    /// and confirm texts plus noteLimit; note carries a plain text; none carries nothing.
    /// </summary>
    private static AgentStateSlot ReadStateSlot(AgentWireObject o) =>
        o.Sum<AgentStateSlot>(
        [
            ("reopen", c => new AgentStateSlot.Reopen(c.String("note"), c.Object("reopen", reopen =>
                new AgentReopenAction(
                    reopen.String("button"),
                    reopen.String("confirmTitle"),
                    reopen.String("confirmBody"),
                    reopen.String("notePlaceholder"),
                    reopen.String("confirmButton"),
                    reopen.Int("noteLimit"))))),
            ("note", c => new AgentStateSlot.Note(c.String("text"))),
            ("none", _ => new AgentStateSlot.None())
        ]);

    /// <summary>
    /// Match lambdas run reopen, note, none, and the none branch takes no argument. The reopen case
    /// writes DoneNote under the key note, which ReadStateSlot reads into the same place.
    /// </summary>
    private static void WriteStateSlot(Utf8JsonWriter w, AgentStateSlot slot)
    {
        w.WriteStartObject();
        slot.Match<object?>(
            reopen =>
            {
                AgentWireWriter.Kind(w, "reopen");
                w.WriteString("note", reopen.DoneNote);
                AgentWireWriter.Object(w, "reopen", reopen.Action, (a, action) =>
                {
                    a.WriteStartObject();
                    a.WriteString("button", action.Button);
                    a.WriteString("confirmTitle", action.ConfirmTitle);
                    a.WriteString("confirmBody", action.ConfirmBody);
                    a.WriteString("notePlaceholder", action.NotePlaceholder);
                    a.WriteString("confirmButton", action.ConfirmButton);
                    a.WriteNumber("noteLimit", action.NoteLimit);
                    a.WriteEndObject();
                });
                return null;
            },
            text => KindAndString(w, "note", "text", text),
            () => { AgentWireWriter.Kind(w, "none"); return null; });
        w.WriteEndObject();
    }

    /// <summary>
    /// attemptID must be a UUID as judged by CollectiveCardConverter.IsUuid. Unlike the other
    /// checks here, this throws an AgentWireException with MalformedPayload directly, with a path
    /// ending in .attemptID so the error names the field.
    /// </summary>
    private static AgentStopAction ReadStop(AgentWireObject o)
    {
        var attemptId = o.String("attemptID");
        return !CollectiveCardConverter.IsUuid(attemptId)
            ? throw new AgentWireException(AgentWireDefect.MalformedPayload, o.Path + ".attemptID", $"\"{attemptId}\" is not a UUID.")
            : new AgentStopAction(
                attemptId,
                o.String("row"),
                o.String("button"),
                o.String("confirmTitle"),
                o.String("confirmBody"),
                o.String("confirmButton"));
    }

    /// <summary>
    /// Writes the attempt ID as held; in this file the UUID rule is checked on read.
    /// </summary>
    private static void WriteStop(Utf8JsonWriter w, AgentStopAction stop)
    {
        w.WriteStartObject();
        w.WriteString("attemptID", stop.AttemptId);
        w.WriteString("row", stop.Row);
        w.WriteString("button", stop.Button);
        w.WriteString("confirmTitle", stop.ConfirmTitle);
        w.WriteString("confirmBody", stop.ConfirmBody);
        w.WriteString("confirmButton", stop.ConfirmButton);
        w.WriteEndObject();
    }

    /// <summary>
    /// A linked task is either visible, with its id, title, board, status, done flag and spoken
    /// line, or hidden with only a display title. ReadSection reuses this reader for after and
    /// neededBy links.
    /// </summary>
    private static AgentTaskLink ReadLink(AgentWireObject o) =>
        o.Sum<AgentTaskLink>(
        [
            ("visible", c => new AgentTaskLink.Visible(
                c.String("id"),
                c.String("title"),
                c.Enum<AgentTaskBoard>("board"),
                c.String("status"),
                c.Bool("isDone"),
                c.String("spoken"))),
            ("hidden", c => new AgentTaskLink.Hidden(c.String("displayTitle")))
        ]);

    private static void WriteLink(Utf8JsonWriter w, AgentTaskLink link)
    {
        w.WriteStartObject();
        link.Match<object?>(
            visible =>
            {
                AgentWireWriter.Kind(w, "visible");
                w.WriteString("id", visible.Id);
                w.WriteString("title", visible.Title);
                AgentWireWriter.Enum(w, "board", visible.Board);
                w.WriteString("status", visible.Status);
                w.WriteBoolean("isDone", visible.IsDone);
                w.WriteString("spoken", visible.Spoken);
                return null;
            },
            displayTitle => KindAndString(w, "hidden", "displayTitle", displayTitle));
        w.WriteEndObject();
    }

    /// <summary>
    /// There are twelve section kinds, each with its own fields. Several nest further unions read
    /// by kind: a request's action (headsUp or unavailable), a blocked section's mentions (task or
    /// text) and an output's target (web or unavailable). The nested lambdas reuse the name c, each
    /// referring to its nearest object.
    /// </summary>
    private static AgentDetailSection ReadSection(AgentWireObject o) =>
        o.Sum<AgentDetailSection>(
        [
            ("tagged", c => new AgentDetailSection.Tagged(c.List("rows", row =>
                new AgentTagRow(row.String("sourceTaskID"), row.String("sourceTitle"), row.String("sentence"), row.String("spoken"))))),
            ("requests", c => new AgentDetailSection.Requests(c.List("requests", request =>
                new AgentRequest(
                    request.String("id"),
                    request.String("prompt"),
                    request.Object("action", a => a.Sum<AgentRequestAction>([
                        ("headsUp", c => new AgentRequestAction.HeadsUp(c.String("rowID"))),
                        ("unavailable", c => new AgentRequestAction.Unavailable(c.String("reason")))]))) ))),
            ("blocked", c => new AgentDetailSection.Blocked(
                c.String("caption"),
                c.OptionalDate("sinceAt"),
                c.OptionalString("waitingOnPerson"),
                c.OptionalString("reason"),
                c.List("mentions", mention => mention.Sum<AgentMention>([
                    ("task", c => new AgentMention.Task(c.OptionalString("caption"), c.String("id"), c.String("title"), c.String("spoken"))),
                    ("text", c => new AgentMention.Text(c.String("text")))])))),
            ("result", c => new AgentDetailSection.Result(c.String("text"))),
            ("latestProgress", c => new AgentDetailSection.LatestProgress(
                c.String("text"),
                c.OptionalObject("phase", phase => new AgentProgressPhase(phase.String("caption"), phase.Enum<AgentCheckpointStatus>("status"))))),
            ("phases", c => new AgentDetailSection.Phases(c.List("rows", row =>
                new AgentPhaseRow(row.String("title"), row.Enum<AgentCheckpointStatus>("status"), row.OptionalString("visibleStatusTitle"), row.String("spoken"))))),
            ("after", c => new AgentDetailSection.After(c.List("links", ReadLink))),
            ("neededBy", c => new AgentDetailSection.NeededBy(c.List("links", ReadLink))),
            ("outputs", c => new AgentDetailSection.Outputs(c.List("outputs", output => new AgentOutput(
                output.String("title"),
                output.String("kindTitle"),
                output.Object("target", target => target.Sum<AgentOutputTarget>([
                    ("web", c => new AgentOutputTarget.Web(c.String("url"))),
                    ("unavailable", c => new AgentOutputTarget.Unavailable(c.String("note")))])))))),
            ("noOutputs", c => new AgentDetailSection.NoOutputs(c.String("text"))),
            ("assumptions", c => new AgentDetailSection.Assumptions(c.List("rows", row =>
                new AgentAssumptionRow(row.String("title"), row.String("line"))))),
            ("agentMessages", c => new AgentDetailSection.AgentMessages(c.List("rows", row =>
                new AgentMessageRow(row.String("heading"), row.String("prompt"), row.OptionalString("answer"), row.String("openTaskID")) )))
        ]);

    private static void WriteSection(Utf8JsonWriter w, AgentDetailSection section)
    {
        w.WriteStartObject();
        // The twelve lambdas follow the same order as the tags in ReadSection and must follow
        // AgentDetailSection.Match's parameter order. A branch swapped with another of the same
        // parameter type would still compile but write the wrong kind.
        section.Match<object?>(
            tagged => KindAndList(w, "tagged", "rows", tagged, (a, row) =>
            {
                a.WriteStartObject();
                a.WriteString("sourceTaskID", row.SourceTaskId);
                a.WriteString("sourceTitle", row.SourceTitle);
                a.WriteString("sentence", row.Sentence);
                a.WriteString("spoken", row.Spoken);
                a.WriteEndObject();
            }),
            requests => KindAndList(w, "requests", "requests", requests, (a, request) =>
            {
                a.WriteStartObject();
                a.WriteString("id", request.Id);
                a.WriteString("prompt", request.Prompt);
                AgentWireWriter.Object(a, "action", request.Action, (b, action) =>
                {
                    b.WriteStartObject();
                    action.Match<object?>(
                        id => KindAndString(b, "headsUp", "rowID", id),
                        reason => KindAndString(b, "unavailable", "reason", reason));
                    b.WriteEndObject();
                });
                a.WriteEndObject();
            }),
            blocked =>
            {
                // blocked is written inline because it mixes a caption, an optional date, optional
                // strings and a list of task-or-text mentions, which no shared helper covers.
                AgentWireWriter.Kind(w, "blocked");
                w.WriteString("caption", blocked.Caption);
                AgentWireWriter.OptionalDate(w, "sinceAt", blocked.SinceAt);
                AgentWireWriter.OptionalString(w, "waitingOnPerson", blocked.WaitingOnPerson);
                AgentWireWriter.OptionalString(w, "reason", blocked.Reason);
                AgentWireWriter.List(w, "mentions", blocked.Mentions, (a, mention) =>
                {
                    a.WriteStartObject();
                    mention.Match<object?>(
                        task =>
                        {
                            AgentWireWriter.Kind(a, "task");
                            AgentWireWriter.OptionalString(a, "caption", task.Caption);
                            a.WriteString("id", task.Id);
                            a.WriteString("title", task.Title);
                            a.WriteString("spoken", task.Spoken);
                            return null;
                        },
                        text => KindAndString(a, "text", "text", text));
                    a.WriteEndObject();
                });
                return null;
            },
            text => KindAndString(w, "result", "text", text),
            progress =>
            {
                // latestProgress writes its text, then its optional phase as a small object of
                // caption and status.
                AgentWireWriter.Kind(w, "latestProgress");
                w.WriteString("text", progress.Text);
                AgentWireWriter.OptionalObject(w, "phase", progress.Phase,
                    (a, phase) => { a.WriteStartObject(); a.WriteString("caption", phase.Caption); AgentWireWriter.Enum(a, "status", phase.Status); a.WriteEndObject(); });
                return null;
            },
            phases => KindAndList(w, "phases", "rows", phases, (a, row) =>
            {
                a.WriteStartObject();
                a.WriteString("title", row.Title);
                AgentWireWriter.Enum(a, "status", row.Status);
                AgentWireWriter.OptionalString(a, "visibleStatusTitle", row.VisibleStatusTitle);
                a.WriteString("spoken", row.Spoken);
                a.WriteEndObject();
            }),
            after => KindAndList(w, "after", "links", after, WriteLink),
            needed => KindAndList(w, "neededBy", "links", needed, WriteLink),
            outputs => KindAndList(w, "outputs", "outputs", outputs, (a, output) =>
            {
                a.WriteStartObject();
                a.WriteString("title", output.Title);
                a.WriteString("kindTitle", output.KindTitle);
                AgentWireWriter.Object(a, "target", output.Target, (b, target) =>
                {
                    b.WriteStartObject();
                    target.Match<object?>(
                        url => KindAndString(b, "web", "url", url),
                        note => KindAndString(b, "unavailable", "note", note));
                    b.WriteEndObject();
                });
                a.WriteEndObject();
            }),
            note => KindAndString(w, "noOutputs", "text", note),
            assumptions => KindAndList(w, "assumptions", "rows", assumptions, (a, row) =>
            {
                a.WriteStartObject();
                a.WriteString("title", row.Title);
                a.WriteString("line", row.Line);
                a.WriteEndObject();
            }),
            messages => KindAndList(w, "agentMessages", "rows", messages, (a, row) =>
            {
                a.WriteStartObject();
                a.WriteString("heading", row.Heading);
                a.WriteString("prompt", row.Prompt);
                AgentWireWriter.OptionalString(a, "answer", row.Answer);
                a.WriteString("openTaskID", row.OpenTaskId);
                a.WriteEndObject();
            }));
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes a kind tag and one list under the given key. The key often differs from the kind; for
    /// example, tagged keeps its list under rows.
    /// </summary>
    private static object? KindAndList<T>(Utf8JsonWriter w, string kind, string key, IReadOnlyList<T> items, Action<Utf8JsonWriter, T> write)
    {
        AgentWireWriter.Kind(w, kind);
        AgentWireWriter.List(w, key, items, write);
        return null;
    }

    // ---- The operation result --------------------------------------------------------------------------

    private static readonly (string Tag, Func<AgentWireObject, AgentStopOutcome> Read)[] StopOutcomes =
    [
        ("stopped", _ => new AgentStopOutcome.Stopped()),
        ("alreadyEnded", _ => new AgentStopOutcome.AlreadyEnded()),
        ("anotherAttempt", _ => new AgentStopOutcome.AnotherAttempt()),
        ("unconfirmed", _ => new AgentStopOutcome.Unconfirmed()),
        ("failed", c => new AgentStopOutcome.Failed(c.Enum<AgentOperationFailureReason>("reason")))
    ];

    /// <summary>
    /// Each table pairs an outcome kind with its reader. The same table serves ReadOutcome and the
    /// OutcomeKinds lookup, so a kind added to a table becomes known to both. Stop's table, just
    /// above, works the same way.
    /// </summary>
    private static readonly (string Tag, Func<AgentWireObject, AgentReopenOutcome> Read)[] ReopenOutcomes =
    [
        ("reopened", _ => new AgentReopenOutcome.Reopened()),
        ("noLongerDone", _ => new AgentReopenOutcome.NoLongerDone()),
        ("unconfirmed", _ => new AgentReopenOutcome.Unconfirmed()),
        ("failed", c => new AgentReopenOutcome.Failed(c.Enum<AgentOperationFailureReason>("reason")))
    ];

    /// <summary>
    /// handedOver and unconfirmed both carry the onAgentsBoard flag, read with TrueOrAbsent. Of the
    /// other enroll outcomes, only failed carries a field, its reason.
    /// </summary>
    private static readonly (string Tag, Func<AgentWireObject, AgentEnrollOutcome> Read)[] EnrollOutcomes =
    [
        ("handedOver", c => new AgentEnrollOutcome.HandedOver(c.TrueOrAbsent("onAgentsBoard"))),
        ("changed", _ => new AgentEnrollOutcome.Changed()),
        ("refused", _ => new AgentEnrollOutcome.Refused()),
        ("editNotSaved", _ => new AgentEnrollOutcome.EditNotSaved()),
        ("unconfirmed", c => new AgentEnrollOutcome.Unconfirmed(c.TrueOrAbsent("onAgentsBoard"))),
        ("failed", c => new AgentEnrollOutcome.Failed(c.Enum<AgentOperationFailureReason>("reason")))
    ];

    /// <summary>
    /// Shared by route and scope. Both operations accept the same outcomes and are read and written
    /// with the same code, differing only in the operation name used in errors.
    /// </summary>
    private static readonly (string Tag, Func<AgentWireObject, AgentMoveOutcome> Read)[] MoveOutcomes =
    [
        ("changed", _ => new AgentMoveOutcome.Changed()),
        ("notSent", _ => new AgentMoveOutcome.NotSent()),
        ("refused", _ => new AgentMoveOutcome.Refused()),
        ("changedSinceRead", _ => new AgentMoveOutcome.ChangedSinceRead()),
        ("unconfirmed", _ => new AgentMoveOutcome.Unconfirmed()),
        ("failed", c => new AgentMoveOutcome.Failed(c.Enum<AgentOperationFailureReason>("reason")))
    ];

    /// <summary>
    /// decided carries the release decision enum and failed carries its reason; every other release
    /// outcome has no fields.
    /// </summary>
    private static readonly (string Tag, Func<AgentWireObject, AgentReleaseOutcome> Read)[] ReleaseOutcomes =
    [
        ("decided", c => new AgentReleaseOutcome.Decided(c.Enum<AgentReleaseAnswer>("decision"))),
        ("alreadyClosed", _ => new AgentReleaseOutcome.AlreadyClosed()),
        ("notWaiting", _ => new AgentReleaseOutcome.NotWaiting()),
        ("locked", _ => new AgentReleaseOutcome.Locked()),
        ("changedSinceRead", _ => new AgentReleaseOutcome.ChangedSinceRead()),
        ("unconfirmed", _ => new AgentReleaseOutcome.Unconfirmed()),
        ("failed", c => new AgentReleaseOutcome.Failed(c.Enum<AgentOperationFailureReason>("reason")))
    ];

    // The outcome kinds each operation accepts.
    internal static readonly FrozenDictionary<string, FrozenSet<string>> OutcomeKinds = new Dictionary<string, FrozenSet<string>>
    {
        ["stop"] = StopOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
        ["reopen"] = ReopenOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
        ["enroll"] = EnrollOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
        ["route"] = MoveOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
        ["scope"] = MoveOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
        ["release"] = ReleaseOutcomes.Select(c => c.Tag).ToFrozenSet(StringComparer.Ordinal),
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The union of all tags across operations, which ReadOutcome uses to tell a kind that belongs
    /// to another operation from one no operation knows. Shared tags such as unconfirmed and failed
    /// appear once. Static fields initialise in textual order, so this must stay below
    /// OutcomeKinds, and OutcomeKinds below the five tables.
    /// </summary>
    internal static readonly FrozenSet<string> EveryOutcomeKind = OutcomeKinds.Values.SelectMany(kinds => kinds).ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// An operation result is the outcome union, keyed by the operation's kind with the outcome in
    /// a nested object, plus the message, presentation and control keys that follow it.
    /// </summary>
    public static AgentOperation ReadOperation(AgentWireObject o) =>
        new(
            o.Sum<AgentOperationOutcome>(
            [
                ("stop", c => new AgentOperationOutcome.Stop(c.Object("outcome", ReadStopOutcome))),
                ("reopen", c => new AgentOperationOutcome.Reopen(c.Object("outcome", ReadReopenOutcome))),
                ("enroll", c => new AgentOperationOutcome.Enroll(c.Object("outcome", ReadEnrollOutcome))),
                ("route", c => new AgentOperationOutcome.Route(c.Object("outcome", outcome => ReadMoveOutcome(outcome, "route")))),
                ("scope", c => new AgentOperationOutcome.Scope(c.Object("outcome", outcome => ReadMoveOutcome(outcome, "scope")))),
                ("release", c => new AgentOperationOutcome.Release(c.Object("outcome", ReadReleaseOutcome)))
            ]),
            o.String("message"),
            o.Enum<AgentOperationPresentation>("presentation"),
            o.Enum<AgentOperationControl>("control"));

    /// <remarks>
    /// An outcome kind that belongs to another operation is refused by name; a kind no operation
    /// knows is left to <see cref="AgentWireObject.Sum" />.
    /// </remarks>
    private static T ReadOutcome<T>(AgentWireObject o, string operation, ReadOnlySpan<(string Tag, Func<AgentWireObject, T> Read)> cases)
    {
        // Reads kind before calling Sum only to decide how a tag outside this operation's table is
        // reported.
        var kind = o.String("kind");
        // A tag in this operation's own table goes straight to Sum.
        foreach (var c in cases)
            if (string.Equals(c.Tag, kind, StringComparison.Ordinal))
                return o.Sum<T>(cases);
        // Otherwise, a tag that another operation accepts is refused by name, and a tag no
        // operation knows is passed to Sum. Example: a stop outcome of kind reopened gives "a
        // stop's outcome cannot be another operation's (reopened)." A stop outcome of kind
        // unconfirmed never reaches here, because stop's own table has it.
        return EveryOutcomeKind.Contains(kind)
            ? throw o.Illegal($"a {operation}'s outcome cannot be another operation's ({kind}).")
            : o.Sum<T>(cases);
    }

    /// <summary>
    /// The wrappers bind each table to its operation name; each array converts to ReadOnlySpan
    /// implicitly.
    /// </summary>
    private static AgentStopOutcome ReadStopOutcome(AgentWireObject o) => ReadOutcome<AgentStopOutcome>(o, "stop", StopOutcomes);

    private static AgentReopenOutcome ReadReopenOutcome(AgentWireObject o) => ReadOutcome<AgentReopenOutcome>(o, "reopen", ReopenOutcomes);

    private static AgentEnrollOutcome ReadEnrollOutcome(AgentWireObject o) => ReadOutcome<AgentEnrollOutcome>(o, "enroll", EnrollOutcomes);

    /// <summary>
    /// operation is route or scope, passed by the caller so that the error names the right one.
    /// </summary>
    private static AgentMoveOutcome ReadMoveOutcome(AgentWireObject o, string operation) => ReadOutcome<AgentMoveOutcome>(o, operation, MoveOutcomes);

    private static AgentReleaseOutcome ReadReleaseOutcome(AgentWireObject o) => ReadOutcome<AgentReleaseOutcome>(o, "release", ReleaseOutcomes);

    /// <summary>
    /// Writes the outcome branch first, then message, presentation and control. The Match lambdas
    /// go stop, reopen, enroll, route, scope, release, and each inner Match lists its cases in the
    /// same order as that operation's table.
    /// </summary>
    public static void WriteOperation(Utf8JsonWriter w, AgentOperation operation)
    {
        w.WriteStartObject();
        operation.Outcome.Match<object?>(
            stop => KindAndOutcome(w, "stop", stop, (b, outcome) => outcome.Match<object?>(
                () => KindOnly(b, "stopped"),
                () => KindOnly(b, "alreadyEnded"),
                () => KindOnly(b, "anotherAttempt"),
                () => KindOnly(b, "unconfirmed"),
                reason => Failed(b, reason))),
            reopen => KindAndOutcome(w, "reopen", reopen, (b, outcome) => outcome.Match<object?>(
                () => KindOnly(b, "reopened"),
                () => KindOnly(b, "noLongerDone"),
                () => KindOnly(b, "unconfirmed"),
                reason => Failed(b, reason))),
            enroll => KindAndOutcome(w, "enroll", enroll, (b, outcome) => outcome.Match<object?>(
                onAgentsBoard => OnAgentsBoard(b, "handedOver", onAgentsBoard),
                () => KindOnly(b, "changed"),
                () => KindOnly(b, "refused"),
                () => KindOnly(b, "editNotSaved"),
                onAgentsBoard => OnAgentsBoard(b, "unconfirmed", onAgentsBoard),
                reason => Failed(b, reason))),
            route => KindAndOutcome(w, "route", route, WriteMoveOutcome),
            scope => KindAndOutcome(w, "scope", scope, WriteMoveOutcome),
            release => KindAndOutcome(w, "release", release, (b, outcome) => outcome.Match<object?>(
                decision => { AgentWireWriter.Kind(b, "decided"); AgentWireWriter.Enum(b, "decision", decision); return null; },
                () => KindOnly(b, "alreadyClosed"),
                () => KindOnly(b, "notWaiting"),
                () => KindOnly(b, "locked"),
                () => KindOnly(b, "changedSinceRead"),
                () => KindOnly(b, "unconfirmed"),
                reason => Failed(b, reason))));
        w.WriteString("message", operation.Message);
        AgentWireWriter.Enum(w, "presentation", operation.Presentation);
        AgentWireWriter.Enum(w, "control", operation.Control);
        w.WriteEndObject();
    }

    /// <summary>
    /// Writes the operation's kind on the outer object and opens the nested outcome object, leaving
    /// its contents to writeFields, so the outcome writers never write their own braces.
    /// </summary>
    private static object? KindAndOutcome<TOutcome>(Utf8JsonWriter w, string kind, TOutcome outcome, Action<Utf8JsonWriter, TOutcome> writeFields)
    {
        AgentWireWriter.Kind(w, kind);
        AgentWireWriter.Object(w, "outcome", outcome, (b, shape) =>
        {
            b.WriteStartObject();
            writeFields(b, shape);
            b.WriteEndObject();
        });
        return null;
    }

    /// <summary>
    /// Shared by route and scope, like MoveOutcomes on the read side. It writes fields only, since
    /// KindAndOutcome supplies the braces.
    /// </summary>
    private static void WriteMoveOutcome(Utf8JsonWriter w, AgentMoveOutcome outcome)
    {
        outcome.Match<object?>(
            () => KindOnly(w, "changed"),
            () => KindOnly(w, "notSent"),
            () => KindOnly(w, "refused"),
            () => KindOnly(w, "changedSinceRead"),
            () => KindOnly(w, "unconfirmed"),
            reason => Failed(w, reason));
    }

    /// <summary>
    /// The handedOver and unconfirmed enroll outcomes share this shape: a kind and the
    /// onAgentsBoard flag, written through TrueOrAbsent to match the read side.
    /// </summary>
    private static object? OnAgentsBoard(Utf8JsonWriter w, string kind, bool onAgentsBoard)
    {
        AgentWireWriter.Kind(w, kind);
        AgentWireWriter.TrueOrAbsent(w, "onAgentsBoard", onAgentsBoard);
        return null;
    }

    /// <summary>
    /// For outcomes with no fields, where the kind alone identifies the case.
    /// </summary>
    private static object? KindOnly(Utf8JsonWriter w, string kind)
    {
        AgentWireWriter.Kind(w, kind);
        return null;
    }

    /// <summary>
    /// Each operation's failed outcome carries a reason enum, so this one helper writes it for all
    /// of them.
    /// </summary>
    private static object? Failed(Utf8JsonWriter w, AgentOperationFailureReason reason)
    {
        AgentWireWriter.Kind(w, "failed");
        AgentWireWriter.Enum(w, "reason", reason);
        return null;
    }
}
