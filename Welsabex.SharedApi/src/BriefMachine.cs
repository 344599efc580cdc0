namespace Welsabex.SharedApi;

/// <summary>
/// A machine that can spawn an agent.
/// </summary>
public sealed record BriefMachine(Guid? Id, string Name, string Os, string Can);
