/*
 * Moves one file between a backend and the local disk, choosing download or upload from the
 * request's direction. Both paths write to a ".xftp-part" file beside the target first. They copy
 * through TransferPipeline with the shared disk scheduler and rate limiter, then check the
 * backend's completion result and verify the size and an optional checksum on the part. Only then
 * is the part renamed to the target. Resume offsets come from the existing part's length (local
 * for downloads, remote for uploads) and are refused when the backend declares no resume support
 * or the part is larger than the source.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;
using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 백엔드와 로컬 파일 사이의 파일 하나짜리 데이터 경로다. 사람이 창을 보고
/// 누르는 연출과 별개이고, 같은 동사를 타는 백엔드들이 협상과 이어받기의 약속을
/// 한 벌만 지키도록 공용 코드에 산다 — 백엔드가 직접 파일을 읽고 쓰면 크기 대조와
/// 이어받기 규칙이 백엔드마다 다른 구현으로 늘어난다.
/// 받기의 이어받기는 로컬 부분 파일의 크기와 백엔드의
/// <see cref="BackendCapabilities.Resume"/> 선언으로 가른다.
/// </summary>
public sealed class FileTransferEngine
{
    private readonly TimeProvider _time;
    /// <summary>
    /// When no limiter is passed, the shared unlimited instance is used; a limiter passed in is
    /// held by reference, so engines given the same instance draw from one byte budget.
    /// </summary>
    private readonly RateLimiter _rate;
    /// <summary>
    /// The pipeline's disk side, the download's part-file flush and every local checksum all run
    /// through this scheduler.
    /// </summary>
    private readonly DiskIoScheduler _disk;
    private readonly int _queueDepth;

    /// <summary>
    /// `time`은 기준 시계, `rate`는 전 전송이 공유하는 대역폭 측정기다.
    /// 로컬 디스크 입출력은 읽기/쓰기 두 쪽이 공유하는 <paramref name="disk"/>를 거친다.
    /// 안쪽 큐 깊이는 최소 1이다.
    /// </summary>
    public FileTransferEngine(
        TimeProvider? time = null,
        RateLimiter? rate = null,
        DiskIoScheduler? disk = null,
        int queueDepth = DefaultQueueDepth)
    {
        _time = time ?? TimeProvider.System;
        _rate = rate ?? RateLimiter.Unlimited;
        _disk = disk ?? DiskIoScheduler.Shared;
        // The pipeline always gets a depth of at least 1: passing 0 or -3 yields 1.
        _queueDepth = Math.Max(1, queueDepth);
    }

    /// <summary>부분 파일의 이름 꼬리표다. 끝까지 받은 파일은 이 꼬리표를 떼어 원래 이름이 된다.</summary>
    public const string PartSuffix = ".xftp-part";

    /// <summary>데이터 경로의 조각 크기다.</summary>
    private const int BufferSize = 128 * 1024;

    /// <summary>안쪽 큐 깊이의 기본값이다.</summary>
    public const int DefaultQueueDepth = 8;

    public ValueTask<Result<TransferOutcome>> RunAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        IProgress<TransferProgress>? progress,
        CancellationToken ct) =>
        request.Direction == TransferDirection.Download
            ? DownloadAsync(backend, request, progress, ct)
            : UploadAsync(backend, request, progress, ct);

    private async ValueTask<Result<TransferOutcome>> DownloadAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        IProgress<TransferProgress>? progress,
        CancellationToken ct)
    {
        var finalPath = request.LocalPath;
        // The part sits beside the target, e.g. "C:\dl\a.zip" becomes "C:\dl\a.zip.xftp-part"; the
        // target name is taken only by the rename after verification.
        var partPath = finalPath + PartSuffix;
        var clock = Stopwatch.StartNew();

        // 크기 대조의 기준은 원격 쪽이다. 이어받기의 기준은 별개로 로컬의 실제 조각 크기다.
        if (File.Exists(finalPath))
        {
            // Only Fail and Skip end the run here; any other rule, including Resume, falls
            // through, and an existing target is later replaced by the File.Move with overwrite.
            switch (request.Overwrite)
            {
                case OverwriteRule.Fail:
                    return Fail(FailureKind.AlreadyExists, $"목적지에 이미 있다: {finalPath}");
                case OverwriteRule.Skip:
                    return Result<TransferOutcome>.Ok(new TransferOutcome
                    {
                        BytesTransferred = 0,
                        ResumedFromOffset = 0,
                        Elapsed = clock.Elapsed,
                        Skipped = true,
                        Verification = "목적지에 이미 있어 건너뜀",
                    });
            }
        }

        // The remote size read here is the reference for both the resume bound and the final size
        // check; a null size disables both comparisons.
        var stat = await backend.StatAsync(request.Remote, ct).ConfigureAwait(false);
        if (stat.IsFailure)
        {
            return stat.ToFailure<TransferOutcome>();
        }

        var expectedSize = stat.Value.Size;

        var resume = ResolveResumeOffset(backend, request, partPath, expectedSize);
        if (resume.IsFailure)
        {
            return resume.ToFailure<TransferOutcome>();
        }

        var offset = resume.Value;
        // The remote stream is opened already at offset, so only the missing tail is requested.
        var opened = await backend.OpenReadAsync(request.Remote, offset, ct).ConfigureAwait(false);
        if (opened.IsFailure)
        {
            return opened.ToFailure<TransferOutcome>();
        }

        // Holds offset so the variable is assigned before the try; on success it is replaced by
        // the pipeline's return value.
        long written = offset;

        var source = opened.Value;
        try
        {
            // 부분 파일을 열기 전에 부모 디렉터리를 만든다.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(finalPath))!);

            // Append continues the part from its end, which equals offset because offset is that
            // file's length; with offset 0, Create truncates any leftover part, such as one kept
            // when the rule is not Resume. FileShare.None keeps other handles off the part during
            // the copy.
            var fileOptions = new FileStreamOptions
            {
                Mode = offset > 0 ? FileMode.Append : FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous,
            };
            await using var part = new FileStream(partPath, fileOptions);
            written = await TransferPipeline.RunAsync(
                source, part, sourceIsDisk: false,
                _disk, _rate, offset, expectedSize, clock, progress,
                BufferSize, _queueDepth, ct).ConfigureAwait(false);

            // The flush goes through the disk scheduler like the pipeline's writes, and a write
            // error it raises lands in the catch below as a Local failure.
            await _disk.RunAsync(token => new ValueTask(part.FlushAsync(token)), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still disposes the remote stream and rethrows; nothing deletes the part
            // file, so a later Resume run can continue it.
            await source.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a Local failure, again keeping the part file.
            await source.DisposeAsync().ConfigureAwait(false);
            return Fail(FailureKind.Local, $"부분 파일에 쓰지 못했다: {ex.Message}");
        }

        await source.DisposeAsync().ConfigureAwait(false);

        // Completion is read only after DisposeAsync; anything other than a Result counts as a
        // protocol failure, and a failed Result is passed on, so the part is not renamed in either
        // case.
        if (source.Completion is not Result done)
        {
            return Fail(FailureKind.Protocol, "백엔드가 전송 완료를 알려 주지 않았다");
        }

        if (done.IsFailure)
        {
            return Result<TransferOutcome>.Fail(done.Failure);
        }

        // Verification runs on the part path before the rename, so a file failing the size or
        // checksum check never takes the target name.
        var verified = await VerifyDownloadAsync(backend, request, partPath, expectedSize, ct).ConfigureAwait(false);
        if (verified.IsFailure)
        {
            return verified.ToFailure<TransferOutcome>();
        }

        try
        {
            File.Move(partPath, finalPath, overwrite: true);
        }
        catch (Exception ex)
        {
            return Fail(FailureKind.Local, $"부분 파일을 목적지 이름으로 바꾸지 못했다: {ex.Message}");
        }

        // The timestamp is set only when the server supplied a modification time.
        if (request.PreserveTimestamp && stat.Value.ModifiedUtc is { } modified)
        {
            try
            {
                File.SetLastWriteTimeUtc(finalPath, modified.UtcDateTime);
            }
            catch (Exception ex)
            {
                // A failed timestamp does not fail the download, because the file is already in
                // place; the result stays Ok with the error appended to the verification text.
                return Result<TransferOutcome>.Ok(new TransferOutcome
                {
                    BytesTransferred = written,
                    ResumedFromOffset = offset,
                    Elapsed = clock.Elapsed,
                    Checksum = verified.Value.Length == 0 ? null : verified.Value,
                    Verification = DescribeVerification(verified.Value, expectedSize) + $"; 시각 보존 실패: {ex.Message}",
                });
            }
        }

        // Checksum is null when no algorithm was requested, because verification then returns an
        // empty string.
        return Result<TransferOutcome>.Ok(new TransferOutcome
        {
            BytesTransferred = written,
            ResumedFromOffset = offset,
            Elapsed = clock.Elapsed,
            Checksum = verified.Value.Length == 0 ? null : verified.Value,
            Verification = DescribeVerification(verified.Value, expectedSize),
        });
    }

    /// <summary>
    /// 어디까지 이미 받았는지는 로컬 부분 파일의 실제 크기가 정한다.
    /// 이어받기는 백엔드가 <see cref="BackendCapabilities.Resume"/>를 지원할 때만 한다.
    /// </summary>
    private static Result<long> ResolveResumeOffset(
        IFileSystemBackend backend,
        TransferRequest request,
        string partPath,
        long? expectedSize)
    {
        // The part's length counts only under the Resume rule; with no part file or any other rule
        // the download starts at 0, and the later Create mode truncates any leftover.
        if (!File.Exists(partPath) || request.Overwrite != OverwriteRule.Resume)
        {
            return Result<long>.Ok(0);
        }

        // Checked only once a part file exists, so a backend without resume support still
        // downloads fresh files under the Resume rule.
        if (backend.Capabilities.Resume == ResumeSupport.None)
        {
            return Result<long>.Fail(
                FailureKind.Unsupported,
                backend.Capabilities.Explain(nameof(BackendCapabilities.Resume)));
        }

        long local;
        try
        {
            local = new FileInfo(partPath).Length;
        }
        catch (Exception ex)
        {
            return Result<long>.Fail(FailureKind.Local, $"부분 파일 크기를 읽지 못했다: {ex.Message}");
        }

        // Example: a 4 000-byte part of a 10 000-byte remote resumes at 4 000, a 12 000-byte part
        // fails here, and equal lengths resume at 10 000. With no server size any length is
        // accepted.
        if (expectedSize is { } total && local > total)
        {
            // 원본보다 큰 잔해는 다른 파일의 잔해다.
            return Result<long>.Fail(FailureKind.Local,
                $"부분 파일이 원본보다 크다({local} > {total}) — 다른 파일의 잔해로 보여 이어받지 않는다");
        }

        return Result<long>.Ok(local);
    }

    private async ValueTask<Result<string>> VerifyDownloadAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        string partPath,
        long? expectedSize,
        CancellationToken ct)
    {
        long localSize;
        try
        {
            localSize = new FileInfo(partPath).Length;
        }
        catch (Exception ex)
        {
            return Result<string>.Fail(FailureKind.Local, $"받은 파일 크기를 읽지 못했다: {ex.Message}");
        }

        // The part must match the remote size exactly; reaching here means the copy and the
        // completion result both succeeded.
        if (expectedSize is { } total && localSize != total)
        {
            return Result<string>.Fail(FailureKind.Protocol,
                $"크기가 맞지 않는다: 받은 {localSize}바이트, 서버가 말한 {total}바이트");
        }

        // The empty string is the success marker for "no checksum": callers map it to a null
        // Checksum and drop the checksum clause from the verification text.
        if (request.VerifyWith == ChecksumAlgorithms.None)
        {
            return Result<string>.Ok(string.Empty);
        }

        // A failed remote checksum is returned as-is, so the download fails even though the size
        // matched.
        var remote = await backend.ChecksumAsync(request.Remote, request.VerifyWith, ct).ConfigureAwait(false);
        if (remote.IsFailure)
        {
            return remote;
        }

        string local;
        try
        {
            local = await ComputeChecksumAsync(partPath, request.VerifyWith, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates; other errors, including the
            // NotSupportedException for an algorithm with no local hash, become Local failures.
            return Result<string>.Fail(FailureKind.Local, $"체크섬을 계산하지 못했다: {ex.Message}");
        }

        // The local hex from Convert.ToHexString is uppercase, so the comparison ignores case and
        // trims the server's value: "ab12\n" matches "AB12".
        return string.Equals(local, remote.Value.Trim(), StringComparison.OrdinalIgnoreCase)
            ? Result<string>.Ok(local)
            : Result<string>.Fail(FailureKind.Protocol,
                $"체크섬이 맞지 않는다: 받은 {local}, 서버가 말한 {remote.Value.Trim()}");
    }

    private async ValueTask<string> ComputeChecksumAsync(
        string path,
        ChecksumAlgorithms algorithm,
        CancellationToken ct) =>
        await _disk.RunAsync(token => ComputeChecksumCoreAsync(path, algorithm, token), ct).ConfigureAwait(false);

    private static async ValueTask<string> ComputeChecksumCoreAsync(
        string path,
        ChecksumAlgorithms algorithm,
        CancellationToken ct)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.Asynchronous);
        // Only Sha1, Md5 and Sha256 are computed locally; any other value throws.
        var bytes = algorithm switch
        {
            ChecksumAlgorithms.Sha1 => await SHA1.HashDataAsync(stream, ct).ConfigureAwait(false),
            ChecksumAlgorithms.Md5 => await MD5.HashDataAsync(stream, ct).ConfigureAwait(false),
            ChecksumAlgorithms.Sha256 => await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false),
            _ => throw new NotSupportedException($"로컬에서 계산할 수 없는 체크섬이다: {algorithm}"),
        };
        return Convert.ToHexString(bytes);
    }

    private static string DescribeVerification(string checksum, long? expectedSize)
    {
        var size = expectedSize is { } total
            ? $"크기 {total.ToString(System.Globalization.CultureInfo.InvariantCulture)}바이트 일치"
            : "크기를 서버가 알려 주지 않아 대조하지 못함";
        // Example: size 1024 with checksum "AB12" yields the size-match clause followed by the
        // checksum-match clause, an empty checksum yields the size clause alone, and a null size
        // yields the not-compared clause instead.
        return checksum.Length == 0 ? size : $"{size}, 체크섬 일치";
    }

    private static Result<TransferOutcome> Fail(FailureKind kind, string message) =>
        Result<TransferOutcome>.Fail(kind, message);

    private async ValueTask<Result<TransferOutcome>> UploadAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        IProgress<TransferProgress>? progress,
        CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();

        // The length is read once here; the resume bound, the pipeline total and the server-size
        // comparison all use this snapshot.
        var local = new FileInfo(request.LocalPath);
        if (!local.Exists)
        {
            return Fail(FailureKind.Local, $"올릴 파일이 없다: {request.LocalPath}");
        }

        var localSize = local.Length;

        // The remote part sits beside the target, e.g. "/in/a.zip" becomes "/in/a.zip.xftp-part";
        // a name that cannot be combined ends the upload as Rejected.
        var partPath = MakePartPath(request.Remote);
        if (partPath.IsFailure)
        {
            return partPath.ToFailure<TransferOutcome>();
        }

        // A non-null result, either skipped or failed, ends the upload before anything is written
        // remotely.
        if (await CheckRemoteDestinationAsync(backend, request, clock, ct).ConfigureAwait(false) is { } settled)
        {
            return settled;
        }

        // The upload always ends by renaming the part onto the target, so a backend without atomic
        // rename is refused before any data moves.
        if (!backend.Capabilities.AtomicRename)
        {
            return Fail(FailureKind.Unsupported, backend.Capabilities.Explain(nameof(BackendCapabilities.AtomicRename)));
        }

        var resume = await ResolveRemoteResumeOffsetAsync(backend, request, partPath.Value, localSize, ct).ConfigureAwait(false);
        if (resume.IsFailure)
        {
            return resume.ToFailure<TransferOutcome>();
        }

        // 부분 파일을 열기 전에 원격 부모 폴더를 만든다 — 폴더째 올리는 계획은 로컬 트리만 읽었다.
        var parent = await EnsureRemoteDirectoryAsync(backend, request.Remote.Parent, ct).ConfigureAwait(false);
        if (parent.IsFailure)
        {
            return Result<TransferOutcome>.Fail(parent.Failure);
        }

        var offset = resume.Value;
        // With offset > 0, Resume mode continues the existing remote part; with offset 0,
        // Overwrite replaces any leftover part.
        var opened = await backend.OpenWriteAsync(
            partPath.Value, offset, offset > 0 ? WriteMode.Resume : WriteMode.Overwrite, ct)
            .ConfigureAwait(false);
        if (opened.IsFailure)
        {
            return opened.ToFailure<TransferOutcome>();
        }

        var destination = opened.Value;
        long written;
        try
        {
            await using var source = new FileStream(
                request.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferSize, FileOptions.Asynchronous);
            // The local read starts at the same offset, so appended bytes continue exactly where
            // the remote part ends.
            if (offset > 0)
            {
                source.Seek(offset, SeekOrigin.Begin);
            }

            written = await TransferPipeline.RunAsync(
                source, destination, sourceIsDisk: true,
                _disk, _rate, offset, localSize, clock, progress,
                BufferSize, _queueDepth, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation disposes the remote stream and rethrows, leaving the remote part for a
            // later resume.
            await destination.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            await destination.DisposeAsync().ConfigureAwait(false);
            return Fail(FailureKind.Local, $"로컬 파일을 읽지 못했다: {ex.Message}");
        }

        await destination.DisposeAsync().ConfigureAwait(false);

        // Completion is read only after DisposeAsync; a missing Result is a protocol failure, and
        // a failed one is passed on before any rename.
        if (destination.Completion is not Result done)
        {
            return Fail(FailureKind.Protocol, "백엔드가 전송 완료를 알려 주지 않았다");
        }

        if (done.IsFailure)
        {
            return Result<TransferOutcome>.Fail(done.Failure);
        }

        // Verifies the part rather than the target, so a mismatch leaves the target name
        // untouched.
        var verified = await VerifyUploadAsync(backend, request, partPath.Value, localSize, ct).ConfigureAwait(false);
        if (verified.IsFailure)
        {
            return verified.ToFailure<TransferOutcome>();
        }

        // The target name is taken only here, after verification; a rename failure returns the
        // backend's failure with the verified part still in place.
        var renamed = await backend.RenameAsync(partPath.Value, request.Remote, ct).ConfigureAwait(false);
        if (renamed.IsFailure)
        {
            return Result<TransferOutcome>.Fail(renamed.Failure);
        }

        // The timestamp step yields only text appended to the verification line; it never turns a
        // finished upload into a failure.
        var timestamp = await PreserveRemoteTimestampAsync(backend, request, local, ct).ConfigureAwait(false);
        return Result<TransferOutcome>.Ok(new TransferOutcome
        {
            BytesTransferred = written,
            ResumedFromOffset = offset,
            Elapsed = clock.Elapsed,
            Checksum = verified.Value.Length == 0 ? null : verified.Value,
            Verification = DescribeVerification(verified.Value, localSize) + timestamp,
        });
    }

    /// <summary>원격에 이미 있는 파일을 두고 올리기 규칙을 적용한다. 끝낼 상황이면 결과를 돌려준다.</summary>
    private static async ValueTask<Result<TransferOutcome>?> CheckRemoteDestinationAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        Stopwatch clock,
        CancellationToken ct)
    {
        // Only Fail and Skip care about an existing target; Overwrite and Resume skip the stat
        // entirely.
        if (request.Overwrite is not (OverwriteRule.Fail or OverwriteRule.Skip))
        {
            return null;
        }

        var existing = await backend.StatAsync(request.Remote, ct).ConfigureAwait(false);
        if (existing.IsFailure)
        {
            // Only a missing file means "nothing there" and lets the upload go ahead; any other
            // stat failure ends it, so the rule is never passed over.
            return existing.Failure.Kind == FailureKind.NotFound ? null : existing.ToFailure<TransferOutcome>();
        }

        // A successful stat means something exists at the target, which either skips or fails
        // according to the rule.
        return request.Overwrite == OverwriteRule.Skip
            ? Result<TransferOutcome>.Ok(new TransferOutcome
            {
                BytesTransferred = 0,
                ResumedFromOffset = 0,
                Elapsed = clock.Elapsed,
                Skipped = true,
                Verification = "원격에 이미 있어 건너뜀",
            })
            : Fail(FailureKind.AlreadyExists, $"원격에 이미 있다: {request.Remote}");
    }

    /// <summary>이어 올리기는 원격 `.xftp-part`가 로컬 원본보다 커지면 안 되는 조건까지 포함한다.</summary>
    private static async ValueTask<Result<long>> ResolveRemoteResumeOffsetAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        RemotePath partPath,
        long localSize,
        CancellationToken ct)
    {
        // Under any rule other than Resume the upload starts at 0 and Overwrite mode replaces a
        // leftover part.
        if (request.Overwrite != OverwriteRule.Resume)
        {
            return Result<long>.Ok(0);
        }

        if (backend.Capabilities.Resume == ResumeSupport.None)
        {
            return Result<long>.Fail(
                FailureKind.Unsupported,
                backend.Capabilities.Explain(nameof(BackendCapabilities.Resume)));
        }

        var part = await backend.StatAsync(partPath, ct).ConfigureAwait(false);
        // A failed stat, including a missing part, or an unknown size starts at 0. Example: a 40
        // 000-byte part of a 100 000-byte local file resumes at 40 000; a 120 000-byte part is
        // refused below.
        var remote = part.IsFailure || part.Value.Size is not { } size ? 0 : size;
        if (remote > localSize)
        {
            return Result<long>.Fail(
                FailureKind.Protocol,
                $"원격 부분 파일이 로컬 원본보다 크다({remote} > {localSize}) — 다른 파일의 잔해로 보여 이어 올리지 않는다");
        }

        return Result<long>.Ok(remote);
    }

    private async ValueTask<Result<string>> VerifyUploadAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        RemotePath partPath,
        long localSize,
        CancellationToken ct)
    {
        // Stats the part after its write stream is closed; when the server gives no size, the
        // comparison is skipped.
        var remote = await backend.StatAsync(partPath, ct).ConfigureAwait(false);
        if (remote.IsFailure)
        {
            return remote.ToFailure<string>();
        }

        if (remote.Value.Size is { } serverSize && serverSize != localSize)
        {
            return Result<string>.Fail(FailureKind.Protocol,
                $"크기가 맞지 않는다: 올린 {localSize}바이트, 서버가 말한 {serverSize}바이트");
        }

        if (request.VerifyWith == ChecksumAlgorithms.None)
        {
            return Result<string>.Ok(string.Empty);
        }

        // The server checksum is taken from the part, which still holds the uploaded bytes before
        // the rename.
        var sent = await backend.ChecksumAsync(partPath, request.VerifyWith, ct).ConfigureAwait(false);
        if (sent.IsFailure)
        {
            return sent;
        }

        string local;
        try
        {
            local = await ComputeChecksumAsync(request.LocalPath, request.VerifyWith, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<string>.Fail(FailureKind.Local, $"체크섬을 계산하지 못했다: {ex.Message}");
        }

        return string.Equals(local, sent.Value.Trim(), StringComparison.OrdinalIgnoreCase)
            ? Result<string>.Ok(local)
            : Result<string>.Fail(FailureKind.Protocol,
                $"체크섬이 맞지 않는다: 올린 {local}, 서버가 말한 {sent.Value.Trim()}");
    }

    private static async ValueTask<string> PreserveRemoteTimestampAsync(
        IFileSystemBackend backend,
        TransferRequest request,
        FileInfo local,
        CancellationToken ct)
    {
        if (!request.PreserveTimestamp)
        {
            return string.Empty;
        }

        if (!backend.Capabilities.CanSetTimestamp)
        {
            return $"; 시각 보존 불가: {backend.Capabilities.Explain(nameof(BackendCapabilities.CanSetTimestamp))}";
        }

        // The time comes from the FileInfo read before the upload, and the stamp goes on the
        // target, which exists only after the rename.
        var stamped = await backend.SetTimestampAsync(
            request.Remote, new DateTimeOffset(local.LastWriteTimeUtc), ct)
            .ConfigureAwait(false);
        return stamped.IsFailure ? $"; 시각 보존 실패: {stamped.Failure.Message}" : string.Empty;
    }

    private static async ValueTask<Result> EnsureRemoteDirectoryAsync(
        IFileSystemBackend backend,
        RemotePath directory,
        CancellationToken ct)
    {
        // Walks up until the root or a path whose stat succeeds. Example: for /a/b/c with only /a
        // present, c and b fail their stat, /a succeeds, then b is created and afterwards c,
        // top-down.
        if (directory.IsRoot || (await backend.StatAsync(directory, ct).ConfigureAwait(false)).IsSuccess)
        {
            return Result.Ok();
        }

        var parent = await EnsureRemoteDirectoryAsync(backend, directory.Parent, ct).ConfigureAwait(false);
        if (parent.IsFailure)
        {
            return parent;
        }

        // Another worker may have made the same folder in the meantime.
        var created = await backend.CreateDirectoryAsync(directory, ct).ConfigureAwait(false);
        // AlreadyExists is treated as success; any other creation failure is returned and ends the
        // upload.
        return created.IsFailure && created.Failure.Kind != FailureKind.AlreadyExists ? created : Result.Ok();
    }

    private static Result<RemotePath> MakePartPath(RemotePath remote)
    {
        if (!remote.Parent.TryCombine(remote.Name + PartSuffix, out var part, out var error))
        {
            return Result<RemotePath>.Fail(FailureKind.Rejected, $"부분 파일 경로를 만들지 못했다: {error}");
        }

        return Result<RemotePath>.Ok(part);
    }
}
