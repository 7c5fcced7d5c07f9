/*
 * Builds a transfer plan by walking a directory tree: the remote side through backend listings for
 * downloads, or the local disk for uploads. Each walk carries the same result lists down the
 * recursion and fills them in pre-order, so a parent directory is always listed before its
 * children. Problems with single entries go into the skipped list and the walk goes on. Only going
 * over the file limit becomes a failure; it returns through every level and replaces the whole
 * plan.
 */
using XFtp.Abstractions;
using XFtp.Core.Filters;

namespace XFtp.Core.Transfer;

/// <summary>
/// Immutable result of one planning call. A download plan fills only LocalDirectories and an upload
/// plan fills only RemoteDirectories; the other list is empty.
/// </summary>
public sealed record TransferPlan(
    IReadOnlyList<TransferRequest> Transfers,
    IReadOnlyList<string> LocalDirectories,
    IReadOnlyList<RemotePath> RemoteDirectories,
    IReadOnlyList<Failure> Skipped)
{
    public int FileCount => Transfers.Count;
    public bool HasSkipped => Skipped.Count > 0;
}

/// <summary>
/// 디렉터리를 내려가며 전송 계획을 만든다. 엔진은 이 계획만 들여다보고 파일을 옮긴다.
/// 한도(<see cref="PlanOptions.MaxFiles"/>)를 넘으면 잘라서 진행하지 않고 실패를 돌려준다 —
/// "일부만 받고 끝난 것처럼 보이는" 상황을 만들지 않으려고.
/// </summary>
public sealed class TransferPlanner
{
    private readonly PlanOptions _options;

    /// <summary>
    /// A null argument means default PlanOptions; the options are read on every check and never
    /// changed afterwards.
    /// </summary>
    public TransferPlanner(PlanOptions? options = null) => _options = options ?? new PlanOptions();

    /// <summary>원격 디렉터리를 통째로 내려받을 계획을 만든다.</summary>
    public async ValueTask<Result<TransferPlan>> PlanDownloadAsync(
        IFileSystemBackend backend,
        RemotePath remoteRoot,
        string localRoot,
        CancellationToken ct)
    {
        var transfers = new List<TransferRequest>();
        var directories = new List<string>();
        var skipped = new List<Failure>();
        // One set is shared by the whole download walk and compares path strings exactly. A
        // directory reached a second time, by any route, is skipped rather than listed again.
        var visited = new HashSet<string>(StringComparer.Ordinal);

        var walked = await WalkDownAsync(
            backend, remoteRoot, localRoot, localRoot, depth: 0,
            transfers, directories, skipped, visited, ct).ConfigureAwait(false);

        return walked.IsFailure
            ? walked.Failure.ToFailure<TransferPlan>()
            : Result<TransferPlan>.Ok(new TransferPlan(transfers, directories, Array.Empty<RemotePath>(), skipped));
    }

    /// <summary>로컬 디렉터리를 통째로 올릴 계획을 만든다. 상대 위치는 그대로 옮긴다.</summary>
    public Result<TransferPlan> PlanUpload(string localRoot, RemotePath remoteRoot)
    {
        var transfers = new List<TransferRequest>();
        var directories = new List<RemotePath>();
        var skipped = new List<Failure>();

        // 재귀 호출의 반환값을 버리면 하위 실패가 조용히 잠긴다. 위로 그대로 전달한다.
        var walked = WalkUp(localRoot, remoteRoot, depth: 0, transfers, directories, skipped);
        return walked.IsFailure
            ? walked.Failure.ToFailure<TransferPlan>()
            : Result<TransferPlan>.Ok(new TransferPlan(transfers, Array.Empty<string>(), directories, skipped));
    }

