namespace Welsabex.App.Shell;

/// <summary>
/// One machine's footprint on the TopBar, carrying the machine's name and
/// where its workers stand. The label is computed from the counts — the
/// three buckets (working / quiet / waiting) — so the shell describes the
/// machine without reading its minds.
/// </summary>
public sealed record MachineChip(
    string Name,
    int Working,
    int Quiet,
    int Waiting,
    bool IsConfirmed)
{
    /// <summary>
    /// Computed on every read, so a copy made with new counts gets a matching label.
    /// </summary>
    public string Label => BoardWords.MachineChip(Name, Working, Quiet, Waiting, IsConfirmed);
}
