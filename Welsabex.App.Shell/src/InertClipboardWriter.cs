using System.Collections.Generic;

namespace Welsabex.App.Shell;

/// A writer with no clipboard behind it. It records every text it is given and
/// accepts by default; whether it reports success can be set.
public sealed class InertClipboardWriter : IClipboardWriter
{
    private readonly List<string> _copied = new();
    public bool Accepts { get; set; } = true;
    public IReadOnlyList<string> Copied => _copied;

    public bool TrySetText(string text)
    {
        // A null is rejected before it is recorded, so Copied never holds null.
        System.ArgumentNullException.ThrowIfNull(text);
        // The text is recorded even when Accepts is false.
        _copied.Add(text);
        return Accepts;
    }
}
