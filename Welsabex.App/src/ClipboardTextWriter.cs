using System.Runtime.InteropServices;
using Welsabex.App.Shell;
using Windows.ApplicationModel.DataTransfer;

namespace Welsabex.App;

/// <summary>
/// Puts text the presenter copies (a connection's hand-off prompt, a connect sheet's field) on the
/// Windows clipboard.
/// </summary>
internal sealed class ClipboardTextWriter : IClipboardWriter
{
    public bool TrySetText(string text)
    {
        ArgumentNullException.ThrowIfNull(text, nameof(text));
        var package = new DataPackage();
        package.SetText(text);
        try
        {
            Clipboard.SetContent(package);
            return true;
        }
        catch (COMException)
        {
            // Another process holds the clipboard open; the text was not placed.
            return false;
        }
    }
}
