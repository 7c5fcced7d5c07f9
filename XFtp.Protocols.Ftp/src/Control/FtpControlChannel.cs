using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp.Control;

/// <summary>제어 연결 하나 — 응답을 읽는 리더와 FEAT/UTF8 에서 합의한 인코딩을 같이 든다.
/// 응답과 인코딩(세션 중 바뀌는 상태)은 모두 이 타입이 소유한다.</summary>
public sealed partial class FtpControlChannel : IAsyncDisposable
{
    static readonly Encoding Latin1 = Encoding.Latin1;

    readonly IFtpTransport _transport;
    readonly ITimeline _timeline;
    FtpReplyReader _reader;

    private FtpControlChannel(IFtpTransport transport, ITimeline timeline)
    {
        _transport = transport;
        _timeline = timeline;
        _reader = new FtpReplyReader(transport.Stream);
        // Latin-1 maps every byte 0–255 to one char and back, so greeting and FEAT replies
        // round-trip unchanged before any encoding is agreed.
        Encoding = Latin1;
    }

    /// <summary>경로를 명령에 붙여 보낸다. 경로의 원본 바이트가 있으면 다시 인코딩하지 않고 그대로 싣는다 —
    /// 경로를 문자열로 다시 조립하면 바이트가 깨질 수 있다.</summary>
    public async ValueTask<Result<FtpReply>> SendPathAsync(string verb, RemotePath path, CancellationToken ct)
    {
        var stem = Encoding.GetBytes(verb + " ");
        // An empty RawBytes means "no original bytes", so the text value is encoded with the
        // current Encoding instead.
        var encoded = path.RawBytes.IsEmpty ? Encoding.GetBytes(path.Value) : path.RawBytes;
        // Room for the verb plus space, the path bytes and the two-byte CRLF terminator; e.g. "CWD
        // " (4) + 3 path bytes + 2 = 9 bytes.
        var payload = new byte[stem.Length + encoded.Length + 2];
        stem.CopyTo(payload, 0);
        encoded.Span.CopyTo(payload.AsSpan(stem.Length));
        // CRLF is written as raw bytes rather than through Encoding, so the line ends the same
        // under any negotiated encoding.
        payload[^2] = (byte)'\r'; payload[^1] = (byte)'\n';
        var sent = await WriteBytesAsync(payload, verb, ct).ConfigureAwait(false);
        return sent.IsFailure ? Result<FtpReply>.Fail(sent.Failure) : await ReadReplyAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask<Result<FtpReply>> SendPathExpectingSuccessAsync(string verb, RemotePath path, CancellationToken ct)
    {
        var reply = await SendPathAsync(verb, path, ct).ConfigureAwait(false);
        if (reply.IsFailure) return reply;
        // Failure label uses the path's text form; the raw bytes are not shown.
        return reply.Value.IsPositive ? reply : Result<FtpReply>.Fail(FtpReplyClassification.Classify(reply.Value, $"{verb} {path}"));
    }

    private async ValueTask<Result> WriteBytesAsync(byte[] payload, string label, CancellationToken ct)
    {
        // Cancellation force-closes the transport, so a write stalled on the socket is woken
        // instead of ignoring the token.
        await using var reg = ct.Register(static state => ((IFtpTransport)state!).ForceClose(), _transport);
        try
        {
            await _transport.Stream.WriteAsync(payload, ct).ConfigureAwait(false);
            await _transport.Stream.FlushAsync(ct).ConfigureAwait(false);
            _timeline.CountRoundTrip(1);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail(FailureKind.Transient, $"{label} 를 보내지 못했다: {ex.Message}");
        }
    }

    /// <summary>현재 서버가 합의한 능력. FEAT 를 읽기 전까지는 빈 집합.</summary>
    public FtpFeatures Features { get; private set; } = FtpFeatures.None;

    /// <summary>문자열↔바이트 경계의 인코딩. FEAT 전까지는 바이트를 잃지 않는 Latin-1 이고, 협상 뒤 바뀐다.
    /// 명령 문자열 조립이 이 프로퍼티를 참조한다.</summary>
    public Encoding Encoding { get; private set; }

    /// <summary>제어 연결이 TLS 로 보호되는지.</summary>
    public bool IsSecure => _transport.IsSecure;

    public bool IsConnected => _transport.IsConnected;

    public string Host => _transport.Host;

    /// <summary>연결을 열고 인사말을 읽는다.</summary>
    public static async ValueTask<Result<FtpControlChannel>> OpenAsync(
        IFtpTransportFactory factory, FtpEndpoint endpoint, ITimeline timeline, CancellationToken ct)
    {
        var connection = await factory.ConnectAsync(endpoint, ct).ConfigureAwait(false);
        if (connection.IsFailure) return connection.ToFailure<FtpControlChannel>();
        timeline.Mark("TCP 연결");

        var channel = new FtpControlChannel(connection.Value, timeline);
        var greeting = await channel.ReadReplyAsync(ct).ConfigureAwait(false);
        timeline.Mark("인사말", 1);
        // Every failure path disposes the channel, because the caller only gets a channel on
        // success.
        if (greeting.IsFailure) { await channel.DisposeAsync().ConfigureAwait(false); return greeting.ToFailure<FtpControlChannel>(); }

        // 120 은 예비 응답이다 — 최종 응답이 따로 온다.
        if (greeting.Value.Code == 120)
        {
            greeting = await channel.ReadReplyAsync(ct).ConfigureAwait(false);
            if (greeting.IsFailure) { await channel.DisposeAsync().ConfigureAwait(false); return greeting.ToFailure<FtpControlChannel>(); }
        }
        // Only 220 is accepted as ready; a 421 means the server is closing the connection, so it
        // counts as a transport failure rather than a contract breach.
        if (greeting.Value.Code != 220)
        {
            await channel.DisposeAsync().ConfigureAwait(false);
            return Result<FtpControlChannel>.Fail(
                greeting.Value.Code == 421 ? FailureKind.Transient : FailureKind.Protocol,
                "서버가 인사말(220)을 보내지 않았다", greeting.Value.Text);
        }
        return Result<FtpControlChannel>.Ok(channel);
    }

    public async ValueTask<Result<FtpReply>> SendAsync(string command, CancellationToken ct)
    {
        var sent = await WriteAsync(command, ct).ConfigureAwait(false);
        return sent.IsFailure ? Result<FtpReply>.Fail(sent.Failure) : await ReadReplyAsync(ct).ConfigureAwait(false);
    }

    /// <summary>명령을 보내고 응답이 긍정이면 그대로, 아니면 의미 있는 실패로 바꿔 준다 — “명령이 실패했다”로는 진단할 수 없다.</summary>
    public async ValueTask<Result<FtpReply>> SendExpectingSuccessAsync(string command, CancellationToken ct)
    {
        var reply = await SendAsync(command, ct).ConfigureAwait(false);
        if (reply.IsFailure) return reply;
        // SafeLabel keeps PASS/ACCT arguments out of the failure text.
        return reply.Value.IsPositive ? reply : Result<FtpReply>.Fail(FtpReplyClassification.Classify(reply.Value, SafeLabel(command)));
    }

    // 첫 토큰이 자격 명령(PASS/ACCT)이면 인자를 숨긴다 — 비밀번호가 실패 메시지에 실리지 않게.
    static string SafeLabel(string command)
    {
        var space = command.IndexOf(' ');
        var verb = space < 0 ? command : command[..space];
        // Matching is case-insensitive, so "pass secret" is also reduced to "PASS".
        return verb.ToUpperInvariant() is "PASS" or "ACCT" ? verb.ToUpperInvariant() : command;
    }

    /// <summary>응답 하나를 읽는다. 취소되면 소켓을 강제로 닫아 대기 중인 읽기를 깨운다.</summary>
    public async ValueTask<Result<FtpReply>> ReadReplyAsync(CancellationToken ct)
    {
        // 스트림이 취소에 응하지 않을 수도 있으니 취소 시 연결을 닫는다.
        await using var reg = ct.Register(static state => ((IFtpTransport)state!).ForceClose(), _transport);
        try
        {
            return await _reader.ReadAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<FtpReply>.Fail(FailureKind.Transient, $"응답을 읽지 못했다: {ex.Message}");
        }
    }

    private async ValueTask<Result> WriteAsync(string command, CancellationToken ct)
    {
        await using var reg = ct.Register(static state => ((IFtpTransport)state!).ForceClose(), _transport);
        try
        {
            // Uses the current Encoding, so commands sent after negotiation follow the agreed
            // encoding.
            var bytes = Encoding.GetBytes(command + "\r\n");
            await _transport.Stream.WriteAsync(bytes, ct).ConfigureAwait(false);
            await _transport.Stream.FlushAsync(ct).ConfigureAwait(false);
            _timeline.CountRoundTrip(1);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail(FailureKind.Transient, $"{SafeLabel(command)} 를 보내지 못했다: {ex.Message}");
        }
    }

    /// <summary>
    /// Disposing the transport ends the control connection; the reader holds no resources of its
    /// own.
    /// </summary>
    public ValueTask DisposeAsync() => _transport.DisposeAsync();
}
