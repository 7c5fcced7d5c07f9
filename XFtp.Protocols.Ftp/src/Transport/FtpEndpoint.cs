namespace XFtp.Protocols.Ftp.Transport;

/// <summary>접속할 서버 주소. 처음부터 TLS 인지(implicit FTPS)를 같이 든다.</summary>
public sealed record FtpEndpoint
{
    public FtpEndpoint(string host, int port, bool implicitTls = false)
    {
        Host = host;
        Port = port;
        ImplicitTls = implicitTls;
    }

    public string Host { get; init; }

    public int Port { get; init; }

    public bool ImplicitTls { get; init; }
}
