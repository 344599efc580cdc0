namespace Welsabex.Boundary;

/// <summary>
/// What the view shows about one task. Every link was decided in
/// <see cref="AgentsBoundary"/> before this record is handed over -- the view
/// only ever sets href, never builds one, and never acts on anything but the
/// click it promised to act on.
/// </summary>
public sealed record AgentCard(
    string Id,
    string Title,
    DateTimeOffset LastReportAt,
    string LastReportText,
    AgentChatLine? ChatLine,
    AgentState State,
    string TaggedCaption,
    AgentAfterLine After,
    string PhaseCount,
    string Spoken,
    // Where THIS task happens. TaskKind is the sub-application key named in
    // todo.yaml (Architecture/Ubiquitous Language); its glyph/label (and, for an
    // unregistered key, the key itself + the registry URL) are decided HERE so the
    // view only ever sets href (Architecture/Anti Corruption Layer) -- a pill is
    // drawn only when TaskKind is set.
    string? TaskKind = null,
    string? TaskKindGlyph = null,
    string? TaskKindLabel = null,
    string? TaskKindTitle = null,
    // Which machines the task is allowed to run on, relayed verbatim from the
    // folder's todo.yaml host. Null when the host stanza isn't written.
    TaskRunsOn? RunsOn = null,
    // The parent task id, present once a planned task has been handed off.
    // The handed-off piece gets its OWN card; this link is the only trace of
    // where it came from. Relayed verbatim; null unless set.
    string? SplitFrom = null,
    // True when this task is parked in the dashboard-only Tech Debt lane. It
    // comes from the shared todo.yaml boundary, so the dashboard and the agent
    // skills agree on what is and is not ready work.
    bool? TechDebt = null,
    // Which machine reported, relayed for the board's per-machine chip.
    // Null when no machine provenance is present.
    AgentReportedMachine? ReportedMachine = null,
    // The offer to move this card into the Tech Debt lane; null when the card
    // offers no such move.
    TechDebtMoveOffer? MoveToTechDebt = null);

/// <summary>
/// Which machine a card was relayed from, for the board's machine chip.
/// Carried only when machine provenance is present, so the chip's existence is
/// itself the gate. ReportedName is the name the machine reported for itself.
/// </summary>
public sealed record AgentReportedMachine(string MachineId, string ReportedName);
