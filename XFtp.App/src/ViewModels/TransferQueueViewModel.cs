using System.Collections.ObjectModel;
using XFtp.Abstractions;
using XFtp.Core.Filters;
using XFtp.Core.Transfer;

namespace XFtp.App.ViewModels;

/// <summary>
/// 전송 큐의 사용자 쪽 모습.
/// 큐 한 줄씩, 스냅샷마다 그 줄을 새로 만든다.
/// </summary>
public sealed class TransferQueueViewModel : ObservableBase
{
    /// <summary>
    /// Rows are rebuilt from this queue's snapshots on every refresh, so the three collections
    /// never hold state of their own.
    /// </summary>
    private readonly TransferQueue _queue;
    private readonly RateLimiter _rate;
    private CancellationTokenSource? _queueCancel;
    private Task<Result>? _queueRunner;
    private long _speedLimitBytesPerSecond;
    private string _statusText = string.Empty;
    private MessageLogViewModel _log;

    /// <summary>메시지 로그 기록기를 받는다.</summary>
    public TransferQueueViewModel(MessageLogViewModel log)
    {
        _log = log;
        _queue = new TransferQueue();
        _rate = new RateLimiter(bytesPerSecond: 0);
        Pending = [];
        Failed = [];
        Finished = [];
    }

    /// <summary>상태 표시줄에 놓는 한 줄 요약.</summary>
    public string StatusText
    {
        get { return _statusText; }
        private set { Set(ref _statusText, value); }
    }

    /// <summary>대기·실행·멈춤 중인 줄.</summary>
    public ObservableCollection<QueueRowViewModel> Pending { get; }

    /// <summary>사용자 확인을 기다리는 줄 — 자동으로 다시 돌리지 않는다.</summary>
    public ObservableCollection<QueueRowViewModel> Failed { get; }

    /// <summary>성공·건너뜀.</summary>
    public ObservableCollection<QueueRowViewModel> Finished { get; }

    /// <summary>초당 바이트 속도 제한 (0 이하면 제한 없음).</summary>
    public long SpeedLimitBytesPerSecond
    {
        get => _speedLimitBytesPerSecond;
        set
        {
            if (Set(ref _speedLimitBytesPerSecond, value))
            {
                _rate.BytesPerSecond = value;
                _log.Info(value <= 0 ? "속도 제한 해제" : $"속도 제한 {value / 1024:N0} KB/s");
            }
        }
    }

    // ---- 큐 넣기 ---------------------------------------------------------

    /// <summary>
    /// 골라 둔 항목을 다운로드 요청으로 바꿔 큐에 넣는다.
    /// 그 폴더 바로 아래 항목만 — 폴더를 고르면 경고만 남기고 빠진다.
    /// </summary>
    public void EnqueueDownload(IEnumerable<FileRowViewModel> rows, string localDirectory, OverwriteRule rule)
    {
        int added = 0;

        foreach (FileRowViewModel row in rows)
        {
            // A row without a remote path is skipped silently; only directories produce a warning.
            if (row.RemotePath is not { } remote || row.IsDirectory)
            {
                if (row.IsDirectory)
                {
                    _log.Warn(new Failure(FailureKind.Unsupported,
                        "디렉터리 재귀 전송은 아직 없다: " + row.Name, null, null));
                }

                continue;
            }

            _queue.Enqueue(new TransferRequest
            {
                Remote = remote,
                LocalPath = Path.Combine(localDirectory, row.Name),
                Direction = TransferDirection.Download,
                Overwrite = rule,
                PreserveTimestamp = true,
            });

            added++;
        }

        RefreshQueueViews();
        if (added > 0)
        {
            _log.Info($"내려받기 {added}개를 큐에 넣었다");
        }
    }

