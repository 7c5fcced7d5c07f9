/*
 * Keeps per-session binary log files in a logs directory, resolves a product key, and reduces an
 * exception to a fixed-format summary. Open works out the directory, prunes older session files
 * through Cleanup, then creates a writer for a new file named from the current UTC time.
 * WriteStartup writes one entry and flushes it, and Dispose closes the writer.
 */
using System.IO.Compression;
using System.Reflection;
using ZalnoRel.Report.Client;

namespace XFtp.App.Diagnostics;

/// <summary>A per-session binary log whose files are kept within count, size and age limits.</summary>
internal sealed class ReportLog : IDisposable
{
    private const int MaximumFiles = 5;
    private const long MaximumBytes = 20L * 1024L * 1024L;
    private static readonly TimeSpan MaximumAge = TimeSpan.FromDays(14);
    private readonly BinaryLogWriter _writer;

    private ReportLog(string currentPath, BinaryLogWriter writer)
    {
        CurrentPath = currentPath;
        _writer = writer;
    }

    public string CurrentPath { get; }

    public static ReportLog Open(TimeProvider? timeProvider = null, string? dataRoot = null)
    {
        DateTimeOffset now = (timeProvider ?? TimeProvider.System).GetUtcNow();
        string directory = Path.Combine(dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xftp"), "logs");
        Directory.CreateDirectory(directory);
        // Cleanup runs before the new path is built, so the new session's file is never counted or
        // deleted. An IO or access error stops the pruning without failing Open.
        Cleanup(directory, now);
        string path = Path.Combine(directory, $"session-{now.UtcDateTime:yyyyMMdd-HHmmss-fff}.xlogb");
        return new ReportLog(path, new BinaryLogWriter(path, CompressionLevel.Optimal));
    }

    public void WriteStartup()
    {
        _writer.Write(BinaryLogLevel.Information, LogEventIds.Started, "Application.Lifetime", "Application started", null);
        _writer.Flush();
    }

    public void Flush() => _writer.Flush();
    public void Dispose() => _writer.Dispose();

    private static void Cleanup(string directory, DateTimeOffset now)
    {
        try
        {
            FileInfo[] files = new DirectoryInfo(directory).GetFiles("session-*.xlogb").OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
            long bytes = 0;
            int count = 0;
            foreach (FileInfo file in files)
            {
                bool expired = now - file.LastWriteTimeUtc > MaximumAge;
                // Only MaximumFiles - 1 older files are kept, which leaves room for the new one.
                // With 5, once four files are kept, every later file is deleted.
                bool tooMany = count >= MaximumFiles - 1;
                // A file that would push the kept total past 20 MiB is deleted. An older, smaller
                // file after it can still be kept, because bytes does not grow for deleted files.
                bool tooLarge = bytes + file.Length > MaximumBytes;
                if (expired || tooMany || tooLarge)
                {
                    file.Delete();
                    continue;
                }
                count++;
                bytes += file.Length;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}

internal static class ReportProductKey
{
    private const string EnvironmentName = "ZALNOREL_REPORT_PRODUCT_KEY";
    private const string MetadataName = "ZalnoRelReportProductKey";
    /// <summary>
    /// The environment variable wins over assembly metadata. Blank values are skipped, and null
    /// means neither source gives a key.
    /// </summary>
    internal static string? Resolve()
    {
        string? environment = Environment.GetEnvironmentVariable(EnvironmentName);
        if (!string.IsNullOrWhiteSpace(environment)) return environment.Trim();

        foreach (AssemblyMetadataAttribute metadata in typeof(ReportProductKey).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (string.Equals(metadata.Key, MetadataName, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(metadata.Value)) return metadata.Value.Trim();
        }

        return null;
    }
}

internal static class ReportRedactor
{
    /// <summary>
    /// Only the HResult is kept, as eight uppercase hex digits, so the summary carries no exception
    /// message text.
    /// </summary>
    public static string ExceptionSummary(Exception exception) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Unhandled error 0x{exception.HResult:X8}");
}
