using Welsabex.App;
using Welsabex.App.Shell;
using Welsabex.Boundary;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Welsabex.App.Agents;

// The one translator from agent ink roles to theme keys. Agent colours are
// derived from the palette, never authored: ink comes from the theme's ink,
// fills are composed over the canvas, and the warning/critical/info/positive
// keys keep their semantic meaning.
internal sealed class AgentBoardInk
{
    /// <summary>
    /// Opaque white, the same in every theme, used for the rim and for ink on chosen fills.
    /// </summary>
    private const uint White = 0xFFFFFFFF;

    private readonly Dictionary<AgentInkRole, Brush> _brushes = new();

    internal AgentBoardInk()
    {
        var ink = Argb("WelsabexInk");
        var canvas = Argb("WelsabexCanvas");
        var quiet = Argb("WelsabexQuiet");
        var accent = Argb("WelsabexAccent");
        // Every AgentInkRole needs an entry here. The loop below indexes by each enum value, so a
        // missing role throws KeyNotFoundException at construction.
        var over = new Dictionary<AgentInkRole, uint>
        {
            [AgentInkRole.Ink] = ink,
            [AgentInkRole.Soft] = Argb("WelsabexInkSoft"),
            [AgentInkRole.Lane] = AgentBoardChrome.LaneInkOf(ink),
            [AgentInkRole.Accent] = accent,
            [AgentInkRole.Warning] = Argb("WelsabexWarning"),
            [AgentInkRole.Critical] = Argb("WelsabexCritical"),
            [AgentInkRole.Info] = Argb("WelsabexInfo"),
            [AgentInkRole.Positive] = Argb("WelsabexPositive"),
            [AgentInkRole.Card] = AgentBoardChrome.Over(quiet, canvas),
            [AgentInkRole.Banner] = canvas,
            [AgentInkRole.LaneFill] = AgentBoardChrome.WithOpacity(quiet, AgentBoardChrome.LaneFillOpacity),
            [AgentInkRole.Rim] = AgentBoardChrome.WithOpacity(White, 0.16),
            [AgentInkRole.CardRing] = AgentBoardChrome.WithOpacity(ink, 0.10),
            [AgentInkRole.Selection] = accent,
            [AgentInkRole.Track] = AgentBoardChrome.Over(AgentBoardChrome.WithOpacity(ink, 0.08), canvas),
            [AgentInkRole.Chosen] = accent,
            [AgentInkRole.OnChosen] = White,
            [AgentInkRole.Placeholder] = AgentBoardChrome.WithOpacity(ink, 0.08),
            [AgentInkRole.PlaceholderSoft] = AgentBoardChrome.WithOpacity(ink, 0.06),
            [AgentInkRole.Disc] = Argb("WelsabexInset"),
            [AgentInkRole.ChipWash] = AgentBoardChrome.WithOpacity(Argb("WelsabexAccentWash"), 0.9),
            [AgentInkRole.Disabled] = Argb("WelsabexInkFaint"),
        };

        // Brushes are built once here, so a theme change after construction is not reflected in
        // this instance.
        foreach (var role in Enum.GetValues<AgentInkRole>())
        {
            _brushes[role] = new SolidColorBrush(Color(over[role]));
        }
    }

    internal Brush this[AgentInkRole role] => _brushes[role];

    // A tone's ink; any tone without its own role reads as plain ink.
    internal Brush For(AgentTone tone) => this[tone switch
    {
        AgentTone.Attention => AgentInkRole.Warning,
        AgentTone.Problem => AgentInkRole.Critical,
        AgentTone.Information => AgentInkRole.Info,
        AgentTone.Accent => AgentInkRole.Accent,
        AgentTone.Subdued => AgentInkRole.Soft,
        AgentTone.Live => AgentInkRole.Positive,
        _ => AgentInkRole.Ink,
    }];

    private static uint Argb(string key)
    {
        // A key the bundled theme lacks is a build failure, not something to
        // catch; the message says which key broke.
        if (Palette.Brush(key) is not SolidColorBrush brush)
        {
            throw new InvalidOperationException($"Palette key \"{key}\" is not a solid colour.");
        }

        var color = brush.Color;
        // Packs as 0xAARRGGBB, e.g. A 0xFF, R 0x12, G 0x34, B 0x56 gives 0xFF123456. A promotes to
        // int, so an A of 0x80 or more reaches the sign bit; the uint cast keeps the same bits.
        // The brush's Opacity goes to WithOpacity along with the colour.
        return AgentBoardChrome.WithOpacity(
            (uint)(color.A << 24 | color.R << 16 | color.G << 8 | color.B),
            brush.Opacity);
    }

    /// <summary>
    /// Reverses the packing. Each byte cast keeps the low eight bits, so 0xFF123456 gives A 0xFF, R
    /// 0x12, G 0x34, B 0x56.
    /// </summary>
    private static Color Color(uint argb) => Windows.UI.Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
}
