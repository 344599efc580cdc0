using Welsabex.Boundary;
using System.Text.Json;

namespace Welsabex.App.Shell;

// **DELIBERATELY UPGRADEABLE**: `Day` is a deliberately simple definition of
// "today" and may not be the semantics you actually want.
//
// The desk persists the user's choice under one user-level key the Boundary did
// not invent and will not be reshaped without the desk asking. The stored token
// is the camelCase *member name* (`oneDay`, not a separate snake_case vocabulary)
// - else two spellings might need to be kept in sync.
public static class DoneWindowSetting
{
    public const string Key = "agentDoneWindow";

    public const AgentDoneWindow Default = AgentDoneWindow.Day;

    // An absent key, unreadable text, or a value this desk cannot spell, all alike
    // read as the default. A setting must never fail to render, so a bad value is
    // not an error the desk surfaces.
    public static AgentDoneWindow Read(JsonElement? stored)
    {
        // Null, absent or non-string values read as the default before the converter runs, so only
        // a JSON string ever reaches it.
        if (stored is not { ValueKind: JsonValueKind.String } json) return Default;

        try
        {
            AgentDoneWindow window = JsonSerializer.Deserialize<AgentDoneWindow>(json, BoundaryJson.Options);
            // A string the converter accepts can still land on Unknown or an undefined value, and
            // those read as the default too.
            return IsSpellable(window) ? window : Default;
        }
        catch (JsonException)
        {
            return Default;
        }
    }

    /// <summary>
    /// Unknown is a defined member but has no stored spelling, so both checks are needed.
    /// </summary>
    public static bool IsSpellable(AgentDoneWindow window)
        => window != AgentDoneWindow.Unknown && Enum.IsDefined(window);

    // Round-trips through the same converter the calls use, so the setting and the
    // calls cannot disagree on how a window is spelled.
    public static string Spell(AgentDoneWindow window)
    {
        if (!IsSpellable(window))
            throw new ArgumentOutOfRangeException(nameof(window), window, "This window has no spelling and cannot be stored.");

        return JsonSerializer.SerializeToElement(window, BoundaryJson.Options).GetString()!;
    }
}
