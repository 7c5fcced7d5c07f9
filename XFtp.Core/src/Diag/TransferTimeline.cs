using System.Diagnostics;
using System.Globalization;
using XFtp.Abstractions;

namespace XFtp.Core.Diag;

/// <summary>
/// 한 작업(접속, 목록)이 실제로 밟은 단계와 걸린 시간, 실제로 떠난 요청 수. 풀의 연결들이 하나를 같이 쓰므로
/// 스레드 사이에서 안전하다.
/// </summary>
public sealed class TransferTimeline : ITimeline
{
    readonly string _label;
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Lock _gate = new();
    readonly List<(string Label, TimeSpan At)> _marks = new();
    int _roundTrips;

    TransferTimeline(string label) => _label = label;

    public static TransferTimeline Start(string label) => new(label);

    public void Mark(string label, int roundTrips = 0)
    {
        using (_gate.EnterScope())
        {
            _marks.Add((label, _clock.Elapsed));
            _roundTrips += roundTrips;
        }
    }

    public void CountRoundTrip(int count = 1)
    {
        using (_gate.EnterScope()) _roundTrips += count;
    }

    /// <summary>메시지 기록에 넣는 한 줄: 이름, 단계마다 시작부터의 시간, 왕복 수.</summary>
    public string Format()
    {
        using (_gate.EnterScope())
        {
            var steps = string.Join(" · ", _marks.Select(m =>
                string.Create(CultureInfo.InvariantCulture, $"{m.Label} {m.At.TotalMilliseconds:F0}ms")));
            return string.Create(CultureInfo.InvariantCulture, $"{_label}: {steps} (왕복 {_roundTrips}회)");
        }
    }
}
