/*
 * Clipboard seam whose TrySetText returns a bool success flag for the text.
 */
using System.Text.Json;
using Welsabex.Boundary;
using Welsabex.SharedApi;

namespace Welsabex.App.Shell;

public interface IClipboardWriter
{
    bool TrySetText(string text);
}
