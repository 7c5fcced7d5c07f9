using System.Buffers;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Control;

/// FTP 응답을 읽는다.
///
/// 형식은 두 가지다.
/// - 한 줄: "230 Login successful.\r\n"
/// - 여러 줄: "211-Features:\r\n" 으로 시작해 "211 End\r\n" 으로 끝난다.
///
/// 여러 줄 응답은 첫 줄의 숫자를 포함한 형태("NNN ")로 끝나는 줄을 만날 때까지 모은다.
/// 이렇게만 끊으면, "211-Note:\r\n211 fake inside" 같은 줄이 진짜 끝으로 잡힌다.
public sealed class FtpReplyReader
{
    /// 서버가 응답을 무한대로 보내지 못하게 막는 상한.
    public const int MaxLines = 4096;
    /// <summary>
    /// Caps the whole reply at 1 MiB; MaxLineBytes caps each line at 64 KiB.
    /// </summary>
    public const int MaxBytes = 1024 * 1024;
    public const int MaxLineBytes = 64 * 1024;

    private readonly Stream _stream;
    private readonly byte[] _buffer = new byte[8192];
    private int _bufferStart;
    private int _bufferEnd;

    public FtpReplyReader(Stream stream)
    {
        _stream = stream;
    }

    public async ValueTask<Result<FtpReply>> ReadAsync(CancellationToken ct)
    {
        // Each line is its own array copied out of the pooled buffer, so stored lines stay valid
        // after the buffer is returned.
        var lines = new List<ReadOnlyMemory<byte>>();
        var totalBytes = 0;
        var expectedCode = -1;

        while (true)
        {
            var line = await ReadLineAsync(ct).ConfigureAwait(false);
            if (line.IsFailure)
            {
                return line.ToFailure<FtpReply>();
            }

            var raw = line.Value;
            // Stripped CR/LF bytes are not counted, so the byte limit covers line content only.
            totalBytes += raw.Length;
            lines.Add(raw);

            if (lines.Count > MaxLines)
            {
                // Limits are checked after adding the line, so the failure text includes the line
                // that crossed the limit.
                return Fail($"응답이 {MaxLines}줄을 넘었다 — 잘라서 쓰지 않고 실패로 끝낸다", lines);
            }
            if (totalBytes > MaxBytes)
            {
                return Fail($"응답이 {MaxBytes}바이트를 넘었다 — 잘라서 쓰지 않고 실패로 끝낸다", lines);
            }

            // 첫 줄: "NNN " 이면 한 줄 응답, "NNN-" 이면 멀티라인 시작 — NNN은 세 자리 숫자.
            if (expectedCode < 0)
            {
                // Only the first line must carry a code; later lines without one are body text.
                if (!TryReadCode(raw, out var code, out var separator))
                {
                    return Fail("첫 줄이 'NNN ' 또는 'NNN-' 로 시작하지 않는다", lines);
                }
                if (separator == ' ')
                {
                    return Result<FtpReply>.Ok(new FtpReply(code, lines));
                }
                expectedCode = code;
                continue;
            }

            // 중간 줄: 정확히 같은 숫자 뒤에 공백이 올 때만 끝이다.
            // 다른 숫자는 본문이고, 숫자 없는 줄도 본문이다.
            if (TryReadCode(raw, out var continuationCode, out var continuationSeparator)
                && continuationCode == expectedCode && continuationSeparator == ' ')
            {
                break;
            }
        }

        return Result<FtpReply>.Ok(new FtpReply(expectedCode, lines));
    }

    private static bool TryReadCode(ReadOnlySpan<byte> line, out int code, out char separator)
    {
        code = 0;
        separator = '\0';
        if (line.Length < 4 || !char.IsAsciiDigit((char)line[0]) || !char.IsAsciiDigit((char)line[1]) || !char.IsAsciiDigit((char)line[2]))
        {
            return false;
        }

        separator = (char)line[3];
        if (separator is not (' ' or '-'))
        {
            return false;
        }

        // Code is always 000–999 because all three bytes are ASCII digits.
        code = (line[0] - '0') * 100 + (line[1] - '0') * 10 + (line[2] - '0');
        return true;
    }

    /// 줄바꿈(\n)까지 읽는다. 스트림이 조각으로 와도 한 줄로 합친다.
    /// 반환: CRLF(또는 LF)를 뺀 줄.
    private async ValueTask<Result<byte[]>> ReadLineAsync(CancellationToken ct)
    {
        var rented = ArrayPool<byte>.Shared.Rent(1024);
        var length = 0;
        try
        {
            while (true)
            {
                // Refill only when the shared buffer is drained; leftover bytes carry over to the
                // next line and reply.
                if (_bufferStart >= _bufferEnd)
                {
                    _bufferStart = 0;
                    _bufferEnd = await _stream.ReadAsync(_buffer, ct).ConfigureAwait(false);
                    if (_bufferEnd == 0)
                    {
                        // 연결이 끊겼다.
                        return length == 0
                            ? Result<byte[]>.Fail(FailureKind.Transient, "응답 도중 연결이 끊겼다", null)
                            : Result<byte[]>.Ok(rented.AsSpan(0, length).ToArray());
                    }
                }

                var b = _buffer[_bufferStart++];
                if (b == (byte)'\n')
                {
                    return Result<byte[]>.Ok(rented.AsSpan(0, length).ToArray());
                }
                // Every CR is dropped, not only one right before LF.
                if (b == (byte)'\r')
                {
                    continue;
                }

                // Checked before growing, so the pooled array never needs to exceed about 64 KiB.
                if (length >= MaxLineBytes)
                {
                    return Result<byte[]>.Fail(FailureKind.Protocol, $"한 줄이 {MaxLineBytes}바이트를 넘었다", null);
                }
                if (length >= rented.Length)
                {
                    var grown = ArrayPool<byte>.Shared.Rent(rented.Length * 2);
                    rented.AsSpan(0, length).CopyTo(grown);
                    // Returning the old array here means the finally block only ever returns the
                    // current one.
                    ArrayPool<byte>.Shared.Return(rented);
                    rented = grown;
                }
                rented[length++] = b;
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(rented);
        }
    }

    /// <summary>
    /// Code 0 is only used to build text for the failure detail.
    /// </summary>
    private static Result<FtpReply> Fail(string message, List<ReadOnlyMemory<byte>> lines) =>
        Result<FtpReply>.Fail(FailureKind.Protocol, message, lines.Count == 0 ? null : new FtpReply(0, lines).Text);
}
