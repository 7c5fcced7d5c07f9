using System.Security.Authentication;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Transport;

/// <summary>FTPS 하나를 어떻게 세우나. 아무 검증도 하지 않는 경로는 없다.</summary>
public sealed record FtpTlsOptions
{
    /// <summary>명령을 평문으로 시작한 뒤 AUTH TLS 로 올린다 — 흔한 방식이다.</summary>
    public FtpTlsMode Mode { get; init; } = FtpTlsMode.Explicit;

    /// <summary>
    /// SslProtocols.None leaves the TLS version choice to the operating system rather than pinning
    /// one here.
    /// </summary>
    public SslProtocols Protocols { get; init; } = SslProtocols.None;

    /// <summary>처음 보는 인증서를 어떻게 할지 묻는 정책. 비우면 체인 검증 결과만 따른다.</summary>
    public ICertificateTrust? Trust { get; init; }
}
