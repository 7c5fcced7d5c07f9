namespace XFtp.App.Diagnostics;

/// <summary>이 프로그램의 이벤트 번호표.
/// 한 번 배포한 번호는 다른 일에 재사용하지 않는다.</summary>
internal static class LogEventIds
{
    /// <summary>응용 프로그램 시작.</summary>
    public const int Started = 1000;
}
