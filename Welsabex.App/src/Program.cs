using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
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
        RegisterProtocol();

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

    /// <summary>
    /// Registers the duzzybuzz:// scheme for the current user, so a consent link opened in the browser
    /// reaches the app: only where <see cref="ProtocolRegistration.StubFor"/> finds a Velopack install's
    /// activation stub, writing only the values that differ, and leaving a scheme whose opener is another
    /// program's as it is.
    /// </summary>
    private static void RegisterProtocol()
    {
        if (ProtocolRegistration.StubFor(AppContext.BaseDirectory, File.Exists) is not { } stub)
        {
            return;
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(ProtocolRegistration.KeyPath);
        string? Current(ProtocolRegistryValue value)
        {
            using RegistryKey? sub = key.OpenSubKey(value.SubKey);
            return sub?.GetValue(value.Name) as string;
        }

        if (Current(ProtocolRegistration.CommandFor(stub)) is { } registered && !ProtocolRegistration.IsOurs(registered, stub))
        {
            return;
        }

        foreach (ProtocolRegistryValue value in ProtocolRegistration.Changes(ProtocolRegistration.For(stub), Current))
        {
            using RegistryKey sub = key.CreateSubKey(value.SubKey);
            sub.SetValue(value.Name, value.Data);
        }
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool AllowSetForegroundWindow(uint processId);
}
