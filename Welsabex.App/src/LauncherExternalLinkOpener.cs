using Welsabex.App.Shell;
using Windows.System;

namespace Welsabex.App;

/// <summary>
/// Opens an external browser link chosen by the service.
/// </summary>
internal sealed class LauncherExternalLinkOpener : IExternalLinkOpener
{
    public async Task<bool> OpenAsync(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url, nameof(url));
        // Returns false when no handler launches the link; the caller decides what that means.
        return await Launcher.LaunchUriAsync(url);
    }
}
