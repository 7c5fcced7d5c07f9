namespace XFtp.Abstractions;

/// <summary>
/// 바이트 경로(매 seq·매 청크)에 올라가는 구조체·클래스에만 붙인다. 붙은 것은 메모리 불변식을 만족해야 한다:
/// 전송 크기에 따라 커지는 할당·청크 수만큼의 복사본이 없다.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method,
    Inherited = false)]
public sealed class HotPathAttribute : Attribute { }
