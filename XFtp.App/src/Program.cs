/*
 * Starts the WinUI app with startup logging. Main runs the Velopack hook, installs the log and
 * calls Start, which loads the Windows App runtime, sets up COM wrappers and enters the XAML loop,
 * marking each step; an exception escaping Start goes to three log calls before Main returns.
 */
namespace XFtp.App;

using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using System.Threading;
using System.Runtime.InteropServices;
using WinRT;
using XFtp.App.Diagnostics;
using Velopack;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build().Run();
        StartupLog.Install();
        try
        {
            Start();
        }
        catch (Exception ex)
        {
            StartupLog.WriteCriticalFromMain(ex);
            StartupLog.Fatal(nameof(Main), ex);
            StartupLog.Report(ex);
        }
    }

    private static void Start()
    {
        // The app carries the Windows App runtime itself; loading it here comes before any WinUI type.
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        StartupLog.Mark("COM 래퍼 초기화");
        ComWrappersSupport.InitializeComWrappers();
        StartupLog.Mark("Application.Start 진입");
        Application.Start((_) =>
        {
            // Lets awaits in app code resume on this UI thread's dispatcher queue.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            StartupLog.Mark("App 생성 시작");
            // Created inside the Start callback so the App exists on the UI thread.
            StartupLog.Watch(new App());
            StartupLog.Mark("App 생성 완료");
        });
    }
}
