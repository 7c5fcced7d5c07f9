using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using XFtp.App.Diagnostics;
using ZalnoRel.Report.Client;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Text;
using WinRT;

namespace XFtp.App;

/// <summary>Provides application-specific behavior to supplement the default Application class.</summary>
public partial class App : Application
{
    private Window? _window;
    private readonly Task<(ReportLog log, XftpReportApi? api)> _reportSetup;

    /// <summary>화면의 의견 보내기와 정상 종료가 같은 진단 로그 파일을 본다.</summary>
    internal Task<(ReportLog log, XftpReportApi? api)> Reporting => _reportSetup;

    /// <summary>오류 업로드가 끝난 뒤에만 진단 로그를 교체할 수 있게 준비가 끝나길 기다린다.</summary>
    internal async Task CloseReportsAsync()
    {
        // Awaiting here means a shutdown that starts before setup finishes still waits for it, so
        // the log and client are disposed exactly once and never while still being created.
        var (log, api) = await _reportSetup;
        log.Dispose();
        // The report client is null when no product key was resolved, so only the log is always
        // disposed.
        api?.Dispose();
    }

    /// <summary>Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().</summary>
    public App()
    {
        RequestedTheme = ApplicationTheme.Dark;
        StartupLog.Mark("App.xaml 읽는 중");
        InitializeComponent();
        StartupLog.Mark("App.xaml 읽음");
        // 제품 정적 초기화는 파일·레지스트리·배포 설정을 읽을 수 있으므로 창이 뜬 뒤 백그라운드로 둔다.
        _reportSetup = Task.Run(OpenReporting);
    }

    /// <summary>Invoked when the application is launched.</summary>
    /// <param name="args">Details about the launch request and process.</param>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupLog.Mark("MainWindow 만드는 중");
        _window = new MainWindow();
        StartupLog.Mark("MainWindow 띄우는 중");
        _window.Activate();
        StartupLog.Mark("시작 완료 — 창이 떴다");
    }

    private static (ReportLog log, XftpReportApi? api) OpenReporting()
    {
        // The log is opened and its startup entry written before the key is resolved, so a missing
        // key still leaves a diagnostic log.
        var log = ReportLog.Open();
        log.WriteStartup();
        var productKey = ReportProductKey.Resolve();
        // A null, empty or whitespace-only key yields no client; the dialog then disables sending.
        return (log, string.IsNullOrWhiteSpace(productKey) ? null : new XftpReportApi(productKey, log.CurrentPath));
    }
}
