/*
 * Hands out byte allowances from a token bucket whose capacity is one second of the configured
 * rate, refilled by elapsed time on the injected clock under one lock. A caller asks for a chunk
 * size, gets at most what is available, and waits while less than one byte remains; a rate of zero
 * or below returns the full request at once.
 */
namespace XFtp.Core.Transfer;

/// <summary>
/// 전송 대역폭을 제한하는 공용 측정기다. 데이터 복사 루프가 조각마다 이곳에서 몫을 받아,
/// "느리게 받기"가 백엔드마다 다르게 구현되는 일을 막는다.
/// 처리량을 0 이하로 두면 제한은 꺼진다.
/// </summary>
public sealed class RateLimiter
{
    private readonly TimeProvider _time;
    private long _bytesPerSecond;
    private double _available;
    private long _lastRefillTicks;
    private readonly Lock _gate = new();

    /// <summary>제한이 꺼진 공유 인스턴스다.</summary>
    public static RateLimiter Unlimited { get; } = new(bytesPerSecond: 0);

    public RateLimiter(long bytesPerSecond, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _bytesPerSecond = bytesPerSecond;
        _available = Math.Max(0, bytesPerSecond);
        _lastRefillTicks = _time.GetTimestamp();
    }

    public long BytesPerSecond
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _bytesPerSecond;
        }
        set
        {
            using var scope = _gate.EnterScope();
            _bytesPerSecond = value;
            _available = Math.Min(_available, Math.Max(0, value));
        }
    }

    /// <summary>조각 크기만큼 몫을 받는다. 몫이 모자라면 채워질 때까지 기다린 뒤 깎은 크기를 돌려준다.</summary>
    public async ValueTask<int> AcquireAsync(int desired, CancellationToken ct)
    {
        if (desired <= 0)
        {
            return 0;
        }

        while (true)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan wait;
            using (_gate.EnterScope())
            {
                if (_bytesPerSecond <= 0)
                {
                    return desired;
                }
                Refill();
                if (_available >= 1)
                {
                    // Grants can be partial: with 30 000.6 available and 131 072 desired, 30 000
                    // is granted and 0.6 carries over.
                    int granted = (int)Math.Min(desired, _available);
                    _available -= granted;
                    return granted;
                }
                // Time until one byte accrues: at 1000 B/s with 0.2 left that is 0.8 ms, raised to
                // the 5 ms floor.
                wait = TimeSpan.FromSeconds((1 - _available) / _bytesPerSecond);
            }

            await Task.Delay(wait < TimeSpan.FromMilliseconds(5) ? TimeSpan.FromMilliseconds(5) : wait, _time, ct)
                .ConfigureAwait(false);
        }
    }

    private void Refill()
    {
        long now = _time.GetTimestamp();
        double elapsed = _time.GetElapsedTime(_lastRefillTicks, now).TotalSeconds;
        _lastRefillTicks = now;
        if (elapsed <= 0)
        {
            return;
        }
        // Example: rate 1000 with 200 available after 0.5 s gives 700; after 5 s it is capped at
        // 1000.
        _available = Math.Min(_bytesPerSecond, _available + elapsed * _bytesPerSecond);
    }
}