    private async ValueTask<Result> WalkDownAsync(
        IFileSystemBackend backend,
        RemotePath remoteDirectory,
        string localDirectory,
        string localRoot,
        int depth,
        List<TransferRequest> transfers,
        List<string> directories,
        List<Failure> skipped,
        HashSet<string> visited,
        CancellationToken ct)
    {
        // The root is depth 0 and the test is strict. With MaxDepth 2, depths 0, 1 and 2 are
        // listed and a depth-3 directory is only recorded as skipped.
        if (depth > _options.MaxDepth)
        {
            skipped.Add(new Failure(FailureKind.Rejected, $"깊이 {_options.MaxDepth} 를 넘어 더 내려가지 않았다: {remoteDirectory}"));
            return Result.Ok();
        }

        // The path is marked before listing, so a directory whose listing fails still counts as
        // visited.
        if (!visited.Add(remoteDirectory.Value))
        {
            // 링크 루프. 순환을 빠져나오지 못하는 경우가 없도록 여기서 끊는다.
            skipped.Add(new Failure(FailureKind.Rejected, $"이미 지나온 디렉터리다(링크 루프): {remoteDirectory}"));
            return Result.Ok();
        }

        var listed = await backend.ListAsync(remoteDirectory, ct).ConfigureAwait(false);
        if (listed.IsFailure)
        {
            skipped.Add(listed.Failure);
            return Result.Ok();
        }

        // The local directory is recorded only after its listing succeeds, so directories that
        // could not be listed are not created.
        directories.Add(localDirectory);

        foreach (var entry in listed.Value)
        {
            ct.ThrowIfCancellationRequested();

            // Only file transfers are counted, and the test runs before each entry. With MaxFiles
            // 3, the walk fails at the next entry of any kind once three files are planned, even a
            // directory or an entry the filter would drop. A tree with exactly three files and
            // nothing after them passes.
            if (transfers.Count >= _options.MaxFiles)
            {
                return Result.Fail(FailureKind.Rejected,
                    $"파일이 {_options.MaxFiles} 개를 넘었다 — 잘라서 진행하지 않고 멈춘다. 범위를 좁혀 다시 하라");
            }

            // Listing entries that resolve outside the directory being listed are refused before
            // their names are used.
            if (!entry.Path.IsUnder(remoteDirectory))
            {
                skipped.Add(new Failure(FailureKind.Rejected, $"목록이 상위를 가리켰다: {entry.Path}", entry.RawListingLine));
                continue;
            }

            var name = entry.Path.Name;

            if (entry.Kind == EntryKind.Symlink && !_options.FollowSymlinks)
            {
                skipped.Add(new Failure(FailureKind.Rejected, $"심볼릭 링크는 따라가지 않는다: {entry.Path} → {entry.LinkTarget ?? "?"}"));
                continue;
            }

            // Entries rejected by the filter are dropped without a skipped record.
            if (!_options.Filter.Allows(name, entry.Kind == EntryKind.Directory))
            {
                continue;
            }

            var localName = LocalNameRules.ToLocalName(name);
            if (localName.IsFailure)
            {
                skipped.Add(localName.Failure);
                continue;
            }

            var localPath = Path.Combine(localDirectory, localName.Value);
            // The combined local path must stay inside localRoot. The out parameter carries the
            // reason that goes into the skipped record.
            if (!LocalNameRules.IsUnder(localRoot, localPath, out var rejected))
            {
                skipped.Add(new Failure(FailureKind.Rejected, rejected));
                continue;
            }

            if (entry.Kind == EntryKind.Directory)
            {
                var descended = await WalkDownAsync(
                    backend, entry.Path, localPath, localRoot, depth + 1,
                    transfers, directories, skipped, visited, ct).ConfigureAwait(false);

                // 하위가 실패했다고 조용히 넘기지 않는다. 실패는 그대로 위로 올려 회수·중단한다.
                if (descended.IsFailure)
                {
                    return descended;
                }

                continue;
            }

            // This runs only for non-directories. A symlink allowed by FollowSymlinks is neither
            // Directory nor Unknown, so it is planned as a file download.
            if (entry.Kind == EntryKind.Unknown)
            {
                skipped.Add(new Failure(FailureKind.Protocol, $"목록 줄을 해석하지 못해 종류를 모른다: {entry.Path}", entry.RawListingLine));
                continue;
            }

            transfers.Add(new TransferRequest
            {
                Remote = entry.Path,
                LocalPath = localPath,
                Direction = TransferDirection.Download,
                Overwrite = _options.Overwrite,
                VerifyWith = _options.VerifyWith,
                PreserveTimestamp = _options.PreserveTimestamp,
            });
        }

        return Result.Ok();
    }

