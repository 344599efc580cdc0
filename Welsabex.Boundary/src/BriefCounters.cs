namespace Welsabex.Boundary;

/// <summary>
/// The revision the brief was rendered against: the fact log position and the stamp
/// laid on the brief's own documents at the same tick.
///
/// <para>
/// Both counters move together, so either one alone names the tick. They are carried
/// together because a consumer that fetches the two documents separately must be able
/// to tell whether the documents it fetched are the two the brief was built from.
/// </para>
/// </summary>
/// <param name="FactSequence">The fact log's highest sequence at the render.</param>
/// <param name="BriefRevision">The stamp laid on the brief's own documents at the same tick.</param>
public sealed record BriefCounters(long FactSequence, long BriefRevision);
