using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp.Control;

partial class FtpControlChannel
{
    /// <summary>수동 모드 주소를 구한다 — EPSV 를 먼저 시도하고, 안 되면 PASV 로 내려간다.
    /// 어느 쪽이든 주소는 제어 연결의 호스트이고 서버 응답에서는 포트만 쓴다.</summary>
    public async ValueTask<Result<(string Host, int Port)>> OpenPassiveAsync(CancellationToken ct)
    {
        var extended = await SendAsync("EPSV", ct).ConfigureAwait(false);
        // Any EPSV failure, including a transport failure, falls back to PASV instead of
        // returning.
        if (extended.IsSuccess && extended.Value.Code == 229
            && FtpReplyParsing.TryParseExtendedPassivePort(extended.Value.Text, out var port, out _))
            return Result<(string, int)>.Ok((Host, port));

        var pasv = await SendAsync("PASV", ct).ConfigureAwait(false);
        if (pasv.IsFailure) return pasv.ToFailure<(string, int)>();
        if (pasv.Value.Code != 227) return Result<(string, int)>.Fail(FtpReplyClassification.Classify(pasv.Value, "PASV"));
        // The address inside the PASV reply is discarded; the control host is used so an internal
        // address from the server is never dialled.
        return FtpReplyParsing.TryParsePassiveAddress(pasv.Value.Text, out _, out var passivePort, out var reason)
            ? Result<(string, int)>.Ok((Host, passivePort))
            : Result<(string, int)>.Fail(FailureKind.Protocol, $"PASV 응답을 읽지 못했다: {reason}", pasv.Value.Text);
    }

    /// <summary>수동 모드로 데이터 채널 하나를 연다 — PROT P 합의 여부를 전송 계층에 넘긴다.</summary>
    public async ValueTask<Result<IFtpDataChannel>> OpenDataChannelAsync(CancellationToken ct)
    {
        var passive = await OpenPassiveAsync(ct).ConfigureAwait(false);
        if (passive.IsFailure) return passive.ToFailure<IFtpDataChannel>();
        // Each call sends a fresh EPSV/PASV, so a data channel maps to one passive reply.
        return await _transport.OpenDataChannelAsync(passive.Value.Host, passive.Value.Port, DataChannelProtected, ct).ConfigureAwait(false);
    }
}
