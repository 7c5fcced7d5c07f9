using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Transport;

/// <summary>
/// One transport owns the control connection; data channels are opened from it and disposed
/// separately.
/// </summary>
public interface IFtpTransport : IAsyncDisposable
{
    /// 제어 연결 스트림. TLS 이후에는 인증된 SslStream 이다.
    Stream Stream { get; }

    /// 접속한 서버의 호스트. TLS 인증서 대조에 쓴다 (연결 주소가 아니다).
    string Host { get; }

    bool IsSecure { get; }

    /// 연결이 아직 살아 있는지. 강제로 닫혔거나, 읽기·쓰기가 실패했거나, 상대가 끊었으면 false.
    bool IsConnected { get; }

    /// AUTH TLS 이후 호출한다. 대상이 인증서를 내지 않으면 실패한다 — 평문으로 내려가지 않는다.
    ValueTask<Result> UpgradeToTlsAsync(CancellationToken ct);

    /// PASV/EPSV 주소로 데이터 연결을 연다.
    ValueTask<Result<IFtpDataChannel>> OpenDataChannelAsync(string host, int port, bool secure, CancellationToken ct);

    /// 시간 제한이나 닫기 경로가 멈춰도 소켓을 즉시 해제한다.
    /// 정상 종료를 끝없이 기다리면 안 되는 경로가 쓴다.
    void ForceClose();
}

public interface IFtpTransportFactory
{
    /// <summary>
    /// Connecting failures come back as a Result rather than an exception.
    /// </summary>
    ValueTask<Result<IFtpTransport>> ConnectAsync(FtpEndpoint endpoint, CancellationToken ct);
}

/// 데이터 연결(PASV/EPSV로 연 소켓).
public interface IFtpDataChannel : IAsyncDisposable
{
    /// <summary>
    /// Belongs to this data connection only; disposing it closes the transfer socket, not the
    /// control connection.
    /// </summary>
    Stream Stream { get; }

    /// 정상 종료를 기다리지 않고 데이터 연결을 즉시 끊는다.
    void ForceClose();
}
