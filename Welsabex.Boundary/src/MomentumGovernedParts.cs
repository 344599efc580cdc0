using System.Text.Json.Serialization;

namespace Welsabex.Boundary;

/// <summary>Whether the governed report may be read, and why not when it may not.</summary>
[JsonConverter(typeof(WireEnumConverter<MomentumAvailability>))]
public enum MomentumAvailability
{
    Unknown,
    [WireName("available")] Available,
    [WireName("cautiousDescription")] CautiousDescription,
    [WireName("noSignals")] NoSignals,
    [WireName("notApplicable")] NotApplicable,
    [WireName("checking")] Checking,
    [WireName("pending")] Pending,
    [WireName("loaded")] Loaded,
    [WireName("failed")] Failed,
    [WireName("forbidden")] Forbidden,
    [WireName("unauthorized")] Unauthorized,
    [WireName("rejected")] Rejected,
    [WireName("identityNeedsRepair")] IdentityNeedsRepair,
    [WireName("transportFailed")] TransportFailed,
    [WireName("protocolFailed")] ProtocolFailed,
    [WireName("serverFailed")] ServerFailed,
    [WireName("serviceUnavailable")] ServiceUnavailable,
    [WireName("unavailable")] Unavailable,
}

public static class MomentumAvailabilityRules
{
    /// <summary>A value this build has no word for reads as <see cref="MomentumAvailability.Unavailable"/>.</summary>
    public static MomentumAvailability Normalize(MomentumAvailability availability) =>
        availability is MomentumAvailability.Unknown || !Enum.IsDefined(availability)
            ? MomentumAvailability.Unavailable
            : availability;

    /// <summary>Only an available report, or one described cautiously, shows rows.</summary>
    public static bool ExposesRows(MomentumAvailability availability) =>
        Normalize(availability) is MomentumAvailability.Available or MomentumAvailability.CautiousDescription;
}

/// <summary>What a shared momentum read learned when it fetched the team's signals.</summary>
[JsonConverter(typeof(WireEnumConverter<MomentumFetchOutcome>))]
public enum MomentumFetchOutcome
{
    Unknown,
    [WireName("failure")] Failure,
    [WireName("notApplicable")] NotApplicable,
    [WireName("permanentFailure")] PermanentFailure,
    [WireName("transportFailed")] TransportFailed,
    [WireName("protocolFailed")] ProtocolFailed,
    [WireName("serverFailed")] ServerFailed,
}

/// <summary>Whose momentum a read speaks for: the local person alone, or a shared project.</summary>
[JsonConverter(typeof(WireEnumConverter<MomentumAuthorityMode>))]
public enum MomentumAuthorityMode
{
    Unknown,
    [WireName("localPersonal")] LocalPersonal,
    [WireName("shared")] Shared,
}

[JsonConverter(typeof(WireEnumConverter<MomentumGovernedListKind>))]
public enum MomentumGovernedListKind
{
    Unknown,
    [WireName("rows")] Rows,
    [WireName("empty")] Empty,
    [WireName("notice")] Notice,
}

[JsonConverter(typeof(WireEnumConverter<MomentumGovernedTeamKind>))]
public enum MomentumGovernedTeamKind
{
    Unknown,
    [WireName("denial")] Denial,
    [WireName("rows")] Rows,
}

/// <summary>One task tab of the governed report: its heading and its list.</summary>
public sealed record MomentumGovernedTaskSection
{
    [JsonPropertyName("detail")] public string Detail { get; init; } = string.Empty;
    [JsonPropertyName("list")] public MomentumGovernedTaskList List { get; init; } = new();
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}

/// <summary>Rows, or the notice shown instead of them.</summary>
public sealed record MomentumGovernedTaskList
{
    [JsonPropertyName("footnote")] public string? Footnote { get; init; }
    [JsonPropertyName("kind")] public MomentumGovernedListKind Kind { get; init; }
    [JsonPropertyName("notice")] public MomentumGovernedNotice? Notice { get; init; }
    [JsonPropertyName("rows")] public IReadOnlyList<MomentumGovernedTaskRow> Rows { get; init; } = [];
}

public sealed record MomentumGovernedTaskRow
{
    [JsonPropertyName("accessibilityLabel")] public string AccessibilityLabel { get; init; } = string.Empty;
    [JsonPropertyName("bandLabel")] public string? BandLabel { get; init; }
    [JsonPropertyName("bandTone")] public SignalTone? BandTone { get; init; }
    [JsonPropertyName("canOpen")] public bool CanOpen { get; init; }
    [JsonPropertyName("detail")] public string Detail { get; init; } = string.Empty;
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("isPlaceholder")] public bool IsPlaceholder { get; init; }
    [JsonPropertyName("ownerLine")] public string OwnerLine { get; init; } = string.Empty;
    [JsonPropertyName("tags")] public IReadOnlyList<string> Tags { get; init; } = [];
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    [JsonPropertyName("waitingLabel")] public string WaitingLabel { get; init; } = string.Empty;
}

/// <summary>One person's row on the team-pressure tab. Absent lists stay null so a bad row is seen.</summary>
public sealed record MomentumGovernedTeamRow
{
    [JsonPropertyName("accessibilityLabel")] public string AccessibilityLabel { get; init; } = string.Empty;
    [JsonPropertyName("bandLabel")] public string BandLabel { get; init; } = string.Empty;
    [JsonPropertyName("bandTone")] public SignalTone BandTone { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("tags")] public IReadOnlyList<string>? Tags { get; init; }
    [JsonPropertyName("trendLabel")] public string TrendLabel { get; init; } = string.Empty;
}

/// <summary>A surface the report keeps closed, and why.</summary>
public sealed record MomentumGovernedGatedSurface
{
    [JsonPropertyName("detail")] public string Detail { get; init; } = string.Empty;
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
}
