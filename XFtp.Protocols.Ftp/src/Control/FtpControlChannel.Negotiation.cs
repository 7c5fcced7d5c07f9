using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp.Control;

partial class FtpControlChannel
{
    /// <summary>AUTH TLS — 제어 연결만 TLS 로 올린다. 서버가 거절하면 실패를 돌려준다 —
    /// 오류를 무시하고 넘어가면 로그인이 평문으로 나가게 된다.</summary>
    public async ValueTask<Result> AuthenticateTlsAsync(CancellationToken ct)
    {
        var replied = await SendAsync("AUTH TLS", ct).ConfigureAwait(false);
        if (replied.IsFailure) return Result.Fail(replied.Failure);
        if (!replied.Value.IsPositive)
            return Result.Fail(new Failure(FailureKind.Rejected, "서버가 AUTH TLS 를 거절했다 — 평문으로 내려가지 않는다", replied.Value.Text));
        // UpgradeToTlsAsync runs only after a positive AUTH reply, so the handshake starts on a
        // connection the server has switched.
        var upgraded = await _transport.UpgradeToTlsAsync(ct).ConfigureAwait(false);
        if (upgraded.IsFailure) return upgraded;
        // The old reader still holds the plain stream; without a new reader, replies would be read
        // under the TLS layer.
        _reader = new FtpReplyReader(_transport.Stream); // 리더는 생성 시 스트림을 잡는다(FtpControlChannel 생성자)
        _timeline.Mark("제어 TLS");
        return Result.Ok();
    }

    /// <summary>데이터 연결도 보호한다 — PBSZ 0 → PROT P.</summary>
    public async ValueTask<Result> ProtectDataChannelAsync(CancellationToken ct)
    {
        // PBSZ 0 의 응답은 보지 않는다.
        await SendAsync("PBSZ 0", ct).ConfigureAwait(false);
        // A PROT P refusal is turned into a failure so data is never sent unprotected.
        var reply = await SendExpectingSuccessAsync("PROT P", ct).ConfigureAwait(false);
        if (reply.IsFailure) return Result.Fail(new Failure(FailureKind.Rejected, "서버가 PROT P 를 거절했다 — 데이터 연결을 평문으로 보내지 않는다", reply.Failure.ServerResponse));
        // Set only after PROT P succeeds; OpenDataChannelAsync passes this flag to the transport.
        DataChannelProtected = true;
        return Result.Ok();
    }

    /// <summary>데이터 연결이 TLS 로 보호되는지. 데이터 연결을 열 때 이 값을 전송 계층에 넘긴다.</summary>
    public bool DataChannelProtected { get; private set; }

    /// <summary>로그인 — USER, 331 이면 PASS, 332 면 ACCT.
    /// 서버가 계정을 요구하는데 값이 없으면 실패로 돌려준다.</summary>
    public async ValueTask<Result> LoginAsync(string user, string password, string? account, CancellationToken ct)
    {
        var step = await SendAsync("USER " + user, ct).ConfigureAwait(false);
        if (step.IsFailure) return Result.Fail(step.Failure);
        // A 230 right after USER skips both PASS and ACCT and falls through to the final check.
        if (step.Value.Code == 331)
        {
            step = await SendAsync("PASS " + password, ct).ConfigureAwait(false);
            if (step.IsFailure) return Result.Fail(step.Failure);
        }
        // 332 can follow either USER or PASS, so this check runs after the PASS step.
        if (step.Value.Code == 332)
        {
            if (account is null)
                return Result.Fail(new Failure(FailureKind.Rejected,
                    "서버가 계정(ACCT)을 요구하는데 설정되어 있지 않다", step.Value.Text));
            step = await SendAsync("ACCT " + account, ct).ConfigureAwait(false);
            if (step.IsFailure) return Result.Fail(step.Failure);
        }

        _timeline.Mark("로그인");
        // Only 230 is a completed login; any other code, including positive ones such as 202,
        // fails.
        return step.Value.Code == 230
            ? Result.Ok()
            : Result.Fail(new Failure(step.Value.Code is 421 or 530 ? FailureKind.Rejected : FailureKind.Protocol,
                $"로그인이 끝나지 않았다 ({step.Value.Code})", step.Value.Text));
    }

    /// <summary>능력을 받고(FEAT), 확인되면 UTF-8 로 전환한다. 사이트가 정한 인코딩이
    /// 있으면 그것을 우선한다.</summary>
    public async ValueTask<Result> NegotiateAsync(Encoding? siteEncoding, CancellationToken ct)
    {
        var featured = await SendAsync("FEAT", ct).ConfigureAwait(false);
        if (featured.IsFailure) return Result.Fail(featured.Failure);
        // Any reply other than 211 is treated as no features, not as an error.
        Features = featured.Value.Code == 211 ? FtpFeatures.Parse(featured.Value.Text) : FtpFeatures.None;
        _timeline.Mark("FEAT");

        // A site encoding wins even when the server offers UTF8, and OPTS UTF8 is then never sent.
        if (siteEncoding is not null) { Encoding = siteEncoding; return Result.Ok(); }
        if (!Features.Has("UTF8")) return Result.Ok();

        var opted = await SendAsync("OPTS UTF8 ON", ct).ConfigureAwait(false);
        // No BOM, since a preamble would corrupt command bytes. A rejected OPTS keeps Latin-1 and
        // still returns Ok.
        if (opted.IsSuccess && opted.Value.IsPositive) Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        return Result.Ok();
    }
}
