namespace XFtp.Abstractions;

// 실패 분류 [Initial]
public enum FailureKind
{
    NotFound,
    AccessDenied,
    AlreadyExists,
    Unsupported,
    Transient,
    Security,
    Protocol,
    Local,
    Rejected,
    Cancelled
}

public interface ITimeline
{
    /// <summary>
    /// roundTrips is counted together with the mark. It defaults to 0 for marks that make no
    /// network exchange.
    /// </summary>
    void Mark(string label, int roundTrips = 0);
    void CountRoundTrip(int count = 1);
}
