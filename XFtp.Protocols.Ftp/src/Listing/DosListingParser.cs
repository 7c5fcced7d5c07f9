/*
 * Parses one line of a DOS-style directory listing into a remote entry. The line has a
 * fixed-position MM-DD-YY date and an hh:mmAM/PM time, then a <DIR> marker or a plain digit size,
 * then the rest of the line as the name. A line of the wrong shape goes back through Fail as
 * NotThisDialect. The name is handed to ListingNames.ToPath, and a failure there goes out as
 * Rejected instead.
 */
using System.Globalization;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>
/// Microsoft FTP 서비스(ms-dos) 형식 — <c>12-27-25  04:06PM  &lt;DIR&gt;  As-Designed-only - v3</c>.
/// </summary>
public sealed class DosListingParser : IListingParser
{
    public string Dialect => "dos";

    public ListingOutcome Parse(in ListingLine line, ListingContext context)
    {
        var text = line.Decoded;
        if (text.Length < 18) return Fail(text, "줄이 너무 짧다");

        if (!TryReadDate(text, out var cursor, out var modified))
            return Fail(text, "MM-DD-YY hh:mm(AM|PM) 을 읽지 못했다");

        while (cursor < text.Length && text[cursor] == ' ') cursor++;

        var tokenStart = cursor;
        while (cursor < text.Length && text[cursor] != ' ') cursor++;
        // The token runs to the next space, so an empty token means the line ended right after the
        // time.
        if (tokenStart >= cursor) return Fail(text, "<DIR> 또는 크기가 없다");

        var token = text.AsSpan(tokenStart, cursor - tokenStart);
        EntryKind kind;
        long? size;
        // <DIR> matches in any letter case, and directories carry no size.
        if (MemoryExtensions.Equals(token, "<DIR>", StringComparison.OrdinalIgnoreCase))
        {
            kind = EntryKind.Directory;
            size = null;
        }
        else if (long.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
        {
            kind = EntryKind.File;
            size = n;
        }
        else
        {
            return Fail(text, $"<DIR> 도 숫자도 아니다: {token}");
        }

        while (cursor < text.Length && text[cursor] == ' ') cursor++;
        if (cursor >= text.Length) return Fail(text, "이름이 없다");

        // The name is the whole remainder of the line, so inner spaces survive: "As-Designed-only
        // - v3" stays one name.
        var name = text[cursor..];
        // cursor is a char offset into Decoded, and ToPath uses it as a byte offset into the raw
        // line. The two agree when every character before the name took one byte.
        var named = ListingNames.ToPath(line, cursor, name, context);
        if (named.IsFailure) return ListingOutcome.Rejected(named.Failure);

        return ListingOutcome.Entry(new RemoteEntry
        {
            Path = named.Value,
            Kind = kind,
            Size = size,
            ModifiedUtc = modified,
            ModifiedPrecision = TimestampPrecision.Minute,
            ModifiedTimeZoneKnown = false,
            RawListingLine = text,
        });
    }

    /// <summary>
    /// On success cursor points just past the AM/PM marker; on any failure it returns false with
    /// cursor 0 and a default timestamp.
    /// </summary>
    private static bool TryReadDate(string text, out int cursor, out DateTimeOffset modified)
    {
        cursor = 0;
        modified = default;

        var span = text.AsSpan();
        if (span.Length < 17 || span[2] != '-' || span[5] != '-') return false;

        if (!int.TryParse(span.Slice(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var month)) return false;
        if (!int.TryParse(span.Slice(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var day)) return false;
        if (!int.TryParse(span.Slice(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var shortYear)) return false;
        // Two-digit years pivot at 80: 79 becomes 2079 and 80 becomes 1980.
        var year = shortYear < 80 ? 2000 + shortYear : 1900 + shortYear;

        // Any run of spaces may separate date and time, and the time then needs exactly seven
        // characters, hh:mm followed by AM or PM.
        var index = 8;
        while (index < span.Length && span[index] == ' ') index++;
        if (index + 7 > span.Length || span[index + 2] != ':') return false;

        if (!int.TryParse(span.Slice(index, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var hour)) return false;
        if (!int.TryParse(span.Slice(index + 3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minute)) return false;
        var marker = span.Slice(index + 5, 2);
        // 12-hour to 24-hour conversion: 04PM becomes 16, 12PM stays 12, 12AM becomes 0, 11AM
        // stays 11.
        if (MemoryExtensions.Equals(marker, "PM", StringComparison.OrdinalIgnoreCase)) hour = hour == 12 ? 12 : hour + 12;
        else if (MemoryExtensions.Equals(marker, "AM", StringComparison.OrdinalIgnoreCase)) hour = hour == 12 ? 0 : hour;
        else return false;

        // The range check runs after the conversion, so "13PM" turns into hour 25 and fails, and
        // DaysInMonth rejects a day 30 in month 2.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59)
            return false;

        modified = new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.Zero);
        cursor = index + 7;
        return true;
    }

    private static ListingOutcome Fail(string raw, string why) =>
        ListingOutcome.NotThisDialect(new Failure(FailureKind.Protocol, "dos 목록 줄이 아니다: " + why, raw));
}
