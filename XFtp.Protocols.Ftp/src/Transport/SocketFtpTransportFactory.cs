/*
 * Creates socket transports that share one set of TLS options, setting each endpoint's ImplicitTls
 * from the options' mode so endpoint and transport agree on connect-time TLS.
 */
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Transport;

/// <summary>평범한 TCP/FTPS 로 전송을 만든다.</summary>
public sealed class SocketFtpTransportFactory : IFtpTransportFactory
{
    private readonly FtpTlsOptions _options;

    public SocketFtpTransportFactory(FtpTlsOptions options)
    {
        _options = options;
    }

    public ValueTask<Result<IFtpTransport>> ConnectAsync(FtpEndpoint endpoint, CancellationToken ct) =>
        SocketFtpTransport.ConnectAsync(endpoint with { ImplicitTls = _options.Mode == FtpTlsMode.Implicit }, _options, ct);
}
