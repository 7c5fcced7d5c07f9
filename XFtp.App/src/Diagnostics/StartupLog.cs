using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Xaml;
using XFtp.Core.Diag;

namespace XFtp.App.Diagnostics;

/// <summary>시작·종료 경로의 진단 로그.
/// 렌더러가 죽으면 충돌 보고서도 켜지지 않으니, 첫 화면이 그려지기 전에 일어나는
/// 일(모듈 초기화 완료, 탐색, 내비게이션, 첫 페이지 구성)을 여기에 남긴다.</summary>
internal static partial class StartupLog
{
  static readonly Lock Gate = new();

  /// <summary>로그 파일 경로.</summary>
  public static string Path { get { return LogPath; } }

  /// <summary>
  /// Computed once, when the class is first used, so the size check and rotation in BuildPath run
  /// at most once per process and every later write goes to the same file.
  /// </summary>
  static readonly string LogPath = BuildPath();
  static bool _installed;

  /// <summary>관측되지 않은 모든 예외를 로그로 넘긴다. 어디에서도 다시 던지지 않는다.</summary>
  public static void Install()
  {
    // Guards against attaching the handlers twice, which would log each exception twice.
    if (_installed) return;
    _installed = true;
    AppDomain.CurrentDomain.UnhandledException += (_, e) =>
    {
      // The critical log is written before the plain log so the record meant for the next run is
      // attempted first.
      WriteCritical("AppDomain", e.ExceptionObject as Exception);
      Fatal("AppDomain", e.ExceptionObject as Exception);
    };
    TaskScheduler.UnobservedTaskException += (_, e) =>
    {
      Write("WARN", "관측되지 않은 Task 예외", Describe(e.Exception));
      WriteCritical("TaskScheduler", e.Exception);
      e.SetObserved(); // 프로세스를 끝내지 않는다(.NET 4.x 의 기본은 프로세스 종료였다)
    };
    // Logging the assembly version first ties every later line in this run to a build.
    Mark("로그 시작", "판 " + typeof(StartupLog).Assembly.GetName().Version);
  }

  /// <summary>XAML 이 처리하지 못한 예외를 잡아 기록하고 <b>보고한다</b>.
  /// 예외는 처리된 것으로 표시해 프로세스를 끝내지 않는다.</summary>
  public static void Watch(Microsoft.UI.Xaml.Application application)
  {
    application.UnhandledException += (_, e) =>
    {
      WriteCritical("XAML", e.Exception);
      Fatal("XAML", e.Exception);
      // Marking the exception handled keeps the process alive, so the message box that follows can
      // still be shown.
      e.Handled = true;
      Report(e.Exception);
    };
  }

  /// <summary>현재 실행 단계를 기록한다.</summary>
  public static void Mark(string step, string? detail = null)
  {
    Write("STEP", step, detail);
  }

  /// <summary>치명 오류를 기록한다.</summary>
  public static void Fatal(string where, Exception? ex)
  {
    Write("FATAL", where, Describe(ex));
  }

  /// <summary>Main 에서 잡은 오류도 다음 실행에 남길 수 있도록 필수
  /// 진단 로그에 쓴다.</summary>
  public static void WriteCriticalFromMain(Exception exception)
  {
    WriteCritical("Main", exception);
  }

  static void WriteCritical(string context, Exception? exception)
  {
    string path = System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "xftp", "critical.xlogb");
    // Only the type name and a redacted summary leave this method; the raw message and stack never
    // reach the critical log file.
    string reason = context + ":" + (exception?.GetType().FullName ?? "unknown");
    Exception? redacted = exception is null
      ? null
      : new InvalidOperationException(ReportRedactor.ExceptionSummary(exception));
    ZalnoRel.Report.Client.CriticalLogFile.TryWrite(path, reason, redacted);
  }

  /// <summary>창을 열 수 없을 때 Win32 메시지 상자로 알린다.</summary>
  public static void Report(Exception? ex)
  {
    string text = "xftp 를 시작하지 못했습니다.\n\n"
      + (SecretScrubber.Scrub(ex?.Message) ?? "알 수 없는 오류")
      + "\n\n자세한 내용은 아래 파일에 있습니다:\n" + LogPath;
    _ = MessageBoxW(IntPtr.Zero, text, "xftp — 시작 실패", MbIconError);
  }

  const uint MbOk = 0x00000000;
  const uint MbIconError = 0x00000010;

  /// <summary>예외와 그 내부로 이어지는 체인을 한 줄씩 풀어 적는다. 첫 화면을 못 연
  /// 현장에서는, WinRT 가 내부에 실은 HRESULT 하나가 원인을 갈라서 이 로그에 남는다.</summary>
  static string Describe(Exception? ex)
  {
    if (ex is null) return "예외 개체가 없다";
    StringBuilder build = new StringBuilder();
    for (Exception? e = ex; e is not null; e = e.InnerException)
    {
      build.Append(e.GetType().FullName).Append(": ").AppendLine(e.Message);
      // X8 always gives eight hex digits, e.g. -2147024894 becomes 80070002, so lines compare as
      // plain text.
      build.Append("    HRESULT 0x").AppendLine(e.HResult.ToString("X8", CultureInfo.InvariantCulture));
      string? stack = e.StackTrace;
      if (stack is { Length: > 0 }) build.AppendLine(stack);
      // The divider is written only between levels of the chain, never after the innermost
      // exception.
      if (e.InnerException is not null) build.AppendLine("  ── 안쪽 예외 ──");
    }
    return build.ToString();
  }

  static void Write(string level, string message, string? detail)
  {
    DateTimeOffset now = TimeProvider.System.GetUtcNow();
    // UTC with an invariant culture keeps the timestamps sortable whatever the machine's locale.
    string stamp = now.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    StringBuilder build = new StringBuilder();
    build.Append(stamp).Append("  ").Append(level.PadRight(5)).Append("  ").AppendLine(message);
    // Each detail line is indented under its header; a trailing '\r' is trimmed so CRLF text does
    // not leave stray characters.
    if (detail is { Length: > 0 })
      foreach (string line in detail.Split('\n'))
        build.Append("        ").AppendLine(line.TrimEnd('\r'));
    try
    {
      // The lock serialises appends from the UI thread, the finalizer thread and task threads so
      // their entries do not interleave.
      using (Gate.EnterScope())
        System.IO.File.AppendAllText(LogPath, SecretScrubber.Scrub(build.ToString()), Encoding.UTF8);
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
  }

  static string BuildPath()
  {
    string dir = System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "xftp", "logs");
    try
    {
      System.IO.Directory.CreateDirectory(dir);
      string path = System.IO.Path.Combine(dir, "startup.log");
      // Past 512 * 1024 = 524,288 bytes the file becomes startup.log.1, replacing any older copy,
      // so at most two files are kept.
      if (System.IO.File.Exists(path) && new System.IO.FileInfo(path).Length > 512 * 1024)
        System.IO.File.Move(path, path + ".1", overwrite: true);
      return path;
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
    {
      // If the data folder cannot be created or rotated, logging falls back to the temp folder
      // instead of failing.
      return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xftp-startup.log");
    }
  }

  [LibraryImport("user32.dll", EntryPoint = "MessageBoxW", StringMarshalling = StringMarshalling.Utf16)]
  private static partial int MessageBoxW(nint owner, string text, string caption, uint type);
}
