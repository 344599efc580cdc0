namespace Welsabex.SharedApi;

/// <summary>
/// The authoritative plan a company registry row carries.
/// </summary>
public enum WelsabexPlan
{
    /// <summary>
    /// Free is the zero value, so a default plan reads as Free.
    /// </summary>
    Free,
    Team
}