    /// <summary>다운로드 대칭 — 골라 둔 로컬 항목을 원격 폴더로.</summary>
    public void EnqueueUpload(IEnumerable<FileRowViewModel> rows, string remoteDirectory, OverwriteRule rule)
    {
        // The target directory is checked once up front; a bad path rejects the whole batch before
        // anything is queued.
        if (!RemotePath.TryParse(remoteDirectory, out RemotePath directory, out string why))
        {
            _log.Warn(new Failure(FailureKind.Rejected,
                "원격 경로를 알 수 없다: " + why, null, null));
            return;
        }

        int added = 0;

        foreach (FileRowViewModel row in rows)
        {
            if (row.IsDirectory)
            {
                _log.Warn(new Failure(FailureKind.Unsupported,
                    "디렉터리 재귀 전송은 아직 없다: " + row.Name, null, null));
                continue;
            }

            // A name that cannot form a remote path skips only that row, and the rest are still
            // queued.
            if (!directory.TryCombine(row.Name, out RemotePath target, out string problem))
            {
                _log.Warn(new Failure(FailureKind.Rejected,
                    $"'{row.Name}' 를 원격 이름으로 쓸 수 없다: {problem}", null, null));
                continue;
            }

            _queue.Enqueue(new TransferRequest
            {
                Remote = target,
                LocalPath = row.FullPath,
                Direction = TransferDirection.Upload,
                Overwrite = rule,
                PreserveTimestamp = true,
            });

            added++;
        }

        RefreshQueueViews();
        if (added > 0)
        {
            _log.Info($"올리기 {added}개를 큐에 넣었다");
        }
    }

    /// <summary>
    /// 골라 둔 항목을 다운로드 큐에 넣는다.
    /// 파일은 그대로 넣고, 폴더는 빌린 연결 하나로 필터를 거친 계획을 세워
    /// 로컬 폴더를 만든 뒤 계획된 전송을 큐에 넣는다.
    /// </summary>
    public async Task EnqueueRecursiveDownloadAsync(
        IBackendPool? pool,
        IReadOnlyList<FileRowViewModel> rows,
        string localDirectory,
        NameFilter? filter,
        OverwriteRule rule,
        CancellationToken ct)
    {
        if (pool is null)
        {
            _log.Warn(new Failure(FailureKind.Unsupported, "연결되어 있지 않다", null, null));
            return;
        }

        // A single leased connection serves all of the planning, and the finally below returns it
        // even when planning throws or is cancelled.
        Result<IBackendLease> lease = await pool.RentAsync(ct);
        if (lease.IsFailure)
        {
            _log.Warn(lease.Failure);
            return;
        }

        var planner = new TransferPlanner(new PlanOptions { Filter = filter, Overwrite = rule });
        int added = 0;
        try
        {
            foreach (FileRowViewModel row in rows)
            {
                if (row.RemotePath is not { } remote)
                {
                    continue;
                }

                if (!row.IsDirectory)
                {
                    _queue.Enqueue(new TransferRequest
                    {
                        Remote = remote,
                        LocalPath = Path.Combine(localDirectory, row.Name),
                        Direction = TransferDirection.Download,
                        Overwrite = rule,
                        PreserveTimestamp = true,
                    });
                    added++;
                    continue;
                }

                string local = Path.Combine(localDirectory, row.Name);
                // ConfigureAwait(true) keeps the continuation on the UI context, because the loop
                // goes on to enqueue and later refresh bound collections.
                Result<TransferPlan> planned = await planner
                    .PlanDownloadAsync(lease.Value.Backend, remote, local, ct)
                    .ConfigureAwait(true);
                if (planned.IsFailure)
                {
                    _log.Warn(planned.Failure);
                    continue;
                }

                foreach (Failure skipped in planned.Value.Skipped)
                {
                    _log.Warn(skipped);
                }

                // Create the plan's local directories up front; the files themselves
                // are downloaded through the queue.
                foreach (string directory in planned.Value.LocalDirectories)
                {
                    // Folders are created even when their file transfers are filtered out, so an
                    // empty tree can remain on disk.
                    Directory.CreateDirectory(directory);
                }

                foreach (TransferRequest request in planned.Value.Transfers)
                {
                    _queue.Enqueue(request);
                    added++;
                }
            }
        }
        finally
        {
            await lease.Value.DisposeAsync();
        }

        RefreshQueueViews();
        // Unlike the non-recursive paths, this logs even when nothing was added, for example with
        // 0.
        _log.Info($"내려받기 {added}개를 큐에 넣었다");
    }

