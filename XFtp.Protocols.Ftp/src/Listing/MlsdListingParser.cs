/*
 * Turns one MLSD line into a RemoteEntry: the text before the first "; " is split into
 * semicolon-separated key=value facts, and the rest of the line is the name. A line without that
 * separator, or with nothing after it, comes back as NotThisDialect, so the registry moves on to
 * the next parser. Facts update local variables in the order they appear, so a later fact with the
 * same key wins. cdir and pdir lines are reported as NotAnEntry before any path is built. A name
 * that ListingNames refuses becomes Rejected, which the registry treats as a claimed line and
 * locks the dialect.
 */
using System.Globalization;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>
/// RFC 3659 의 MLSD/MLST 목록 해석기.
///
/// <para>
/// 줄은 <c>fact1=value;fact2=value;; 이름</c> 꼴이다. 사실 사전의 키는
/// <strong>대소문자를 가리지 않는다</strong>.
/// </para>
/// <para>
/// <code>cdir</code>·<code>pdir</code> 은 목록 자신이나 부모를 가리키는 줄이다.
/// 그 줄을 항목으로 돌려주면 자기 자신을 재귀시키는 완주 못 할 트리가 생긴다.
/// </para>
/// </summary>
public sealed class MlsdListingParser : IListingParser
{
    public string Dialect => "mlsd";

