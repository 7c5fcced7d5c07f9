using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 특정 시점에 굳힌 전송 항목의 상태 복제본.
/// </summary>
public sealed record TransferSnapshot
{
    public required Guid Id { get; init; }
    public required TransferRequest Request { get; init; }
    public required int Priority { get; init; }
    public required TransferState State { get; init; }
    public required int AttemptCount { get; init; }
    public Failure? LastFailure { get; init; }
    public string? LastRetryReason { get; init; }
    /// <summary>
    /// Null while no outcome is recorded.
    /// </summary>
    public TransferOutcome? Outcome { get; init; }
    public TransferProgress? Progress { get; init; }
}

/// <summary>
/// 전송 항목의 상태. Queued 가 기본값이고, Completed 보다 앞의 상태는 모두 아직 끝나지 않은 일이다.
/// </summary>
public enum TransferState
{
    Queued,
    Running,
    WaitingRetry,
    Paused,
    Completed,
    Skipped,
    Failed,
    Cancelled
}
