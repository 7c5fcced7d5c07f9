/*
 * Turns FTP reply text into typed values: quoted paths from 257/250 replies, a host and port from
 * 227, a port from 229, a size and a UTC modification time from 213 arguments. Each Try method
 * accepts only the exact shape it expects and reports false on anything else. The path and
 * passive-address parsers also return a reason string on failure.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;

namespace XFtp.Protocols.Ftp.Control;

/// 응답 본문 파서.
///
/// 이 코드들은 실제 서버가 보낸 것만 받는다. 정규식으로 "그럴듯하게" 잡으면
/// 파일명이나 사용자명의 숫자를 포트로 읽는 사고가 난다.
public static class FtpReplyParsing
{
    /// 257 "/gate/app" created
    /// 250 "/gate/export/main.log" is the current local file
    ///
    /// RFC 959 C.1.1.1: 따옴표 안의 "" 는 한 개의 " 로 돌아온다.
    public static bool TryParseQuotedPath(string text, [NotNullWhen(true)] out string? path, [NotNullWhen(false)] out string? error)
    {
        path = null;
        // Only the first quote opens the path, so any text before it is skipped.
        var start = text.IndexOf('"');
        if (start < 0)
        {
            error = "따옴표로 감싼 경로가 없다";
            return false;
        }

        var sb = new StringBuilder();
        var i = start + 1;
        while (i < text.Length)
        {
            if (text[i] != '"')
            {
                sb.Append(text[i]);
                i++;
            }
            else if (i + 1 < text.Length && text[i + 1] == '"')
            {
                // A doubled quote stands for one literal quote, and both chars are consumed. For
                // example, "a""b" yields a"b.
                sb.Append('"');
                i += 2;
            }
            else
            {
                // A single quote closes the path, and any text after it is ignored.
                path = sb.ToString();
                if (path.Length == 0)
                {
                    path = null;
                    error = "경로가 비어 있다";
                    return false;
                }
                error = null;
                return true;
            }
        }

        error = "닫는 따옴표가 없다";
        return false;
    }

    /// 227 Entering Passive Mode (203,0,113,10,7,133)
    /// 앞의 네 숫자는 주소, 뒤의 두 숫자는 포트(p1 * 256 + p2)다.
    public static bool TryParsePassiveAddress(string text, [NotNullWhen(true)] out string? host, out int port, [NotNullWhen(false)] out string? error)
    {
        host = null;
        port = 0;
        var open = text.IndexOf('(');
        // When open is -1, this searches from index 0, and the open < 0 check below still rejects
        // the text.
        var close = text.IndexOf(')', open + 1);
        if (open < 0 || close < 0)
        {
            error = "괄호로 감싼 주소가 없다";
            return false;
        }

        Span<int> parts = stackalloc int[6];
        var count = 0;
        var value = 0;
        var anyDigit = false;
        // The loop includes the closing parenthesis so that it flushes the last number the same
        // way a comma does.
        for (var i = open + 1; i <= close; i++)
        {
            var c = text[i];
            if (char.IsAsciiDigit(c))
            {
                value = value * 10 + (c - '0');
                anyDigit = true;
                // Checking after each digit keeps value small enough that it cannot overflow.
                // Leading zeros are accepted.
                if (value > 255)
                {
                    error = $"0–255 를 벗어난 값이 있다: {value}";
                    return false;
                }
                continue;
            }
            if (c is ')' or ',')
            {
                // An empty field such as "1,,2" fails here, and so does a seventh number.
                if (!anyDigit || count >= 6)
                {
                    error = "숫자 여섯 개가 아니다";
                    return false;
                }
                parts[count++] = value;
                value = 0;
                anyDigit = false;
                continue;
            }
            error = $"주소에 숫자가 아닌 글자가 있다: '{c}'";
            return false;
        }

        if (count != 6)
        {
            error = $"숫자가 여섯 개가 아니라 {count} 개다";
            return false;
        }

        host = string.Create(CultureInfo.InvariantCulture, $"{parts[0]}.{parts[1]}.{parts[2]}.{parts[3]}");
        // For (203,0,113,10,7,133), the port is 7 * 256 + 133 = 1925.
        port = parts[4] * 256 + parts[5];
        error = null;
        return true;
    }

    /// 229 Entering Extended Passive Mode (|||45905|)
    public static bool TryParseExtendedPassivePort(string text, out int port, [NotNullWhen(false)] out string? error)
    {
        port = 0;
        var open = text.IndexOf('(');
        var close = text.IndexOf(')', open + 1);
        // The parentheses must enclose at least four characters.
        if (open < 0 || close < 0 || close - open < 5)
        {
            error = "괄호로 감싼 포트가 없다";
            return false;
        }

        // (|||45905|) 또는 (|1|203.0.113.10|45905|) — 구분자는 괄호 바로 뒤의 글자
        var sep = text[open + 1];
        // The separator is inner[0], so LastIndexOf below is at least 0. A result of 0 means only
        // one separator was present.
        var inner = text.AsSpan(open + 1, close - open - 1);
        var last = inner.LastIndexOf(sep);
        if (last <= 0)
        {
            error = "구분자를 찾지 못했다";
            return false;
        }
        var before = inner[..last];
        var prev = before.LastIndexOf(sep);
        var digits = prev < 0 ? before : before[(prev + 1)..];
        // NumberStyles.None rejects signs and spaces. A parsed value outside 1–65535 is refused.
        if (digits.IsEmpty || !int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
        {
            error = $"포트를 읽지 못했다: '{digits.ToString()}'";
            // TryParse may already have written an out-of-range value, so port is reset before
            // returning false.
            port = 0;
            return false;
        }
        error = null;
        return true;
    }

    /// 213 123456 (SIZE 응답)
    public static bool TryParseSize(string argument, out long size) =>
        long.TryParse(argument.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out size);

    /// 213 20260709153012(.123) (MDTM 응답) — 항상 UTC
    public static bool TryParseModifiedUtc(string argument, out DateTimeOffset modified)
    {
        modified = default;
        var s = argument.Trim().AsSpan();
        // Needs at least the 14 characters of YYYYMMDDHHMMSS.
        if (s.Length < 14)
        {
            return false;
        }

        if (!int.TryParse(s[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || !int.TryParse(s[4..6], NumberStyles.None, CultureInfo.InvariantCulture, out var month)
            || !int.TryParse(s[6..8], NumberStyles.None, CultureInfo.InvariantCulture, out var day)
            || !int.TryParse(s[8..10], NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(s[10..12], NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            || !int.TryParse(s[12..14], NumberStyles.None, CultureInfo.InvariantCulture, out var second))
        {
            return false;
        }

        // The range checks short-circuit before DaysInMonth, which would throw on a month outside
        // 1–12 or a year outside 1–9999. A second of 60 is accepted here and clamped to 59 below.
        if (month is < 1 or > 12 || year is < 1970 or > 9999
            || day < 1 || day > DateTime.DaysInMonth(year, month)
            || hour > 23 || minute > 59 || second > 60)
        {
            return false;
        }

        // The zero offset treats the timestamp as UTC.
        modified = new DateTimeOffset(year, month, day, hour, minute, Math.Min(second, 59), TimeSpan.Zero);
        // Needs a dot plus at least one more character. For example, a suffix of ".123" parses as
        // 0.123 and is added as seconds. A lone dot or an unparsable suffix leaves the
        // whole-second value.
        if (s.Length > 15 && s[14] == '.'
            && double.TryParse(s[14..], NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction))
        {
            modified = modified.AddSeconds(fraction);
        }
        return true;
    }
}
