/*
 * Reads the working directory by sending PWD, decoding the reply, pulling out the quoted path and
 * checking it as a RemotePath, turning each parse failure into a Protocol failure that carries the
 * reply body.
 */
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp.Control;

partial class FtpControlChannel
{
    /// <summary>현재 작업 디렉터리 — PWD 가 돌려주는 경로다. 따옴표 안의 "" 는 따옴표 기호다(RFC 959).</summary>
    public async ValueTask<Result<RemotePath>> GetWorkingDirectoryAsync(CancellationToken ct)
    {
        var pwd = await SendExpectingSuccessAsync("PWD", ct).ConfigureAwait(false);
        if (pwd.IsFailure) return pwd.ToFailure<RemotePath>();
        // Decoding uses the current Encoding, which stays Latin-1 until NegotiateAsync switches
        // it.
        var body = pwd.Value.Decode(Encoding);
        if (!FtpReplyParsing.TryParseQuotedPath(body, out var value, out var reason))
            return Result<RemotePath>.Fail(FailureKind.Protocol, $"PWD 응답을 읽지 못했다: {reason}", body);
        return RemotePath.TryParse(value, default, out var path, out var why)
            ? Result<RemotePath>.Ok(path)
            : Result<RemotePath>.Fail(FailureKind.Protocol, $"PWD 가 준 경로를 쓸 수 없다: {why}", body);
    }
}