    /// <summary>골라 둔 로컬 항목을 원격 폴더로 올린다 — 폴더는 필터를 거친 계획으로 넣는다.</summary>
    public void EnqueueRecursiveUpload(
        IReadOnlyList<FileRowViewModel> rows,
        string remoteDirectory,
        NameFilter? filter,
        OverwriteRule rule)
    {
        if (!RemotePath.TryParse(remoteDirectory, out RemotePath directory, out string why))
        {
            _log.Warn(new Failure(FailureKind.Rejected,
                "원격 경로를 알 수 없다: " + why, null, null));
            return;
        }

        var planner = new TransferPlanner(new PlanOptions { Filter = filter, Overwrite = rule });
        int added = 0;
        foreach (FileRowViewModel row in rows)
        {
            if (!directory.TryCombine(row.Name, out RemotePath target, out string problem))
            {
                _log.Warn(new Failure(FailureKind.Rejected,
                    $"'{row.Name}': {problem}", null, null));
                continue;
            }

            if (!row.IsDirectory)
            {
                _queue.Enqueue(new TransferRequest
                {
                    Remote = target,
                    LocalPath = row.FullPath,
                    Direction = TransferDirection.Upload,
                    Overwrite = rule,
                    PreserveTimestamp = true,
                });
                added++;
                continue;
            }

            // Upload planning reads only the local tree, so no connection is needed; remote
            // folders are created at transfer time.
            Result<TransferPlan> planned = planner.PlanUpload(row.FullPath, target);
            if (planned.IsFailure)
            {
                _log.Warn(planned.Failure);
                continue;
            }

            foreach (Failure skipped in planned.Value.Skipped)
            {
                _log.Warn(skipped);
            }

            foreach (TransferRequest request in planned.Value.Transfers)
            {
                _queue.Enqueue(request);
                added++;
            }
        }

        RefreshQueueViews();
        _log.Info($"올리기 {added}개를 큐에 넣었다 (필요한 원격 폴더는 전송 중에 만든다)");
    }

    /// <summary>큐를 돌린다 — 풀은 그때그때 받아 둔 것을 넘긴다.</summary>
    public void Start(IBackendPool? pool)
    {
        if (pool is null)
        {
            _log.Warn(new Failure(FailureKind.Unsupported, "연결되어 있지 않아 큐를 돌릴 수 없다", null, null));
            return;
        }

        // A second Start while the runner is still going is ignored, so only one scheduler drains
        // the queue at a time.
        if (_queueRunner is { IsCompleted: false })
        {
            return; // 이미 돌고 있다
        }

        // The previous source is disposed only after its runner has completed, so no live token is
        // torn down.
        _queueCancel?.Dispose();
        _queueCancel = new CancellationTokenSource();

        var engine = new FileTransferEngine(TimeProvider.System, _rate);
        var scheduler = new TransferScheduler(engine);
        CancellationToken ct = _queueCancel.Token;

        // The scheduler runs off the UI thread; WatchQueueAsync stays on the calling context,
        // because it touches the bound collections.
        _queueRunner = Task.Run(() => scheduler.RunAsync(pool, _queue, ct), ct);
        // The watcher is fire-and-forget. Its own catch absorbs cancellation, and any result
        // failure reaches the log rather than an unobserved task.
        _ = WatchQueueAsync(ct);

        StatusText = "전송 중…";
    }

    /// <summary>큐 전체를 세워 둔다.</summary>
    public void Stop()
    {
        _queueCancel?.Cancel();
        StatusText = "전송을 멈췄다";
    }

    /// <summary>한 줄의 순번을 한 계단 올리거나 내린다.</summary>
    public void Nudge(Guid id, int delta)
    {
        // The new priority is relative to the current one, so the id must be looked up in a
        // snapshot first; an unknown id changes nothing.
        foreach (TransferSnapshot snapshot in _queue.Snapshot())
        {
            if (snapshot.Id == id)
            {
                _queue.SetPriority(id, snapshot.Priority + delta);
                break;
            }
        }

        RefreshQueueViews();
    }

    /// <summary>이 한 줄의 전송을 멈춘다.</summary>
    public void Pause(Guid id) { _queue.Pause(id); RefreshQueueViews(); }

    /// <summary>멈춘 한 줄을 다시 대기 상태로.</summary>
    public void Resume(Guid id) { _queue.Resume(id); RefreshQueueViews(); }

    // ---- 큐 저장·불러오기 -------------------------------------------------