    public ListingOutcome Parse(in ListingLine line, ListingContext context)
    {
        string text = line.Decoded;

        // `; ` 가 없으면 MLSD 가 아니다. 다른 방언의 줄이
        // 이 방언 때문에 불량 항목이 되지 않도록 거절한다.
        int cut = text.IndexOf("; ", StringComparison.Ordinal);
        // In "type=file;size=10; a.txt" the first "; " is at index 17. A UNIX line such as
        // "drwxr-xr-x 2 a b 4096 Jan 1 2020 x" has no "; " and is handed back as not MLSD.
        if (cut < 0) return Fail(text, "'; ' 로 갈라지는 사실 목록이 없다");

        // The name begins after the two separator characters, which is index 19 in the example
        // above. A line that ends right at the separator has no name and is also passed on to the
        // other dialects.
        int nameStart = cut + 2;
        if (nameStart >= text.Length) return Fail(text, "이름이 없다");

        EntryKind kind = EntryKind.Unknown;
        long? size = null;
        DateTimeOffset? modified = null;
        TimestampPrecision precision = TimestampPrecision.Unknown;
        UnixFileMode? mode = null;
        string? linkTarget = null;
        bool dot = false;

        // Only the span before cut is split, so the final ';' is left out and the example gives
        // two facts. Empty segments from doubled semicolons are skipped.
        foreach (Range r in text.AsSpan(0, cut).Split(';'))
        {
            ReadOnlySpan<char> fact = text.AsSpan(0, cut)[r].Trim();
            if (fact.IsEmpty) continue;

            int eq = fact.IndexOf('=');
            if (eq <= 0) continue; // `=` 로 갈라지는 값이 없는 사실

            ReadOnlySpan<char> key = fact[..eq];
            ReadOnlySpan<char> value = fact[(eq + 1)..];

            if (key.Equals("type", StringComparison.OrdinalIgnoreCase))
            {
                (kind, dot) = ReadType(value, out linkTarget);
            }
            else if (key.Equals("size", StringComparison.OrdinalIgnoreCase)
                  || key.Equals("sizd", StringComparison.OrdinalIgnoreCase))
            {
                // NumberStyles.None accepts plain digits only, so a signed or padded size is
                // ignored and Size stays null.
                if (long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes))
                    size = bytes;
            }
            else if (key.Equals("modify", StringComparison.OrdinalIgnoreCase))
            {
                if (TryReadTimeval(value, out DateTimeOffset stamp, out precision))
                {
                    modified = stamp;
                }
            }
            else if (key.Equals("unix.mode", StringComparison.OrdinalIgnoreCase))
            {
                // The value is read as a decimal integer whose last three digits are octal digits;
                // for example, "0755" gives 755.
                if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int octal))
                    mode = FromOctal(octal);
            }
            // unique, perm, unix.owner 등은 다루지 않는다
        }

        // cdir and pdir return here before the name becomes a path, so the registry counts them as
        // non-entry lines and they never become entries.
        if (dot) return ListingOutcome.NotAnEntry("MLSD cdir/pdir");

        string rawName = text[nameStart..];
        Result<RemotePath> path = ListingNames.ToPath(in line, nameStart, rawName, context);
        if (path.IsFailure) return ListingOutcome.Rejected(path.Failure);

        // Size is kept only for files, so a size fact on a directory or link is dropped.
        // ModifiedPrecision falls back to Unknown when no modify fact was parsed.
        RemoteEntry entry = new()
        {
            Path = path.Value,
            Kind = kind,
            Size = kind == EntryKind.File ? size : null,
            ModifiedUtc = modified,
            ModifiedPrecision = modified is null ? TimestampPrecision.Unknown : precision,
            ModifiedTimeZoneKnown = true, // timeval 은 UTC 다(RFC 3659 §2.3)
            LinkTarget = linkTarget,
            Permissions = mode,
            RawListingLine = text,
        };
        return ListingOutcome.Entry(entry);
    }

    private static (EntryKind Kind, bool IsListingSelf) ReadType(ReadOnlySpan<char> value, out string? linkTarget)
    {
        linkTarget = null;

        // Comparisons ignore case, so "Dir" and "DIR" both give a directory.
        if (value.Equals("file", StringComparison.OrdinalIgnoreCase)) return (EntryKind.File, false);
        if (value.Equals("dir", StringComparison.OrdinalIgnoreCase)) return (EntryKind.Directory, false);
        if (value.Equals("cdir", StringComparison.OrdinalIgnoreCase)
         || value.Equals("pdir", StringComparison.OrdinalIgnoreCase)) return (EntryKind.Directory, true);

        // For "OS.unix=slink:/etc/x" the colon is at index 13, which gives the target "/etc/x".
        // Without a colon the link has no target. Any other type value gives Unknown, but the line
        // is still returned as an entry.
        int colon = value.IndexOf(':');
        if (value.StartsWith("OS.unix=slink", StringComparison.OrdinalIgnoreCase))
        {
            if (colon > 0) linkTarget = value[(colon + 1)..].ToString();
            return (EntryKind.Symlink, false);
        }

        return (EntryKind.Unknown, false);
    }

    /// <summary>
    /// <c>YYYYMMDDhhmmss[.sss]</c> (RFC 3659 §2.3). 일이 모자라거나 틀리면 고쳐서
    /// 채우지 않고 실패한다.
    /// </summary>
    private static bool TryReadTimeval(ReadOnlySpan<char> value, out DateTimeOffset stamp, out TimestampPrecision precision)
    {
        stamp = default;
        precision = TimestampPrecision.Unknown;

        // Fewer than 14 characters cannot hold the fixed-width date and time.
        if (value.Length < 14) return false;

        if (!int.TryParse(value[..4], NumberStyles.None, CultureInfo.InvariantCulture, out int year)
         || !int.TryParse(value.Slice(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int month)
         || !int.TryParse(value.Slice(6, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int day)
         || !int.TryParse(value.Slice(8, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int hour)
         || !int.TryParse(value.Slice(10, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int minute)
         || !int.TryParse(value.Slice(12, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int second))
        {
            return false;
        }

        // The year must lie in 1970–9999 and the day must exist in that month, so 20230229 fails
        // while 20240229 passes.
        if (month is < 1 or > 12 || year is < 1970 or > 9999) return false;
        if (day < 1 || day > DateTime.DaysInMonth(year, month)
         || hour > 23 || minute > 59 || second > 60) // 60 은 윤초
        {
            return false;
        }

        // A leap second of 60 is held at 59 because DateTimeOffset accepts seconds only up to 59.
        stamp = new DateTimeOffset(year, month, day, hour, minute, Math.Min(second, 59), TimeSpan.Zero);
        precision = TimestampPrecision.Second;

        // The fraction needs the dot and at least one digit after it. "20240102030405.5" adds 0.5
        // s and is marked SubSecond, while a fraction that fails to parse keeps whole-second
        // precision.
        if (value.Length > 15 && value[14] == '.')
        {
            if (double.TryParse(value[14..], NumberStyles.Float, CultureInfo.InvariantCulture, out double fraction))
            {
                stamp = stamp.AddSeconds(fraction);
                precision = TimestampPrecision.SubSecond;
            }
        }

        return true;
    }

    /// <summary>
    /// 숫자 여덟진법을 권한 비트로 연다.
    ///
    /// <para>
    /// <c>ls -l</c> 의 <c>rwxr-x---</c> 를 복원하는 것이 아니다 — 유닉스는
    /// <c>rws</c>·<c>rwt</c> 처럼 같은 비트를 적는 글자 여럿을 둔다.
    /// <c>unix.mode</c> 는 이미 수로 온 값이므로 끝의 세 자리만 읽는다.
    /// </para>
    /// </summary>
    private static UnixFileMode FromOctal(int octal)
    {
        // Only the last three decimal digits count, so 40755 and 0755 both become 755. That gives
        // user 7 (rwx), group 5 (r-x) and other 5 (r-x), and any setuid, setgid or sticky digit in
        // front is dropped.
        int o = octal % 1000;
        int user = o / 100;
        int group = (o / 10) % 10;
        int other = o % 10;

        UnixFileMode m = UnixFileMode.None;
        if ((user & 4) != 0) m |= UnixFileMode.UserRead;
        if ((user & 2) != 0) m |= UnixFileMode.UserWrite;
        if ((user & 1) != 0) m |= UnixFileMode.UserExecute;
        if ((group & 4) != 0) m |= UnixFileMode.GroupRead;
        if ((group & 2) != 0) m |= UnixFileMode.GroupWrite;
        if ((group & 1) != 0) m |= UnixFileMode.GroupExecute;
        if ((other & 4) != 0) m |= UnixFileMode.OtherRead;
        if ((other & 2) != 0) m |= UnixFileMode.OtherWrite;
        if ((other & 1) != 0) m |= UnixFileMode.OtherExecute;
        return m;
    }

    /// <summary>
    /// Both early exits in Parse use this, so a non-MLSD line never turns into a broken MLSD entry.
    /// </summary>
    private static ListingOutcome Fail(string raw, string why) => ListingOutcome.NotThisDialect(
        new Failure(FailureKind.Protocol, $"mlsd 목록 줄이 아니다: {why}", raw));
}
