using System.Text.Json.Serialization;

namespace Welsabex.SharedApi;

/// <summary>Why the owner is away while tasks could run.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<AvailabilityKind>))]
public enum AvailabilityKind
{
    /// <summary>
    /// The JSON strings are the wire contract. Members can be renamed, but the strings cannot.
    /// </summary>
    [JsonStringEnumMemberName("holiday")] Holiday,
    [JsonStringEnumMemberName("conference")] Conference,
    [JsonStringEnumMemberName("work_travel")] WorkTravel,
    [JsonStringEnumMemberName("unavailable")] Unavailable,
    [JsonStringEnumMemberName("parental")] Parental
}

[JsonConverter(typeof(JsonStringEnumConverter<AvailabilityMode>))]
public enum AvailabilityMode
{
    [JsonStringEnumMemberName("unavailable")] Unavailable,
    [JsonStringEnumMemberName("limited")] Limited
}

/// <summary>One of the signed-in person's own declarations: away from the first day to the last.</summary>
public sealed record AvailabilityDeclaration(Guid Id, AvailabilityKind Kind, AvailabilityMode Availability, DateOnly StartsOn, DateOnly EndsOn);

/// <summary>A workspace member's declaration, as the workspace's list shows it.</summary>
public sealed record AvailabilityEntry(Guid UserId, string? DisplayName, AvailabilityKind Kind, AvailabilityMode Availability, DateOnly StartsOn, DateOnly EndsOn);

/// <summary>What a save sends: the kind, the availability, and the first and last day away.</summary>
public sealed record AvailabilityRequest(AvailabilityKind Kind, AvailabilityMode Availability, DateOnly StartsOn, DateOnly EndsOn);
