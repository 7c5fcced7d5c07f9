using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Transport;

/// <summary>
/// Plain, explicit AUTH TLS upgrade, or TLS from connect.
/// </summary>
public enum FtpTlsMode
{
    /// 암호화하지 않는다.
    None,

    /// 평문으로 연결한 뒤 AUTH TLS 로 올린다 (FTPS explicit).
    Explicit,

    /// 처음부터 TLS. 연결 직후 바로 핸드셰이크한다 (FTPS implicit, 관례적으로 990번 포트).
    Implicit,
}
