namespace XFtp.Abstractions;

/// <summary>
/// 실제로 일어난 순서. 실제로 떠난 요청만 <see cref="CountRoundTrip"/>으로 센다.
/// 기본 구현은 아무것도 기록하지 않는다.
/// </summary>
public interface ITimeline
{
    /// <summary>
    /// Call only for requests actually sent, never for planned or skipped ones.
    /// </summary>
    void CountRoundTrip(int count = 1);

    /// <summary>
    /// roundTrips is counted together with the mark. It defaults to 0 for marks that make no
    /// network exchange.
    /// </summary>
    void Mark(string label, int roundTrips = 0);
}

/// <summary>
/// Shared no-op ITimeline: Instance can stand in wherever no counting is wanted, since it records
/// nothing and holds no state.
/// </summary>
public sealed class NullTimeline : ITimeline
{
    public static NullTimeline Instance { get; } = new();

    public void CountRoundTrip(int count = 1) { }

    public void Mark(string label, int roundTrips = 0) { }
}
