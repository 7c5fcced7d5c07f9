/*
 * Declares the contract a remote storage backend implements. Each operation reports failure
 * through a returned Result instead of an exception, and reads and writes hand back a
 * TransferStream whose outcome is settled only when the transfer finishes. Callers get backends by
 * renting them from a pool, and disposing the lease hands the backend back. Server identities go
 * through a separate trust check that can evaluate them and remember them.
 */
namespace XFtp.Abstractions;

// 원격 파일 시스템 백엔드 계약

public interface IFileSystemBackend : IAsyncDisposable
{
    BackendCapabilities Capabilities { get; }

    ValueTask<Result<IReadOnlyList<RemoteEntry>>> ListAsync(RemotePath directory, CancellationToken ct);
    ValueTask<Result<RemoteEntry>> StatAsync(RemotePath path, CancellationToken ct);
    ValueTask<Result<TransferStream>> OpenReadAsync(RemotePath path, long offset, CancellationToken ct);
    ValueTask<Result<TransferStream>> OpenWriteAsync(RemotePath path, long offset, WriteMode mode, CancellationToken ct);
    ValueTask<Result> CreateDirectoryAsync(RemotePath path, CancellationToken ct);
    ValueTask<Result> DeleteAsync(RemotePath path, bool recursive, CancellationToken ct);
    ValueTask<Result> RenameAsync(RemotePath from, RemotePath to, CancellationToken ct);
    ValueTask<Result<string?>> ChecksumAsync(RemotePath path, ChecksumAlgorithms algorithm, CancellationToken ct);
    ValueTask<Result> SetTimestampAsync(RemotePath path, DateTimeOffset utc, CancellationToken ct);
    ValueTask<Result> SetPermissionsAsync(RemotePath path, UnixFileMode mode, CancellationToken ct);
}

// 쓰기 방식
public enum WriteMode
{
    FailIfExists,
    Overwrite,
    Resume
}

// 풀에서 빌린 백엔드 하나. 다 쓰면 해제해 돌려준다.
public interface IBackendLease : IAsyncDisposable
{
    IFileSystemBackend Backend { get; }
}

// 백엔드 풀. 동시에 빌려 줄 수 있는 수는 MaxConcurrency.
public interface IBackendPool : IAsyncDisposable
{
    int MaxConcurrency { get; }

    /// <summary>
    /// Renting can itself fail, so the lease comes back wrapped in a Result rather than being
    /// returned directly.
    /// </summary>
    ValueTask<Result<IBackendLease>> RentAsync(CancellationToken ct);
}

// 서버 신원을 평가하고 기억한다
public interface ICertificateTrust
{
    ValueTask<TrustVerdict> EvaluateAsync(ServerIdentity identity, CancellationToken ct);
    ValueTask RememberAsync(ServerIdentity identity, CancellationToken ct);
}

// 서버 신원 평가 결과
public enum TrustVerdict
{
    Trusted,
    Unknown,
    Changed,
    Rejected
}
