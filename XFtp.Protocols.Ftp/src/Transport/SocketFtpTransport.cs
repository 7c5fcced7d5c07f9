/*
 * Carries an FTP control connection over TCP and opens separate TCP data connections, each
 * optionally under TLS. ConnectAsync connects the socket and, in implicit mode, upgrades at once;
 * in explicit mode the caller upgrades later through UpgradeToTlsAsync. An upgrade swaps _stream
 * for the SslStream, so Stream returns the encrypted stream from then on. Every TLS setup, control
 * or data, runs through WrapAsync, whose handshake accepts any certificate and records it.
 * JudgeAsync then decides, using the trust policy or, when there is none, the chain result. Secure
 * data connections put off that handshake until their first read or write.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Transport;

/// <summary>
/// TCP 와 필요하면 TLS 로 FTP 를 나른다.
///
/// 조용한 폴백은 없다 — 명시 FTPS 인데 평문으로 흘러가면 비밀번호가 새므로, 인증서가 믿을 수 없으면 그대로 실패한다.
/// </summary>
public sealed class SocketFtpTransport : IFtpTransport
{
    private readonly TcpClient _tcp;
    private readonly FtpTlsOptions _options;
    /// <summary>
    /// Set only after a handshake passes judgement. It must be disposed here because the SslStream
    /// leaves the network stream open.
    /// </summary>
    private SslStream? _ssl;
    /// <summary>
    /// Starts as the NetworkStream and becomes the SslStream on upgrade.
    /// </summary>
    private Stream _stream;

    private SocketFtpTransport(TcpClient tcp, string host, int port, FtpTlsOptions options)
    {
        _tcp = tcp;
        _options = options;
        _stream = tcp.GetStream();
        Host = host;
        Port = port;
    }

    public Stream Stream => _stream;

    public string Host { get; }

    public int Port { get; }

    public bool IsSecure => _ssl != null;

    // A peer that hung up leaves the socket readable with nothing to read.
    public bool IsConnected => _tcp.Client is { Connected: true } socket
        && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);

    /// <summary>
    /// Null until TLS is up.
    /// </summary>
    public string? NegotiatedProtocol => _ssl?.SslProtocol.ToString();

    public static async ValueTask<Result<IFtpTransport>> ConnectAsync(FtpEndpoint endpoint, FtpTlsOptions options, CancellationToken ct)
    {
        var tcp = new TcpClient();
        try
        {
            // The registration disposes the client to abort a pending connect. await using removes
            // it once the connect finishes, so a later cancellation of ct leaves the connected
            // socket alone.
            await using (ct.Register(static state => ((TcpClient)state!).Dispose(), tcp))
            {
                await tcp.ConnectAsync(endpoint.Host, endpoint.Port, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a Result, after disposing the
            // client so no socket is left open.
            tcp.Dispose();
            throw;
        }
        catch (Exception e)
        {
            tcp.Dispose();
            return Result<IFtpTransport>.Fail(FailureKind.Transient,
                $"{endpoint.Host}:{endpoint.Port} 에 접속하지 못했다: {e.Message}");
        }

        var transport = new SocketFtpTransport(tcp, endpoint.Host, endpoint.Port, options);
        if (options.Mode == FtpTlsMode.Implicit)
        {
            var upgraded = await transport.UpgradeToTlsAsync(ct).ConfigureAwait(false);
            if (upgraded.IsFailure)
            {
                // A failed implicit handshake closes the whole transport, so no plain connection
                // is returned for an implicit-TLS endpoint.
                await transport.DisposeAsync().ConfigureAwait(false);
                return Result<IFtpTransport>.Fail(upgraded.Failure);
            }
        }
        return Result<IFtpTransport>.Ok(transport);
    }

    /// <summary>제어 연결을 TLS 로 올린다(명시 FTPS 의 AUTH TLS 다음).</summary>
    public async ValueTask<Result> UpgradeToTlsAsync(CancellationToken ct)
    {
        var upgraded = await WrapAsync(_stream, ct).ConfigureAwait(false);
        // On failure _stream and _ssl are left unchanged, and the connection remains plain TCP.
        if (upgraded.IsFailure) return Result.Fail(upgraded.Failure);

        _ssl = upgraded.Value;
        _stream = upgraded.Value;
        return Result.Ok();
    }

    public async ValueTask<Result<IFtpDataChannel>> OpenDataChannelAsync(string host, int port, bool secure, CancellationToken ct)
    {
        var data = new TcpClient();
        try
        {
            await using (ct.Register(static state => ((TcpClient)state!).Dispose(), data))
            {
                await data.ConnectAsync(host, port, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            data.Dispose();
            throw;
        }
        catch (Exception e)
        {
            data.Dispose();
            return Result<IFtpDataChannel>.Fail(FailureKind.Transient,
                $"데이터 연결 {host}:{port} 를 열지 못했다: {e.Message}");
        }

        // Secure channels share this transport's WrapAsync, so their certificates are judged under
        // the control connection's host, port and trust policy.
        return Result<IFtpDataChannel>.Ok(new SocketDataChannel(data,
            secure ? new DeferredTlsStream(this, data.GetStream()) : data.GetStream()));
    }

    public void ForceClose()
    {
        // Close(0) drops the socket at once, and disposal or socket errors are swallowed so this
        // can run after disposal.
        try { _tcp.Client?.Close(0); }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // The SslStream goes first, then the client, because the SslStream was built to leave its
        // inner stream open.
        if (_ssl != null) await _ssl.DisposeAsync().ConfigureAwait(false);
        _tcp.Dispose();
    }

    private async ValueTask<Result<SslStream>> WrapAsync(Stream inner, CancellationToken ct)
    {
        ServerIdentity? seen = null;
        var chainValid = false;

        // leaveInnerStreamOpen lets a failed or rejected wrap dispose its SslStream without
        // closing the socket beneath it.
        var ssl = new SslStream(inner, leaveInnerStreamOpen: true, (_, certificate, _, errors) =>
        {
            // The callback captures these values and they are read after the handshake. seen stays
            // null if no X509Certificate2 arrived, and JudgeAsync refuses that case.
            chainValid = errors == SslPolicyErrors.None;
            if (certificate is X509Certificate2 cert)
            {
                // The fingerprint is uppercase hex of SHA-256 over the certificate's DER bytes, 64
                // characters.
                seen = new ServerIdentity(
                    Host,
                    Port,
                    Convert.ToHexString(SHA256.HashData(cert.RawData)),
                    chainValid,
                    cert.Subject);
            }
            return true; // 판단은 핸드셰이크 뒤 JudgeAsync 가 한다
        });

        try
        {
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = Host,
                EnabledSslProtocols = _options.Protocols,
            }, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception e)
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            return Result<SslStream>.Fail(FailureKind.Security, "TLS 핸드셰이크 실패: " + e.Message);
        }

        // Judgement runs only after a completed handshake, and a rejected stream is disposed
        // before returning, so the caller never receives it.
        var verdict = await JudgeAsync(seen, chainValid, ct).ConfigureAwait(false);
        if (verdict.IsFailure)
        {
            await ssl.DisposeAsync().ConfigureAwait(false);
            return Result<SslStream>.Fail(verdict.Failure);
        }

        return Result<SslStream>.Ok(ssl);
    }

    /// <summary>
    /// Only TrustVerdict.Trusted passes; Changed, Unknown, Rejected and any other value fail as
    /// Security with the fingerprint. With a policy set, chainValid is not read here, because the
    /// policy sees it inside the identity.
    /// </summary>
    private async ValueTask<Result> JudgeAsync(ServerIdentity? identity, bool chainValid, CancellationToken ct)
    {
        if (identity == null)
            return Result.Fail(FailureKind.Security, "서버가 인증서를 보내지 않았다");

        // Without a policy, the platform's chain validation alone decides.
        if (_options.Trust == null)
        {
            return chainValid
                ? Result.Ok()
                : Result.Fail(FailureKind.Security,
                    "인증서를 믿을 수 없다(체인 검증 실패). 지문 " + identity.Sha256Fingerprint);
        }

        var verdict = await _options.Trust.EvaluateAsync(identity, ct).ConfigureAwait(false);
        return verdict switch
        {
            TrustVerdict.Trusted => Result.Ok(),
            TrustVerdict.Changed =>
                Result.Fail(FailureKind.Security, "서버 인증서가 전에 본 것과 다르다 — 중간자 공격과 구별할 수 없어 멈춘다. 지문 " + identity.Sha256Fingerprint),
            TrustVerdict.Unknown =>
                Result.Fail(FailureKind.Security, "처음 보는 서버 인증서다 — 사용자가 승인해야 한다. 지문 " + identity.Sha256Fingerprint),
            TrustVerdict.Rejected =>
                Result.Fail(FailureKind.Security, "서버 인증서를 거절했다. 지문 " + identity.Sha256Fingerprint),
            _ => Result.Fail(FailureKind.Security, $"신뢰 판단 '{verdict}' 를 다루는 코드가 없다 — 안전한 쪽으로 거절한다"),
        };
    }

    /// <summary>
    /// The data connection's TLS handshake waits for the first read or write, which comes after the
    /// transfer command: a server may drop a data connection that speaks before the command arrives
    /// (pyftpdlib does).
    /// </summary>
    private sealed class DeferredTlsStream(SocketFtpTransport owner, Stream inner) : Stream
    {
        /// <summary>
        /// Null until the first read or write completes the handshake; later calls reuse it.
        /// </summary>
        private SslStream? _ssl;

        private async ValueTask<SslStream> ReadyAsync(CancellationToken ct)
        {
            if (_ssl != null) return _ssl;
            // A failed wrap has already disposed its TLS stream; the socket closes with the channel.
            var wrapped = await owner.WrapAsync(inner, ct).ConfigureAwait(false);
            // A failed wrap surfaces as an IOException carrying the failure text, since Stream
            // callers expect exceptions rather than Results.
            return _ssl = wrapped.IsSuccess ? wrapped.Value : throw new IOException(wrapped.Failure!.ToString());
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            await (await ReadyAsync(cancellationToken).ConfigureAwait(false)).ReadAsync(buffer, cancellationToken).ConfigureAwait(false);

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
            await (await ReadyAsync(cancellationToken).ConfigureAwait(false)).WriteAsync(buffer, cancellationToken).ConfigureAwait(false);

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        /// <summary>
        /// Synchronous reads and writes block on the async path, so they also trigger the deferred
        /// handshake.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        /// <summary>
        /// Before the handshake nothing has been written, so there is nothing to flush.
        /// </summary>
        public override void Flush() => _ssl?.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        /// <summary>
        /// inner is disposed explicitly because the SslStream leaves it open. This method never
        /// calls Dispose, so Dispose(true) calling it cannot loop.
        /// </summary>
        public override async ValueTask DisposeAsync()
        {
            if (_ssl != null) await _ssl.DisposeAsync().ConfigureAwait(false);
            await inner.DisposeAsync().ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) DisposeAsync().AsTask().GetAwaiter().GetResult();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Pairs the data TcpClient with the stream given to callers, which is either the raw stream or
    /// the deferred TLS wrapper. Disposal closes the stream before the client.
    /// </summary>
    private sealed class SocketDataChannel : IFtpDataChannel
    {
        private readonly TcpClient _tcp;

        public SocketDataChannel(TcpClient tcp, Stream stream)
        {
            _tcp = tcp;
            Stream = stream;
        }

        public Stream Stream { get; }

        public void ForceClose()
        {
            try { _tcp.Client?.Close(0); }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }

        public async ValueTask DisposeAsync()
        {
            await Stream.DisposeAsync().ConfigureAwait(false);
            _tcp.Dispose();
        }
    }
}
