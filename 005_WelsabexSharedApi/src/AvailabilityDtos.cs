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
    [JsonStringEnumMemberName("unavailable")] Unavailable
}

[JsonConverter(typeof(JsonStringEnumConverter<AvailabilityMode>))]
public enum AvailabilityMode
{
    [JsonStringEnumMemberName("unavailable")] Unavailable,
    [JsonStringEnumMemberName("limited")] Limited
}
