using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Control;

/// 응답 코드 → Failure. 이걸 한곳에 모아 두지 않으면 명령마다 분류가 달라진다.
///
/// - 550 은 "파일 없음"만이 아니다. 550 permission denied, 550 directory not empty 도 있다.
///   본문에 missing 이 보일 때만 NotFound로 두고, 나머지는 AccessDenied로 둔다.
/// - 4xx 는 전부 Transient: 연결이 살아 있어도 명령이 실패할 수 있다.
public static class FtpReplyClassification
{
    public static Failure Classify(FtpReply reply, string label) =>
        new(KindOf(reply), $"{label} 거절됨 ({reply.Code})", reply.Text, null);

    /// <summary>
    /// Specific codes are checked before the range fallback; any code not listed that is not 4xx,
    /// including 1xx–3xx, becomes Protocol.
    /// </summary>
    public static FailureKind KindOf(FtpReply reply)
    {
        switch (reply.Code)
        {
            case 421:
            case 425:
            case 426:
            case 450:
            case 451:
            case 452:
                return FailureKind.Transient;

            case 530:
            case 532:
                return FailureKind.Rejected;

            // 550 is NotFound only when the text matches a missing-file phrase, otherwise
            // AccessDenied.
            case 550:
                return LooksMissing(reply.Text) ? FailureKind.NotFound : FailureKind.AccessDenied;

            case 552:
            case 553:
                return FailureKind.AccessDenied;

            case 502:
            case 504:
                return FailureKind.Unsupported;

            default:
                return reply.IsTransient ? FailureKind.Transient : FailureKind.Protocol;
        }
    }

    /// <summary>
    /// Matching is case-insensitive substring search over the whole reply text, all lines included.
    /// </summary>
    private static bool LooksMissing(string text) =>
        text.Contains("No such file", StringComparison.OrdinalIgnoreCase)
        || text.Contains("not found", StringComparison.OrdinalIgnoreCase)
        || text.Contains("cannot find", StringComparison.OrdinalIgnoreCase)
        || text.Contains("does not exist", StringComparison.OrdinalIgnoreCase);
}
