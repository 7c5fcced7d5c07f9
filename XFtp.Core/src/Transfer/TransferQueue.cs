/*
 * Holds transfer entries in memory behind one lock and decides which one runs next. Enqueue adds
 * an entry with a priority and a rising sequence number. TryStartNext picks the runnable entry
 * with the highest priority and the lowest sequence, then marks it running. The worker reports
 * back through Complete, ScheduleRetry or Fail. Changes by id go through Update, which finds the
 * entry and applies the change while holding the lock. Readers get copies through Snapshot, Counts
 * and HasPendingWork.
 */
using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 전송 큐. 진행 상태의 단일 출처라 스레드를 두지 않는다. 워커는 다음 작업을
/// 꺼내 시작하고 완료·실패를 다시 돌려보낸다.
///
/// 정렬은 우선순위, 같은 우선순위 안에서는 등록 순서다. 재연결로 끊긴 작업이
/// 같은 우선순위 안에서 맨 앞으로 와 연결이 불안정한 사이트에서 큐가 굶는 일을 막는다.
///
/// 정지 명령 자체는 이 클래스에 없다. 전송이 하나뿐이라 전송 쌍과 해제 진행을
/// 가진 <see cref="TransferScheduler"/>에서 한다.
/// </summary>
public sealed class TransferQueue
{
    private readonly Lock _gate = new();
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Counter behind Sequence. It is incremented atomically, so the first entry gets 1.
    /// </summary>
    private long _sequence;

    public Guid Enqueue(TransferRequest request, int priority = 0)
    {
        // Sequence is taken before the lock, so list order can differ from sequence order.
        // Selection compares Sequence, not list position.
        Entry entry = new(Guid.NewGuid(), request, priority, Interlocked.Increment(ref _sequence));
        using (_gate.EnterScope())
        {
            _entries.Add(entry);
        }

        return entry.Id;
    }

    /// <summary>대기 중이고 지금 시작해도 되는 가장 앞의 작업을 시작 상태로 바꾼다.</summary>
    public TransferSnapshot? TryStartNext(DateTimeOffset nowUtc)
    {
        using var _ = _gate.EnterScope();
        Entry? next = null;
        foreach (Entry entry in _entries)
        {
            if (!IsRunnable(entry, nowUtc))
            {
                continue;
            }

            // Higher priority wins, then lower sequence. For example, with A (priority 0, seq 1),
            // B (5, 3) and C (5, 2), C is picked because it ties B on priority and was registered
            // first.
            if (next is null
                || entry.Priority > next.Priority
                || (entry.Priority == next.Priority && entry.Sequence < next.Sequence))
            {
                next = entry;
            }
        }

        if (next is null)
        {
            return null;
        }

        // State and attempt count change inside the same lock as the search, so two workers
        // calling at once cannot start the same entry.
        next.State = TransferState.Running;
        next.AttemptCount++;
        return next.ToSnapshot();
    }

    public void Complete(Guid id, TransferOutcome outcome)
        => Update(id, entry =>
        {
            // A skipped outcome is still recorded but gives state Skipped, and any earlier failure
            // is cleared.
            entry.State = outcome.Skipped ? TransferState.Skipped : TransferState.Completed;
            entry.Outcome = outcome;
            entry.LastFailure = null;
        });

    /// <summary>재시도 가능한 실패. 분류는 호출자가 했다.</summary>
    public void ScheduleRetry(Guid id, Failure failure, DateTimeOffset readyAtUtc, string reason)
        => Update(id, entry =>
        {
            entry.State = TransferState.WaitingRetry;
            entry.LastFailure = failure;
            entry.LastRetryReason = reason;
            entry.RetryReadyAtUtc = readyAtUtc;
        });

    /// <summary>재시도하지 않을 실패.</summary>
    public void Fail(Guid id, Failure failure, string reason)
        => Update(id, entry =>
        {
            entry.State = TransferState.Failed;
            entry.LastFailure = failure;
            entry.LastRetryReason = reason;
            entry.RetryReadyAtUtc = null;
        });

    public void Cancel(Guid id)
        => Update(id, entry =>
        {
            entry.State = TransferState.Cancelled;
            entry.RetryReadyAtUtc = null;
        });

