using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using Velopack;
using Welsabex.App.Shell;

namespace Welsabex.App;

/// <summary>
/// The start (the XAML-generated Main is off, since App takes the consent link). One instance
/// runs per user: a second launch hands its activation, with any consent link among its
/// arguments, to the first (App.OnRedirectedActivation) and exits.
/// </summary>
internal static partial class Program
{
    private const string InstanceKey = "Welsabex";

    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        // Velopack's install, update and uninstall hooks run first, and may end the process.
        VelopackApp.Build().Run();

        AppInstance first = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!first.IsCurrent)
        {
            // This launch holds the foreground; it lets the first instance take it.
            AllowSetForegroundWindow(first.ProcessId);
            AppActivationArguments activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // Waited for off this STA thread, which the redirect's cross-process call must not block.
            Task.Run(() => first.RedirectActivationToAsync(activation).AsTask()).Wait();
            return;
        }

        ConsentLink? link = ConsentLink.FromArguments(args);
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            // Application.Current holds the app from here on.
            new App(link);
        });
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AllowSetForegroundWindow(uint processId);
}
