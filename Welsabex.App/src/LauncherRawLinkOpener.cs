using Welsabex.App.Shell;
using Windows.System;

namespace Welsabex.App;

/// <summary>
/// Opens the return link of a decided consent request, once the presenter has checked it.
/// </summary>
internal sealed class LauncherRawLinkOpener : IRawLinkOpener
{
    public async Task<bool> OpenAsync(CheckedReturnLink link)
    {
        ArgumentNullException.ThrowIfNull(link, nameof(link));
        // A value that is no absolute URI has nothing to launch.
        return Uri.TryCreate(link.Value, UriKind.Absolute, out var url) && await Launcher.LaunchUriAsync(url);
    }
}