    /// <summary>
    /// 큐를 사이트 식별자 <paramref name="siteId"/> 와 함께 디스크에 쓴다.
    /// 실패는 메시지 로그에 남긴다.
    /// </summary>
    public async Task SaveAsync(string path, string? siteId, CancellationToken ct)
    {
        // A queue without a site id is not written, because restoring it would have no site to
        // attach to.
        if (siteId is null)
        {
            _log.Warn(new Failure(FailureKind.Unsupported, "연결된 사이트가 없어 큐를 저장하지 않았다", null, null));
            return;
        }
        var store = new TransferQueueStore(path);
        Result saved = await store.SaveAsync(_queue, siteId, ct);
        if (saved.IsFailure)
        {
            _log.Warn(saved.Failure);
            return;
        }

        _log.Info("큐를 저장했다: " + path);
    }

    /// <summary>
    /// 큐 파일을 읽어 지금 큐에 되살린다. 사이트 <paramref name="siteId"/> 의 항목만 (null 이면 모두).
    /// 되살리지 못한 항목은 경고로 남긴다.
    /// </summary>
    public async Task LoadAsync(string path, string? siteId, CancellationToken ct)
    {
        var store = new TransferQueueStore(path);
        Result<IReadOnlyList<PersistedTransfer>> loaded = await store.LoadAsync(ct);
        if (loaded.IsFailure)
        {
            _log.Warn(loaded.Failure);
            return;
        }

        // The file keeps every site's entries, so only the connected site's are restored; with no
        // site connected, every entry is.
        IReadOnlyList<PersistedTransfer> items = siteId is null ? loaded.Value : [.. loaded.Value.Where(item => item.SiteId == siteId)];
        // Restore keeps going past bad entries, so the logged count can exceed the number actually
        // restored by issues.Count.
        IReadOnlyList<Failure> issues = TransferQueueStore.Restore(_queue, items);
        foreach (Failure issue in issues)
        {
            _log.Warn(issue);
        }

        RefreshQueueViews();
        _log.Info($"큐를 읽었다: {items.Count}개 (쓸 수 없는 항목 {issues.Count}개)");
    }

    /// <summary>실패한 줄을 모두 대기로 돌린다.</summary>
    public void RetryFailed()
    {
        // The Failed collection is not changed until RefreshQueueViews runs after the loop, so
        // enumerating it here is safe from modification.
        foreach (QueueRowViewModel row in Failed)
        {
            _queue.RetryFailed(row.Id);
        }

        RefreshQueueViews();
    }

