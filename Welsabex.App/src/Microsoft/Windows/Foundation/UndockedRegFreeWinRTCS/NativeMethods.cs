/*
 * Binds one no-argument, int-returning export of the Windows App Runtime DLL through P/Invoke.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling makes the runtime bind only this exact name, with no A or W suffix.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll",
                   EntryPoint = "WindowsAppRuntime_EnsureIsLoaded",
                   CharSet = CharSet.Unicode,
                   ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
