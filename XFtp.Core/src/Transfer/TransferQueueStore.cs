using System.Text.Json;
using System.Text.Json.Serialization;
using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 디스크에 기록하는 작업 한 건의 모양. 실행 중에 쓰는 <see cref="TransferSnapshot"/>
/// 과 따로 둔다. 저장 파일의 글자 모양을 실행 중의 내부 구조가 아니라 이 타입에
/// 고정하기 위해서다.
/// </summary>
public sealed record PersistedTransfer
{
    public required string SiteId { get; init; }
    public required string Remote { get; init; }
    public required string LocalPath { get; init; }
    public required TransferDirection Direction { get; init; }
    public OverwriteRule Overwrite { get; init; }
    public ChecksumAlgorithms VerifyWith { get; init; }
    public bool PreserveTimestamp { get; init; }
    public int Priority { get; init; }
    public TransferState State { get; init; }
}

/// <summary>
/// 전송 작업 목록을 파일에 쓰고 되읽는다. 앱을 껐다 켜도 같은 목록이 남도록 한다.
///
/// 한 파일에 쓰고, 사이트 식별자는 항목 안의 값으로 둔다.
///
/// 끝나거나 건너뛰었거나 취소된 작업은 쓰지 않는다. 다시 붙을 때 되살리지 않아야
/// 하고, 끝난 작업까지 두면 목록이 끝없이 불어난다.
/// </summary>
public sealed class TransferQueueStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public TransferQueueStore(string path) => _path = path;

    /// <summary>
    /// 현재 작업 목록을 써낸다. 끝났거나 건너뛰었거나 취소된 작업은 뺀다. 다른 사이트의 항목은 그대로 둔다.
    /// </summary>
    public async ValueTask<Result> SaveAsync(TransferQueue queue, string siteId, CancellationToken ct)
    {
        // Only this site's entries are replaced; a file that cannot be read is written anew.
        Result<IReadOnlyList<PersistedTransfer>> saved = await LoadAsync(ct).ConfigureAwait(false);
        List<PersistedTransfer> keep = saved.IsSuccess ? saved.Value.Where(item => item.SiteId != siteId).ToList() : new();
        // Snapshot copies the entries under the queue lock, so the save does not block the queue
        // while it writes.
        foreach (TransferSnapshot entry in queue.Snapshot())
        {
            if (entry.State is TransferState.Completed or TransferState.Skipped or TransferState.Cancelled)
            {
                continue;
            }

            keep.Add(new PersistedTransfer
            {
                SiteId = siteId,
                Remote = entry.Request.Remote.Value,
                LocalPath = entry.Request.LocalPath,
                Direction = entry.Request.Direction,
                Overwrite = entry.Request.Overwrite,
                VerifyWith = entry.Request.VerifyWith,
                PreserveTimestamp = entry.Request.PreserveTimestamp,
                Priority = entry.Priority,

                // 실행 중이거나 재시도를 기다리던 작업은 다음 실행에서 대기로 되살린다.
                State = entry.State is TransferState.WaitingRetry or TransferState.Running
                    ? TransferState.Queued
                    : entry.State,
            });
        }

        try
        {
            // GetFullPath turns a bare file name into a full path so the directory can be found
            // and created.
            string? dir = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // 임시 파일에 쓰고 덮어써, 쓰는 도중에 앱이 꺼져도 목록이 반만 남지 않는다.
            string temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(keep, Options), new System.Text.UTF8Encoding(false), ct).ConfigureAwait(false);
            // Move with overwrite replaces the old file in one step, so a reader sees either the
            // old list or the new one.
            File.Move(temp, _path, overwrite: true);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail(FailureKind.Local, "큐를 저장하지 못했다: " + ex.Message);
        }
    }

    /// <summary>
    /// 저장된 목록을 읽는다. 파일이 없으면 빈 목록이다. 사이트 식별자가 다른 항목도
    /// 나온다. 어떤 사이트의 목록으로 붙일지 고르는 일은 불러온 쪽이 한다.
    /// </summary>
    public async ValueTask<Result<IReadOnlyList<PersistedTransfer>>> LoadAsync(CancellationToken ct)
    {
        // A missing file means nothing was saved, so it is treated as an empty list rather than an
        // error.
        if (!File.Exists(_path))
        {
            return Result<IReadOnlyList<PersistedTransfer>>.Ok(Array.Empty<PersistedTransfer>());
        }

        try
        {
            string json = await File.ReadAllTextAsync(_path, System.Text.Encoding.UTF8, ct).ConfigureAwait(false);
            PersistedTransfer[]? loaded = JsonSerializer.Deserialize<PersistedTransfer[]>(json, Options);
            // A file that holds JSON null deserializes to null and is treated as an empty list.
            return Result<IReadOnlyList<PersistedTransfer>>.Ok(loaded ?? Array.Empty<PersistedTransfer>());
        }
        catch (JsonException ex)
        {
            return Result<IReadOnlyList<PersistedTransfer>>.Fail(FailureKind.Local, "큐 파일을 읽을 수 없다(형식 오류): " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<IReadOnlyList<PersistedTransfer>>.Fail(FailureKind.Local, "큐 파일을 읽지 못했다: " + ex.Message);
        }
    }

    /// <summary>읽은 항목을 전송 큐에 넣는다. 일시정지였던 항목은 일시정지로 돌린다.</summary>
    public static IReadOnlyList<Failure> Restore(TransferQueue queue, IReadOnlyList<PersistedTransfer> items)
    {
        List<Failure> problems = new();
        foreach (PersistedTransfer item in items)
        {
            // An entry whose path no longer parses is skipped and reported, so the other entries
            // are still restored.
            if (!RemotePath.TryParse(item.Remote, out RemotePath remote, out string reason))
            {
                problems.Add(new Failure(FailureKind.Local, "저장된 원격 경로를 쓸 수 없다: " + reason, item.Remote));
                continue;
            }

            // Restored jobs get new ids and new sequences, so arrival order becomes the file's
            // order, not the order they had before.
            Guid id = queue.Enqueue(new TransferRequest
            {
                Remote = remote,
                LocalPath = item.LocalPath,
                Direction = item.Direction,
                Overwrite = item.Overwrite,
                VerifyWith = item.VerifyWith,
                PreserveTimestamp = item.PreserveTimestamp,
            }, item.Priority);

            // Pause works only from Queued, and Enqueue has just made it Queued. A saved Failed
            // state is not restored and comes back as Queued.
            if (item.State == TransferState.Paused)
            {
                queue.Pause(id);
            }
        }

        return problems;
    }
}
