/*
 * Configuration for ReportClient, along with its result record and a log-level enum.
 */
namespace ZalnoRel.Report.Client;

public sealed class ReportClientOptions
{
    public required Uri Endpoint { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    /// <summary>
    /// Sent as a header only when not blank.
    /// </summary>
    public string? ProductKey { get; init; }
    public string? StateDirectory { get; init; }
    /// <summary>
    /// Defaults to 10 MiB (10,485,760 bytes), compared with the raw file size.
    /// </summary>
    public long MaximumLogBytes { get; init; } = 10 * 1024 * 1024;
}

public sealed record ReportResult(string ReportId, DateTimeOffset ReceivedAt);

public enum BinaryLogLevel : byte
{
    Trace,
    Debug,
    Information,
    Warning,
    Error,
    Critical
}
