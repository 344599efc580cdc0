using Welsabex.App.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Welsabex.App.Overlay;

/// <summary>
/// A drawn overlay sheet: rebuilt from a presentation value on every change, its
/// identity stable for the sheet's whole life so focus survives across updates. The host keeps
/// the typed reference and calls Render directly.
/// </summary>
internal interface IOverlaySheet<in TPresentation>
{
    /// <summary>The sheet's own panel — the overlay layer wraps it in a scrim, never moves it.</summary>
    FrameworkElement Root { get; }

    /// <summary>The control to focus when the sheet appears.</summary>
    Control InitialFocus { get; }

    /// <summary>Draws the sheet from the presentation; <paramref name="answer"/> fires once.</summary>
    void Render(TPresentation presentation, Action<OverlayAnswer> answer);
}