    public void Pause(Guid id)
        => Update(id, entry =>
        {
            // A running entry is left as it is. Only queued or retry-waiting entries become
            // paused, and their retry time is dropped.
            if (entry.State is TransferState.Queued or TransferState.WaitingRetry)
            {
                entry.State = TransferState.Paused;
                entry.RetryReadyAtUtc = null;
            }
        });

    /// <summary>일시정지된 작업을 다시 대기시킨다.</summary>
    public void Resume(Guid id)
        => Update(id, entry =>
        {
            if (entry.State == TransferState.Paused)
            {
                entry.State = TransferState.Queued;
            }
        });

    /// <summary>실패한 작업을 다시 대기시킨다. 재시도 횟수를 처음부터 쓴다.</summary>
    public void RetryFailed(Guid id)
        => Update(id, entry =>
        {
            if (entry.State == TransferState.Failed)
            {
                entry.State = TransferState.Queued;
                // Resets AttemptCount so the entry counts its attempts from zero again, and the
                // next TryStartNext makes it 1.
                entry.AttemptCount = 0;
                entry.RetryReadyAtUtc = null;
            }
        });

    public void ReportProgress(Guid id, TransferProgress progress)
        => Update(id, entry => entry.Progress = progress);

    public void SetPriority(Guid id, int priority)
        => Update(id, entry => entry.Priority = priority);

    public IReadOnlyList<TransferSnapshot> Snapshot()
    {
        using var _ = _gate.EnterScope();
        List<TransferSnapshot> result = new(_entries.Count);
        foreach (Entry entry in _entries)
        {
            result.Add(entry.ToSnapshot());
        }

        return result;
    }

    public IReadOnlyDictionary<TransferState, int> Counts()
    {
        // States with no entries are absent from the result rather than mapped to zero.
        Dictionary<TransferState, int> counts = new();
        using (_gate.EnterScope())
        {
            foreach (Entry entry in _entries)
            {
                counts[entry.State] = counts.GetValueOrDefault(entry.State) + 1;
            }
        }

        return counts;
    }

    /// <summary>끝나지 않은 작업이 남았는지. 종료 전에 중단을 묻는 데 쓴다.</summary>
    public bool HasPendingWork
    {
        get
        {
            using var _ = _gate.EnterScope();
            foreach (Entry entry in _entries)
            {
                // Paused and failed entries do not count as pending.
                if (entry.State is TransferState.Queued or TransferState.WaitingRetry or TransferState.Running)
                {
                    return true;
                }
            }

            return false;
        }
    }

    private static bool IsRunnable(Entry entry, DateTimeOffset nowUtc)
        => entry.State switch
        {
            TransferState.Queued => true,
            TransferState.WaitingRetry => entry.RetryReadyAtUtc is null || entry.RetryReadyAtUtc <= nowUtc,
            _ => false,
        };

    /// <summary>
    /// An unknown id is ignored without error, and the change runs while the lock is held.
    /// </summary>
    private void Update(Guid id, Action<Entry> change)
    {
        using var _ = _gate.EnterScope();
        foreach (Entry entry in _entries)
        {
            if (entry.Id == id)
            {
                change(entry);
                return;
            }
        }
    }

    private sealed class Entry
    {
        public Entry(Guid id, TransferRequest request, int priority, long sequence)
        {
            Id = id;
            Request = request;
            Sequence = sequence;
            Priority = priority;
        }

        public Guid Id { get; }
        public TransferRequest Request { get; }
        public long Sequence { get; }
        public int Priority { get; set; }
        public TransferState State { get; set; }
        public int AttemptCount { get; set; }
        public Failure? LastFailure { get; set; }
        public string? LastRetryReason { get; set; }
        public TransferOutcome? Outcome { get; set; }
        public TransferProgress? Progress { get; set; }
        public DateTimeOffset? RetryReadyAtUtc { get; set; }

        /// <summary>
        /// RetryReadyAtUtc and Sequence are not copied into the snapshot.
        /// </summary>
        public TransferSnapshot ToSnapshot() => new()
        {
            Id = Id,
            Request = Request,
            Priority = Priority,
            State = State,
            AttemptCount = AttemptCount,
            LastFailure = LastFailure,
            LastRetryReason = LastRetryReason,
            Outcome = Outcome,
            Progress = Progress,
        };
    }
}
