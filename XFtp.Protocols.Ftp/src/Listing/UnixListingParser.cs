/*
 * Reads one ls -l line. The first character picks the kind, and a three-letter month name found
 * after the first three tokens anchors the date, so column widths don't matter. The size is the
 * digit run just before the month, the day and the time-or-year tokens follow it, and everything
 * after them is the name, split at " -> " for links. Failures before the name come back as
 * NotThisDialect so the registry can try another parser, while a name that ListingNames refuses is
 * Rejected. Times are whole minutes with an unknown time zone.
 */
using System.Globalization;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>
/// <c>ls -l</c> 한 줄을 RemoteEntry 로 바꾼다.
///
/// <para>
/// 규칙은 세 갈래다 — 권한 글자가 종류를 정하고, 월 이름 세 글자가 필드
/// 사이의 칸 수에 기대지 않게 하며, 최근 여섯 달보다 먼 파일은 연도가
/// 시각 자리를 차지한다는 점.
/// </para>
/// </summary>
public sealed class UnixListingParser : IListingParser
{
    public string Dialect => "unix";

    /// <summary>
    /// A month's index plus one is the month number used to build dates.
    /// </summary>
    private static readonly string[] Months =
    {
        "jan", "feb", "mar", "apr", "may", "jun",
        "jul", "aug", "sep", "oct", "nov", "dec",
    };

    public ListingOutcome Parse(in ListingLine line, ListingContext context)
    {
        string text = line.Decoded;

        // The total header is checked before the length test because "total 12" is far shorter
        // than 20 characters. It must count as a non-entry line, not as a failed one.
        if (IsTotalHeader(text)) return ListingOutcome.NotAnEntry("ls 의 total 헤더");
        if (text.Length < 20) return Fail(text, "줄이 너무 짧다");

        // Device, fifo and socket lines also map to Unknown, so they are refused as not UNIX.
        EntryKind kind = KindFromPermissions(text[0]);
        if (kind == EntryKind.Unknown) return Fail(text, $"첫 글자가 유닉스 권한 문자가 아니다: '{text[0]}'");

        // For "-rw-r--r-- 1 u g 1234 Mar 5 14:02 a.txt" this finds "Mar" (month 3), the day "5"
        // and the stamp "14:02", and reports where each one ends.
        if (!TryFindDate(text, out int monthStart, out int monthIndex, out int dayEnd, out int stampEnd))
        {
            return Fail(text, "월·일·시각을 찾지 못했다");
        }

        // The size is optional: a missing or non-numeric column before the month leaves it null
        // rather than failing the line.
        long? size = TryReadSizeBefore(text, monthStart);

        if (!TryReadDay(text, monthStart, dayEnd, out int day))
        {
            return Fail(text, "일자를 읽지 못했다");
        }
        if (!TryReadStamp(text, dayEnd, stampEnd, monthIndex, day, context.NowUtc, out DateTimeOffset modified))
        {
            return Fail(text, "시각 또는 연도를 읽지 못했다");
        }

        // The name starts at the first non-space after the stamp, so spaces inside the name
        // survive but leading ones are lost.
        int nameStart = stampEnd;
        while (nameStart < text.Length && text[nameStart] == ' ') nameStart++;
        if (nameStart >= text.Length) return Fail(text, "이름이 없다");

        string rawName = text[nameStart..];
        string? linkTarget = null;
        if (kind == EntryKind.Symlink)
        {
            // Only links are split: "x -> /y" gives the name "x" and the target "/y". A file whose
            // name contains " -> " keeps it whole.
            int arrow = rawName.IndexOf(" -> ", StringComparison.Ordinal);
            if (arrow > 0)
            {
                linkTarget = rawName[(arrow + 4)..];
                rawName = rawName[..arrow];
            }
        }

        Result<RemotePath> path = ListingNames.ToPath(in line, nameStart, rawName, context);
        if (path.IsFailure) return ListingOutcome.Rejected(path.Failure);

        // Precision is Minute even for year-form stamps, and the time zone is marked unknown
        // because the line carries no offset.
        RemoteEntry entry = new()
        {
            Path = path.Value,
            Kind = kind,
            Size = kind == EntryKind.File ? size : null,
            ModifiedUtc = modified,
            ModifiedPrecision = TimestampPrecision.Minute,
            ModifiedTimeZoneKnown = false,
            LinkTarget = linkTarget,
            Permissions = ParsePermissions(text),
            RawListingLine = text,
        };
        return ListingOutcome.Entry(entry);
    }