    /// <summary>
    /// Mirror of the download walk over the local disk. It has no visited set; it relies on the
    /// depth limit and the symlink option.
    /// </summary>
    private Result WalkUp(
        string localDirectory,
        RemotePath remoteDirectory,
        int depth,
        List<TransferRequest> transfers,
        List<RemotePath> directories,
        List<Failure> skipped)
    {
        if (depth > _options.MaxDepth)
        {
            skipped.Add(new Failure(FailureKind.Rejected, $"깊이 {_options.MaxDepth} 를 넘어 더 내려가지 않았다: {localDirectory}"));
            return Result.Ok();
        }

        var info = new DirectoryInfo(localDirectory);
        if (!info.Exists)
        {
            skipped.Add(new Failure(FailureKind.Local, $"로컬 디렉터리가 없다: {localDirectory}"));
            return Result.Ok();
        }

        // The remote directory is recorded before reading, so it stays in the plan even if reading
        // its entries fails below.
        directories.Add(remoteDirectory);

        FileSystemInfo[] entries;
        try
        {
            entries = info.GetFileSystemInfos();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // 내려가며 만나는 권한 실패를 통째로 흘려보내지 않고 건너뜀 목록에 남긴다.
            skipped.Add(new Failure(FailureKind.Local, $"로컬 디렉터리를 읽지 못했다: {ex.Message}"));
            return Result.Ok();
        }

        foreach (var entry in entries)
        {
            if (transfers.Count >= _options.MaxFiles)
            {
                return Result.Fail(FailureKind.Rejected,
                    $"파일이 {_options.MaxFiles} 개를 넘었다 — 잘라서 진행하지 않고 멈춘다. 범위를 좁혀 다시 하라");
            }

            // The Directory attribute decides whether to recurse. With FollowSymlinks on, a linked
            // directory is walked like a real one.
            var isDirectory = (entry.Attributes & FileAttributes.Directory) != 0;
            if (entry.LinkTarget is not null && !_options.FollowSymlinks)
            {
                skipped.Add(new Failure(FailureKind.Rejected, $"심볼릭 링크는 따라가지 않는다: {entry.FullName}"));
                continue;
            }

            if (!_options.Filter.Allows(entry.Name, isDirectory))
            {
                continue;
            }

            // Names that RemotePath will not accept as a child are skipped with the reason it
            // gives.
            if (!remoteDirectory.TryCombine(entry.Name, out var remote, out var reason))
            {
                skipped.Add(new Failure(FailureKind.Rejected, $"'{entry.Name}' 을 원격 이름으로 쓸 수 없다: {reason}"));
                continue;
            }

            if (isDirectory)
            {
                var descended = WalkUp(entry.FullName, remote, depth + 1, transfers, directories, skipped);
                if (descended.IsFailure)
                {
                    return descended;
                }

                continue;
            }

            transfers.Add(new TransferRequest
            {
                Remote = remote,
                LocalPath = entry.FullName,
                Direction = TransferDirection.Upload,
                Overwrite = _options.Overwrite,
                VerifyWith = _options.VerifyWith,
                PreserveTimestamp = _options.PreserveTimestamp,
            });
        }

        return Result.Ok();
    }
}

/// <summary>
/// Converts an untyped failure into a failed Result of the plan type, so the failure returned by
/// either walk passes straight to the caller.
/// </summary>
internal static class FailureExtensions
{
    public static Result<T> ToFailure<T>(this Failure failure) => Result<T>.Fail(failure);
}
