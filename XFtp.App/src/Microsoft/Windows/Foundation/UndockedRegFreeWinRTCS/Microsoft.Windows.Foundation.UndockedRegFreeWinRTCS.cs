/*
 * Declares the native export that makes sure the Windows App Runtime library is loaded, returning
 * its int status to the caller.
 */
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using WinRT;

    internal static class NativeMethods
    {
        /// <summary>
        /// Loads the Windows App Runtime library.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
