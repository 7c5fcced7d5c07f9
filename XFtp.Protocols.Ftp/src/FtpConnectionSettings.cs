using System.Text;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp;

/// <summary>연결 하나를 세우는 데 필요한 것 모두. 비밀번호가 있으니 로그에 찍지 않는다.</summary>
public sealed class FtpConnectionSettings
{
    public required FtpEndpoint Endpoint { get; init; }

    public required FtpTlsOptions Tls { get; init; }

    public required string User { get; init; }

    public required string Password { get; init; }

    /// <summary>서버가 332 로 계정을 요구할 때만 보낸다.</summary>
    public string? Account { get; init; }

    /// <summary>사이트가 정한 경로 인코딩. 비우면 FEAT 의 UTF8 을 따른다.</summary>
    public Encoding? SiteEncoding { get; init; }
}