    private static EntryKind KindFromPermissions(char first) => first switch
    {
        '-' => EntryKind.File,
        'd' => EntryKind.Directory,
        'l' => EntryKind.Symlink,
        // 장치·fifo·소켓은 파일도 디렉터리도 아니다. 다룰 줄을 만들지 않는다.
        'b' or 'c' or 'p' or 's' => EntryKind.Unknown,
        _ => EntryKind.Unknown,
    };

    /// <summary>
    /// 월 이름 세 글자, 공백, 일자, 공백, 시각 또는 연도.
    /// 위치는 <paramref name="dayEnd"/> 과 <paramref name="stampEnd"/> 이 적는다.
    /// </summary>
    private static bool TryFindDate(string text, out int monthStart, out int monthIndex, out int dayEnd, out int stampEnd)
    {
        // Every output starts at -1, so a false return leaves no usable index.
        monthStart = monthIndex = dayEnd = stampEnd = -1;

        int i = 0;
        int tokensBeforeIndex = 0;

        while (i < text.Length)
        {
            while (i < text.Length && text[i] == ' ') i++;
            int tokenStart = i;
            while (i < text.Length && text[i] != ' ') i++;
            if (tokenStart >= i) break;

            // 넷째 토큰부터 처음 나오는 월 이름을 날짜 자리로 본다.
            if (tokensBeforeIndex >= 3 && i - tokenStart == 3 && IsMonth(text.AsSpan(tokenStart, 3), out int m))
            {
                // Because three tokens must come before it, the permission, link-count and owner
                // columns are never taken as the date.
                monthStart = tokenStart;
                monthIndex = m;
                // Both the day and the stamp must be present, so a line that ends right after the
                // month fails the whole search.
                if (!TryTakeToken(text, i, out _, out dayEnd)) return false;
                if (!TryTakeToken(text, dayEnd, out _, out stampEnd)) return false;
                return true;
            }
            tokensBeforeIndex++;
        }
        // A line with no month name at all is not a UNIX line.
        return false;
    }

    private static bool TryTakeToken(string text, int from, out int start, out int end)
    {
        int i = from;
        while (i < text.Length && text[i] == ' ') i++;
        start = i;
        while (i < text.Length && text[i] != ' ') i++;
        end = i;
        // This is false when only spaces remain after from.
        return end > start;
    }

    private static bool IsMonth(ReadOnlySpan<char> span, out int index)
    {
        for (int i = 0; i < Months.Length; i++)
        {
            // Case is ignored, so "MAR" and "Mar" both give 3.
            if (span.Equals(Months[i], StringComparison.OrdinalIgnoreCase))
            {
                index = i + 1;
                return true;
            }
        }
        index = -1;
        return false;
    }

    /// <summary>지역 설정 바뀜에 대비해 ASCII 숫자만 읽는다.</summary>
    private static bool TryReadDay(string text, int monthStart, int dayEnd, out int day)
    {
        int i = monthStart + 3;
        while (i < dayEnd && text[i] == ' ') i++;
        // NumberStyles.None with the invariant culture rejects signs and non-ASCII digits. Days
        // outside 1–31 fail here, and the real month length is checked later in TryBuild.
        if (int.TryParse(text.AsSpan(i, dayEnd - i), NumberStyles.None, CultureInfo.InvariantCulture, out day))
        {
            return day is >= 1 and <= 31;
        }
        return false;
    }

    /// <summary>
    /// 월 이름 앞에 붙은 숫자열을 크기로 읽는다.
    ///
    /// <para>
    /// MLSD 처럼 사실 이름이 붙어 있지 않으므로 월 이름 바로 앞의 칸을 근거로 읽는다.
    /// </para>
    /// </summary>
    private static long? TryReadSizeBefore(string text, int monthStart)
    {
        int end = monthStart;
        while (end > 0 && text[end - 1] == ' ') end--;
        int start = end;
        while (start > 0 && char.IsAsciiDigit(text[start - 1])) start--;
        if (start >= end) return null;
        return long.TryParse(text.AsSpan(start, end - start),
            NumberStyles.None, CultureInfo.InvariantCulture, out long size) ? size : null;
    }

