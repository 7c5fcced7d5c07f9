namespace XFtp.Core.Sites;

/// <summary>
/// 한 서버에 붙는 방법 묶음.
/// </summary>
public sealed record SiteProfile
{
    /// <summary>
    /// Stored in the JSON file as-is; SiteStore does not check it for uniqueness.
    /// </summary>
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string Host { get; init; }

    /// <summary>FTP 기본 포트.</summary>
    public int Port { get; init; } = 21;

    public SiteProtocol Protocol { get; init; } = SiteProtocol.FtpsExplicit;

    /// <summary>로그인 이름.</summary>
    public string User { get; init; } = "anonymous";

    public string? Account { get; init; }

    /// <summary>서버가 파일 이름을 쓰는 글자코드. 서버마다 다를 수 있다.</summary>
    public string? EncodingName { get; init; }

    /// <summary>접속하자마자 여는 원격 경로.</summary>
    public string? DefaultRemotePath { get; init; }

    /// <summary>접속하자마자 여는 로컬 경로.</summary>
    public string? DefaultLocalPath { get; init; }

    /// <summary>이 사이트에 동시에 붙을 수 있는 세션 수.</summary>
    public int MaxConcurrentTransfers { get; init; } = 2;

    /// <summary>
    /// 서버의 시간대 오프셋. null 이면 보정하지 않는다.
    /// </summary>
    public TimeSpan? ServerTimeZoneOffset { get; init; }

    /// <summary>
    /// 이 사이트를 구별하는 색.
    /// </summary>
    public string? AccentColor { get; init; }

    /// <summary>
    /// The default dictionary is ordinal, so bookmark names differing only in case are distinct.
    /// </summary>
    public IReadOnlyDictionary<string, string> Bookmarks { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>이 사이트가 암호화되지 않는 프로토콜인지.</summary>
    public bool IsPlaintext => Protocol == SiteProtocol.Ftp;
}

/// <summary>사이트에 붙는 방식.</summary>
public enum SiteProtocol
{
    /// <summary>평문 FTP.</summary>
    Ftp,
    /// <summary>평문으로 붙은 뒤 AUTH TLS 로 올린다.</summary>
    FtpsExplicit,
    /// <summary>처음부터 TLS (implicit).</summary>
    Ftps
}
