namespace Welsabex.Boundary;

using System.Text.Json.Serialization;

/// <summary>
/// One machine answering for a task.
///
/// <para>
/// A task is machine-scoped by naming (<c>Machine&lt;GUID&gt;</c> in the file
/// name): the root a task lives under decides where it is visible and therefore
/// where it runs. This record carries that same scope on the wire, so a
/// cross-machine answer never has to round-trip the discovered root to be told
/// apart from a local one — the caller resolves the agent, or no agent is
/// reached at all.
/// </para>
/// </summary>
/// <param name="Id">The GUID part of the <c>Machine&lt;GUID&gt;</c> naming.</param>
/// <param name="Name">The registry's human name for that machine.</param>
public sealed record TaskRunsOn
{
    /// <summary>The GUID half of the <c>Machine&lt;GUID&gt;</c> naming.</summary>
    [JsonPropertyName("id")]
    public required string Id { get; init; }

    /// <summary>The registry's human name for the machine.</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }
}