    /// <summary>
    /// 일자 뒤의 칸. 연도(4자리)면 그대로, 시각(시:분)이면 올해의 그 시각이되,
    /// 아직 오지 않았다면 한 해 이른 것이다 — 유닉스는 그렇게 적는다.
    /// </summary>
    private static bool TryReadStamp(string text, int dayEnd, int stampEnd, int month, int day,
        DateTimeOffset nowUtc, out DateTimeOffset modified)
    {
        modified = default;

        int stampStart = dayEnd;
        while (stampStart < stampEnd && text[stampStart] == ' ') stampStart++;
        var stamp = text.AsSpan(stampStart, stampEnd - stampStart);

        // A four-digit stamp is a year, so "2019" gives midnight of that day.
        if (stamp.Length == 4 && int.TryParse(stamp, NumberStyles.None, CultureInfo.InvariantCulture, out int year))
        {
            return TryBuild(year, month, day, 0, 0, out modified);
        }

        // Otherwise the stamp must be hour:minute, such as "14:02". A stamp with no colon, or one
        // that starts with a colon, fails.
        int colon = stamp.IndexOf(':');
        if (colon <= 0) return false;
        if (!int.TryParse(stamp[..colon], NumberStyles.None, CultureInfo.InvariantCulture, out int hour)) return false;
        if (!int.TryParse(stamp[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out int minute)) return false;

        if (!TryBuild(nowUtc.Year, month, day, hour, minute, out modified)) return false;
        // Stamps more than a day ahead of now belong to the previous year. With now at 2024-01-10,
        // "Mar 5 14:02" first builds 2024-03-05 and is then rebuilt as 2023-03-05. A Feb 29 that
        // doesn't exist in the earlier year then fails.
        if (modified > nowUtc.AddDays(1)) return TryBuild(nowUtc.Year - 1, month, day, hour, minute, out modified);
        return true;
    }

    private static bool TryBuild(int year, int month, int day, int hour, int minute, out DateTimeOffset value)
    {
        value = default;
        // Rejects years outside 1970–9999 and days past the end of the month, such as Feb 30.
        // IsMonth has already kept the month in 1–12.
        if (year is < 1970 or > 9999) return false;
        if (day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59) return false;
        value = new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.Zero);
        return true;
    }

    /// <summary>아홉 글자에서 권한 비트. <c>setuid</c> 의 <c>s</c> 와 스티키의 <c>t</c> 까지 읽는다.</summary>
    private static UnixFileMode? ParsePermissions(string text)
    {
        if (text.Length < 10) return null;
        // The nine characters after the kind letter hold the user, group and other triplets in
        // that order.
        var bits = text.AsSpan(1, 9);
        UnixFileMode m = UnixFileMode.None;
        if (bits[0] == 'r') m |= UnixFileMode.UserRead;
        if (bits[1] == 'w') m |= UnixFileMode.UserWrite;
        // 's' counts as execute because it replaces 'x' when setuid is on. Capital 'S' adds
        // nothing, and the setuid bit itself is not recorded.
        if (bits[2] is 's' or 'x') m |= UnixFileMode.UserExecute;
        if (bits[3] == 'r') m |= UnixFileMode.GroupRead;
        if (bits[4] == 'w') m |= UnixFileMode.GroupWrite;
        if (bits[5] is 's' or 'x') m |= UnixFileMode.GroupExecute;
        if (bits[6] == 'r') m |= UnixFileMode.OtherRead;
        if (bits[7] == 'w') m |= UnixFileMode.OtherWrite;
        // 't' shows sticky together with execute in the last slot, while 'T' adds nothing.
        if (bits[8] is 't' or 'x') m |= UnixFileMode.OtherExecute;
        return m;
    }

    /// <summary>
    /// Every early exit in Parse uses this, so the registry keeps trying the other dialects.
    /// </summary>
    private static ListingOutcome Fail(string raw, string why) => ListingOutcome.NotThisDialect(
        new Failure(FailureKind.Protocol, $"unix 목록 줄이 아니다: {why}", raw));

    /// <summary>
    /// <c>total 12</c> 같은 머리말. 숫자뿐이어야 한다.
    /// </summary>
    private static bool IsTotalHeader(string text)
    {
        // Leading spaces are ignored, and what follows "total " must be only ASCII digits. So
        // "total 12" matches, but "total 1k" and a bare "total" do not.
        var rest = text.AsSpan().TrimStart();
        if (!rest.StartsWith("total ", StringComparison.OrdinalIgnoreCase)) return false;
        var digits = rest[6..].Trim();
        if (digits.IsEmpty) return false;
        foreach (char c in digits)
            if (!char.IsAsciiDigit(c)) return false;
        return true;
    }
}
