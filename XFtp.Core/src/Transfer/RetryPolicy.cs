using System.Globalization;
using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 재시도 결정. 장황한 튜플 대신 이름을 붙인다.
/// </summary>
public readonly record struct RetryDecision(bool ShouldRetry, TimeSpan Delay, string Reason);

/// <summary>
/// 실패 종류를 보고 재시도 여부를 정하는 정책.
///
/// <para><b>판단 규칙</b> — <see cref="FailureKind"/> 전부에 대한 결정을 명시한다.</para>
///
/// <para>재시도 백오프는 **지터를 넣는다**. 동기화 대상이 복수 작업자라 동일 간격 재시도로 서버를 두드리면
/// 실패 순간에 다 같이 되살아난다. 지터 난수는 인수로 받아 테스트에서 고정한다.</para>
/// </summary>
public sealed record RetryPolicy
{
    /// <summary>기본 정책.</summary>
    public static RetryPolicy Default { get; } = new();

    /// <summary>재시도하지 않는 정책. 첫 시도 실패가 최종 실패다.</summary>
    public static RetryPolicy None { get; } = new() { MaxAttempts = 1 };

    /// <summary>최대 시도 횟수 (첫 시도 포함).</summary>
    public int MaxAttempts { get; init; } = 5;

    /// <summary>첫 재시도 전 대기.</summary>
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>시도마다 대기를 몇 배로 늘릴지.</summary>
    public double Multiplier { get; init; } = 2.0;

    /// <summary>대기 상한. 지수 증가가 무한대로 늘지 않게 한다.</summary>
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>±비율 지터 (0.2 = 기본 대기의 ±20%).</summary>
    public double JitterFraction { get; init; } = 0.2;

    /// <summary>지정 실패·시도 횟수에서 재시도 여부를 정한다.</summary>
    /// <param name="failure">발생한 실패.</param>
    /// <param name="attemptsSoFar">지금까지의 시도 횟수 (첫 시도는 1).</param>
    /// <param name="jitterSample">지터 난수 [0,1]. 테스트는 고정 값을 넣는다.</param>
    public RetryDecision Decide(Failure failure, int attemptsSoFar, double jitterSample)
    {
        // Non-retryable kinds stop before the attempt count is checked, so their reason text
        // always wins over the exhausted-attempts message.
        if (!IsRetryable(failure, out var policyReason))
            return new RetryDecision(false, TimeSpan.Zero, policyReason);

        // attemptsSoFar counts the first try, so with the default MaxAttempts of 5 a failure on
        // attempt 5 stops here; None (1) never retries.
        if (attemptsSoFar >= MaxAttempts)
            return new RetryDecision(false, TimeSpan.Zero,
                string.Create(CultureInfo.InvariantCulture, $"일시적 실패였지만 {MaxAttempts}번 시도해도 안 됐다"));

        // Delay uses the attempt that just failed: attempt 1 gives 1s, attempt 2 gives 2s, attempt
        // 3 gives 4s, all before jitter.
        var delay = ComputeDelay(attemptsSoFar, jitterSample);
        // 대기 초수는 진단용 인간 메시지라 표현 형식을 고정한다.
        return new RetryDecision(true, delay,
            string.Create(CultureInfo.InvariantCulture, $"일시적 실패 — {delay.TotalSeconds:F1}초 뒤 {attemptsSoFar + 1}번째 시도 (최대 {MaxAttempts})"));
    }

    /// <summary>
    /// 실패가 재시도 대상인지 판단한다.
    /// </summary>
    public static bool IsRetryable(Failure failure, out string reason)
    {
        // Only Transient returns true; every other kind, including unknown ones, stops with
        // a reason.
        switch (failure.Kind)
        {
            case FailureKind.Transient:
                reason = "일시적 실패";
                return true;

            case FailureKind.Security:
                reason = "보안 실패는 사람이 결정해야 한다 — 재시도하지 않고 멈춘다";
                return false;
            case FailureKind.Rejected:
                reason = "안전 검사에 걸렸다 — 재시도해도 같은 결과이므로 멈춘다";
                return false;

            case FailureKind.NotFound:
                reason = "없는 경로는 다시 물어도 없다";
                return false;
            case FailureKind.AccessDenied:
                reason = "권한이 없는 것은 다시 시도해도 같다";
                return false;
            case FailureKind.AlreadyExists:
                reason = "이미 있는 것은 다시 시도해도 같다 — 덮어쓰기 규칙을 정해야 한다";
                return false;
            case FailureKind.Unsupported:
                reason = "서버가 지원하지 않는 동작이다";
                return false;
            case FailureKind.Local:
                reason = "로컬 디스크·파일 문제는 저절로 낫지 않는다";
                return false;

            case FailureKind.Cancelled:
                reason = "취소된 것은 재시도하지 않는다";
                return false;

            case FailureKind.Protocol:
                reason = "프로토콜 위반 응답 — 방언 문제일 수 있어 재시도하지 않는다";
                return false;

            // A kind added to FailureKind but not listed here is never retried until a case is
            // added.
            default:
                reason = $"실패 종류 '{failure.Kind}' 를 재시도 정책이 모른다 — 정책에 빠진 항목이다";
                return false;
        }
    }

    /// <summary>지수 증가 + 지터. 상한은 <see cref="MaxDelay"/>.</summary>
    private TimeSpan ComputeDelay(int attemptsSoFar, double jitterSample)
    {
        // attemptsSoFar = 1 이면 첫 재시도 → 지수 0 → InitialDelay.
        var baseSeconds = InitialDelay.TotalSeconds
            * Math.Pow(Multiplier, Math.Max(0, attemptsSoFar - 1));

        // The cap applies before jitter, so the real wait can exceed MaxDelay by up to
        // JitterFraction: 30s with 0.2 ranges from 24s to 36s.
        baseSeconds = Math.Min(baseSeconds, MaxDelay.TotalSeconds);

        // [0,1] → [-1,+1] → ±JitterFraction.
        var jitter = (Math.Clamp(jitterSample, 0.0, 1.0) * 2.0 - 1.0) * JitterFraction;
        // Sample 0 gives a factor of 0.8, 0.5 gives 1.0 and 1 gives 1.2 with the default fraction
        // of 0.2.
        baseSeconds *= 1.0 + jitter;

        // A JitterFraction above 1 could make the factor negative, so the wait is floored at zero.
        return TimeSpan.FromSeconds(Math.Max(0.0, baseSeconds));
    }
}
