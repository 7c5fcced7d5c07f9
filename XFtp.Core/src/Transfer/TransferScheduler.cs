using XFtp.Abstractions;

namespace XFtp.Core.Transfer;
/// <summary>TransferQueue를 슬롯 수만큼 병행 소비하며 FileTransferEngine으로 실행하는 워커 루프.</summary>
public sealed class TransferScheduler
{
    private readonly FileTransferEngine _engine;
    private readonly RetryPolicy _retry;
    private readonly TimeProvider _time;
    private readonly Func<double> _jitter;

    public TransferScheduler(FileTransferEngine engine, RetryPolicy? retry = null, TimeProvider? time = null,
        Func<double>? jitter = null)
    {
        _engine = engine;
        _retry = retry ?? RetryPolicy.Default;
        _time = time ?? TimeProvider.System;
        _jitter = jitter ?? Random.Shared.NextDouble;
    }

    /// <summary>큐를 소진할 때까지 병행 실행하고, 워커 중 첫 실패를 반환한다.</summary>
    public async Task<Result> RunAsync(IBackendPool pool, TransferQueue queue, CancellationToken ct)
    {
        // One worker per pool slot, at least one, so a pool reporting 0 or a negative limit still
        // drains the queue.
        int workers = Math.Max(1, pool.MaxConcurrency);
        var tasks = new Task<Result>[workers];
        for (int i = 0; i < workers; i++)
            tasks[i] = WorkAsync(pool, queue, ct);
        // All workers are awaited before any failure is returned, so no transfer is left running;
        // the first failure in worker order wins, not the earliest in time.
        foreach (Result r in await Task.WhenAll(tasks).ConfigureAwait(false))
            if (r.IsFailure) return r;
        return Result.Ok();
    }

    /// <summary>다음 아이템을 꺼내 실행한다. 실행할 아이템이 없고 대기 작업도 없으면 종료한다.</summary>
    private async Task<Result> WorkAsync(IBackendPool pool, TransferQueue queue, CancellationToken ct)
    {
        for (;;)
        {
            if (ct.IsCancellationRequested)
                break;
            TransferSnapshot? item = queue.TryStartNext(_time.GetUtcNow());
            if (item is null)
            {
                // An empty pick with pending work means items are waiting on retry backoff or held
                // by other workers; polling every 50 ms keeps this worker alive to take them.
                if (!queue.HasPendingWork)
                    break;
                // Delay goes through the injected TimeProvider so tests can advance time, and
                // cancellation ends the wait by throwing.
                await Task.Delay(TimeSpan.FromMilliseconds(50), _time, ct).ConfigureAwait(false);
                continue;
            }
            Result r = await RunOneAsync(pool, queue, item, ct).ConfigureAwait(false);
            if (r.IsFailure)
                return r;
        }
        return Result.Ok();
    }

    /// <summary>슬롯을 대여해 아이템 하나를 전송하고 결과를 큐에 기록한다.</summary>
    private async Task<Result> RunOneAsync(IBackendPool pool, TransferQueue queue, TransferSnapshot item,
        CancellationToken ct)
    {
        // A failed rent goes through the same retry path as a failed transfer, counted against the
        // item's attempts.
        Result<IBackendLease> rent = await pool.RentAsync(ct).ConfigureAwait(false);
        if (rent.IsFailure)
            return Handle(queue, item, rent.Failure);

        Result<TransferOutcome> outcome;
        await using (IBackendLease lease = rent.Value)
        {
            var progress = new Progress<TransferProgress>(p => queue.ReportProgress(item.Id, p));
            try
            {
                outcome = await _engine.RunAsync(lease.Backend, item.Request, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not turned into a failure result, so it never triggers a retry
                // and always ends the whole run.
                queue.Cancel(item.Id); // 취소는 큐에 기록하고 다시 던진다.
                throw;
            }
            catch (Exception ex)
            {
                // 예상 못 한 예외는 실패 결과로 바꿔 공통 처리로 넘긴다.
                outcome = Result<TransferOutcome>.Fail(FailureKind.Local,
                    $"전송 중 예상 못 한 예외: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // Handled after the lease is disposed, so the slot is free before any retry is scheduled.
        if (outcome.IsFailure)
        {
            return Handle(queue, item, outcome.Failure);
        }

        queue.Complete(item.Id, outcome.Value);
        return Result.Ok();
    }

    /// <summary>대여 실패·전송 실패 공통 처리: 재시도 가능이면 큐에 백오프 대기, 아니면 실패 기록 후
    /// 사용자 결정이 필요한 실패만 반환한다.</summary>
    private Result Handle(TransferQueue queue, TransferSnapshot item, Failure failure)
    {
        RetryDecision d = _retry.Decide(failure, item.AttemptCount, _jitter());
        if (d.ShouldRetry)
        {
            queue.ScheduleRetry(item.Id, failure, _time.GetUtcNow() + d.Delay, d.Reason);
            return Result.Ok();
        }
        queue.Fail(item.Id, failure, d.Reason);
        // Only failures needing a user decision stop the worker; other final failures are recorded
        // and the worker moves on.
        return failure.NeedsUserDecision ? Result.Fail(failure) : Result.Ok();
    }
}
