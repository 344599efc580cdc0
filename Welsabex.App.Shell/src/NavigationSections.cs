namespace Welsabex.App.Shell;

/// <summary>
/// The shell's ordered sidebar entries — the single owner of section metadata, glyph, routing tag, and every title and
/// line of prose rendered in the shell.
/// </summary>
public static class NavigationSections
{
    /// <summary>The Fluent icon font every <see cref="Glyph"/> code point is drawn from.</summary>
    public const string GlyphFontFamily = "Segoe Fluent Icons";

    /// <summary>The section shown when the shell first opens.</summary>
    public static NavigationSection Default => NavigationSection.Work;

    /// <summary>The section's sentence-case display name.</summary>
    /// <remarks>
    /// The sidebar item and the host pane's heading render this string, so a rename lands once and the two can never
    /// drift apart.
    /// </remarks>
    public static string Title(NavigationSection section) => section switch
    {
        NavigationSection.Work => "Tasks",
        NavigationSection.HeadsUp => "Heads Up",
        NavigationSection.Momentum => "Momentum",
        NavigationSection.Settings => "Settings",
    };

    /// <summary>The Fluent icon code point that stands for the section.</summary>
    public static string Glyph(NavigationSection section) => section switch
    {
        NavigationSection.Work => "\uECA5",
        NavigationSection.HeadsUp => "\uE7B8",
        NavigationSection.Momentum => "\uE95E",
        NavigationSection.Settings => "\uE713",
    };

    /// <summary>The host pane's one-sentence promise for the section.</summary>
    /// <remarks>
    /// Null only for Settings.
    /// </remarks>
    public static string? Description(NavigationSection section) => section switch
    {
        NavigationSection.Work =>
            "Tasks to do, waiting on, blocked, or ready to move again.",
        NavigationSection.HeadsUp =>
            "Decisions waiting on you before work can continue.",
        NavigationSection.Momentum =>
            "Track flow, blockers, team pressure, and assumption health over time.",
        NavigationSection.Settings => null,
    };

    /// <summary>
    /// The value a navigation item carries so a selection event can be traced back to its section.
    /// </summary>
    public static string Tag(NavigationSection section) => section switch
    {
        NavigationSection.Work => "work",
        NavigationSection.HeadsUp => "headsUp",
        NavigationSection.Momentum => "momentum",
        NavigationSection.Settings => "settings",
    };

    /// <summary>The section a routing <paramref name="tag"/> names, or <see langword="null"/> when it names none.</summary>
    public static NavigationSection? FromTag(string tag) => tag switch
    {
        "work" => NavigationSection.Work,
        "headsUp" => NavigationSection.HeadsUp,
        "momentum" => NavigationSection.Momentum,
        "settings" => NavigationSection.Settings,
        _ => null,
    };

    /// <summary>The ordered sidebar entries.</summary>
    public static IReadOnlyList<NavigationSection> Sidebar { get; } =
    [
        NavigationSection.Work,
        NavigationSection.HeadsUp,
        NavigationSection.Momentum,
        NavigationSection.Settings,
    ];
}
