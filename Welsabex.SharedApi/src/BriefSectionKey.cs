namespace Welsabex.SharedApi;

/// <summary>The Brief section keys.</summary>
public enum BriefSectionKey
{
    /// <summary>
    /// These are the read keys. They extend the writable BriefSectionName set with Sprint and
    /// TechDebt.
    /// </summary>
    Sprint,
    Decisions,
    Impact,
    About,
    HouseRules,
    Standards,
    Machines,
    TechDebt
}