    private async Task WatchQueueAsync(CancellationToken ct)
    {
        try
        {
            // The loop ends once the queue has no pending work, even if the runner is still
            // finishing; the runner is awaited below before the final refresh.
            while (!ct.IsCancellationRequested && _queue.HasPendingWork)
            {
                RefreshQueueViews();
                await Task.Delay(TimeSpan.FromMilliseconds(QueueRefreshIntervalMilliseconds), ct).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // 사용자가 멈춘 것은 정상 종료로 본다.
        }

        // WhenAny waits for the runner without throwing, however it ends.
        if (_queueRunner is { } runner)
        {
            await Task.WhenAny(runner).ConfigureAwait(true);
        }

        RefreshQueueViews();

        // The runner's Result is read only after a successful finish; a cancelled or faulted
        // runner falls through to the count summary.
        if (_queueRunner is { IsCompletedSuccessfully: true })
        {
            Result result = await _queueRunner.ConfigureAwait(true);
            if (result.IsFailure)
            {
                _log.Warn(result.Failure);
                StatusText = "전송을 멈췄다 — 사용자 확인이 필요하다";
                return;
            }
        }

        StatusText = DescribeQueue();
    }

    private void RefreshQueueViews()
    {
        Pending.Clear();
        Failed.Clear();
        Finished.Clear();

        // Rows follow the run order: higher priority first, then arrival (the sort is stable), as
        // TransferQueue.TryStartNext picks them.
        foreach (TransferSnapshot snapshot in _queue.Snapshot().OrderByDescending(s => s.Priority))
        {
            var row = new QueueRowViewModel(snapshot);
            // This relies on the enum order: every state below Completed counts as still pending,
            // and anything past it other than Failed goes to Finished.
            if (snapshot.State < TransferState.Completed)
            {
                Pending.Add(row);
            }
            else if (snapshot.State == TransferState.Failed)
            {
                Failed.Add(row);
            }
            else
            {
                Finished.Add(row);
            }
        }
    }

    private string DescribeQueue()
    {
        IReadOnlyDictionary<TransferState, int> counts = _queue.Counts();
        return string.Create(System.Globalization.CultureInfo.CurrentCulture,
            $"완료 {counts.GetValueOrDefault(TransferState.Completed)} · " +
            $"건너뜀 {counts.GetValueOrDefault(TransferState.Skipped)} · " +
            $"실패 {counts.GetValueOrDefault(TransferState.Failed)}");
    }

    private const int QueueRefreshIntervalMilliseconds = 250;
}

/// <summary>전송 목록의 한 줄 — 스냅샷 하나를 화면에 놓을 문자열로 바꾼다.</summary>
public sealed class QueueRowViewModel
{
    public QueueRowViewModel(TransferSnapshot snapshot)
    {
        Id = snapshot.Id;
        Name = snapshot.Request.Remote.Name;
        DirectionText = snapshot.Request.Direction == TransferDirection.Download ? "↓ 내려받기" : "↑ 올리기";
        Remote = snapshot.Request.Remote.Value;
        Local = snapshot.Request.LocalPath;
        StateText = snapshot.State.ToString();
        // A fraction of 0.42 gives 42. With no progress yet, the null propagates and the value
        // falls back to 0.
        Percent = snapshot.Progress?.Fraction * 100 ?? 0;
        AttemptText = snapshot.AttemptCount > 1 ? $"{snapshot.AttemptCount}번째 시도" : string.Empty;
        // Precedence is retry reason, then failure, then verification text; only the first
        // non-null one is shown.
        Detail = snapshot.LastRetryReason ?? snapshot.LastFailure?.ToString() ?? snapshot.Outcome?.Verification ?? string.Empty;
        ServerResponse = snapshot.LastFailure?.ServerResponse ?? string.Empty;
        Headline = BuildHeadline(snapshot);
        FailureLine = BuildFailureLine(snapshot);
    }

    /// <summary>줄 식별자 (TransferId).</summary>
    public Guid Id { get; }

    /// <summary>원격 파일 이름.</summary>
    public string Name { get; }

    /// <summary>↓ 내려받기 또는 ↑ 올리기의 표시 문자열.</summary>
    public string DirectionText { get; }

    /// <summary>원격 경로.</summary>
    public string Remote { get; }

    /// <summary>로컬 경로.</summary>
    public string Local { get; }

    /// <summary>상태 문자열.</summary>
    public string StateText { get; }

    /// <summary>진행률 백분율 (0~100).</summary>
    public double Percent { get; }

    /// <summary>N번째 시도 — 첫 시도면 빈 문자열.</summary>
    public string AttemptText { get; }

    /// <summary>재시도 사유, 마지막 실패, 검증 결과 중 처음 있는 것. 없으면 빈 문자열.</summary>
    public string Detail { get; }

    /// <summary>마지막 실패의 서버 응답 전문. 없으면 빈 문자열.</summary>
    public string ServerResponse { get; }

    /// <summary>목록 한 줄에 놓는 요약 (방향·이름·상태·<see cref="AttemptText"/>).</summary>
    public string Headline { get; }

    /// <summary>마지막 실패의 사유와 서버 응답 전문 — 응답이 없으면 사유만.</summary>
    public string FailureLine { get; }

    private static string BuildFailureLine(TransferSnapshot snapshot)
    {
        string reason = snapshot.LastRetryReason ?? snapshot.LastFailure?.Message ?? string.Empty;
        string transcript = snapshot.LastFailure?.ServerResponse ?? string.Empty;
        return transcript.Length == 0
            ? reason
            : reason + "  ⟨" + transcript.ReplaceLineEndings(" ") + "⟩";
    }

    private static string BuildHeadline(TransferSnapshot snapshot)
    {
        string direction = snapshot.Request.Direction == TransferDirection.Download ? "↓" : "↑";
        string attempt = snapshot.AttemptCount > 1 ? $" · {snapshot.AttemptCount}번째 시도" : string.Empty;
        return $"{direction} {snapshot.Request.Remote.Name} · {snapshot.State}{attempt}";
    }
}
