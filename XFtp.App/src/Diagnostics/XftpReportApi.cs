/*
 * Sets up one report client with the product name, a version, the product key and an optional
 * state directory. Every upload then goes through the client's single SendAsync call, which is
 * given one of three things: the fixed critical log, a log file the caller names, or no file at
 * all. Dispose releases that client.
 */
using System.Net.Http;
using System.Reflection;
using ZalnoRel.Report.Client;

namespace XFtp.App.Diagnostics;

/// <summary>xftp 의 ZalnoRel 보고 연동. 필수 진단 로그, 일반 로그, 의견을 보고 서버로 보낸다.</summary>
internal sealed class XftpReportApi : IDisposable
{
    static readonly Uri Endpoint = new("https://reports.example/report-api/");

    readonly ReportClient _client;
    readonly string _currentLogPath;
    readonly string _criticalLogPath;

    public XftpReportApi(string productKey, string currentLogPath)
        : this(productKey, currentLogPath, null, null) { }

    internal XftpReportApi(string productKey, string currentLogPath,
        HttpClient? httpClient, string? stateDirectory, string? dataRoot = null)
    {
        // An empty or whitespace product key throws before the client is built. currentLogPath is
        // not checked and is stored as given.
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        _currentLogPath = currentLogPath;
        // Without dataRoot this becomes the local application data folder plus
        // xftp\critical.xlogb. That is the same file StartupLog.WriteCritical writes to.
        _criticalLogPath = Path.Combine(dataRoot ?? DataRoot, "critical.xlogb");
        _client = new ReportClient(new ReportClientOptions
        {
            Endpoint = Endpoint,
            Product = "xftp",
            Version = ReadVersion(),
            ProductKey = productKey,
            StateDirectory = stateDirectory,
        }, httpClient);
    }

    public Task<ReportResult> UploadCriticalLogAsync(
        string userMessage, CancellationToken cancellationToken)
    {
        return _client.SendAsync(userMessage, _criticalLogPath, cancellationToken);
    }

    public Task<ReportResult> UploadLogAsync(
        string logFilePath, string userMessage, CancellationToken cancellationToken)
    {
        return _client.SendAsync(userMessage, logFilePath, cancellationToken);
    }

    public Task<ReportResult> UploadFeedbackAsync(
        string userMessage, CancellationToken cancellationToken)
    {
        // Passing null as the file path sends only the user's message.
        return _client.SendAsync(userMessage, null, cancellationToken);
    }

    public string CurrentLogPath => _currentLogPath;
    public string CriticalLogPath => _criticalLogPath;
    public void Dispose() => _client.Dispose();

    static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xftp");

    static string ReadVersion()
    {
        Assembly assembly = typeof(XftpReportApi).Assembly;
        string? informational = assembly.GetCustomAttribute<
            AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational is { Length: > 0 })
        {
            // '+' 뒤의 빌드 메타데이터를 잘라낸다.
            informational = informational.Split('+')[0];
        }
        // The informational version wins, with any build metadata cut off, so "1.4.2+abc" becomes
        // "1.4.2". If it is absent, the assembly version is used, trimmed to three parts. If there
        // is no version at all, the result is "0.0.0".
        return informational ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
