using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Listing;

namespace XFtp.Tests.Ftp;

public class ListingTests
{
    static readonly ListingContext Context = new(RemotePath.Parse("/d"), new DateTimeOffset(2025, 3, 1, 12, 0, 0, TimeSpan.Zero), Encoding.UTF8);

    static ListingLine Line(string text) => new(Encoding.UTF8.GetBytes(text), text);

    static RemoteEntry Entry(IListingParser parser, string text)
    {
        var outcome = parser.Parse(Line(text), Context);
        Assert.Equal(ListingOutcomeKind.Entry, outcome.Kind);
        return outcome.EntryOrNull!;
    }

    [Fact]
    public void Unix_reads_time_or_year_links_permissions_and_the_total_header()
    {
        var unix = new UnixListingParser();
        var recent = Entry(unix, "-rw-r--r--   1 ftp  ftp      1234 Feb 10 09:05 notes v2.txt");
        Assert.Equal("/d/notes v2.txt", recent.Path.Value);
        Assert.Equal(1234, recent.Size);
        Assert.Equal(new DateTimeOffset(2025, 2, 10, 9, 5, 0, TimeSpan.Zero), recent.ModifiedUtc);
        Assert.Equal((TimestampPrecision.Minute, false), (recent.ModifiedPrecision, recent.ModifiedTimeZoneKnown));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead, recent.Permissions);

        // A time in the future belongs to last year; a year stands in for the time on old files.
        Assert.Equal(2024, Entry(unix, "-rw-r--r-- 1 u g 1 Dec 31 10:00 a").ModifiedUtc!.Value.Year);
        Assert.Equal(new DateTimeOffset(2019, 7, 4, 0, 0, 0, TimeSpan.Zero), Entry(unix, "drwxr-xr-x 2 u g 4096 Jul  4  2019 old").ModifiedUtc);

        var link = Entry(unix, "lrwxrwxrwx 1 u g 7 Feb 10 09:05 current -> release");
        Assert.Equal((EntryKind.Symlink, "/d/current", "release", (long?)null), (link.Kind, link.Path.Value, link.LinkTarget, link.Size));
        // Lowercase s/t carry execute, uppercase S/T do not.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
            Entry(unix, "-rwsr-Sr-T 1 u g 1 Feb 10 09:05 s").Permissions);

        Assert.Equal(ListingOutcomeKind.NotAnEntry, unix.Parse(Line("total 12"), Context).Kind);
        Assert.Equal(ListingOutcomeKind.NotThisDialect, unix.Parse(Line("total x"), Context).Kind);
        Assert.Equal(ListingOutcomeKind.NotThisDialect, unix.Parse(Line("crw-r--r-- 1 u g 1 Feb 10 09:05 tty"), Context).Kind);
    }

    [Fact]
    public void Dos_reads_dirs_sizes_and_twelve_hour_times()
    {
        var dos = new DosListingParser();
        var dir = Entry(dos, "12-27-25  04:06PM       <DIR>          Reports 2025");
        Assert.Equal((EntryKind.Directory, "/d/Reports 2025", (long?)null), (dir.Kind, dir.Path.Value, dir.Size));
        Assert.Equal(new DateTimeOffset(2025, 12, 27, 16, 6, 0, TimeSpan.Zero), dir.ModifiedUtc);
        var file = Entry(dos, "01-02-95  12:30AM                 2048 a.bin");
        Assert.Equal((2048L, 1995, 0), (file.Size!.Value, file.ModifiedUtc!.Value.Year, file.ModifiedUtc.Value.Hour));
        Assert.Equal(ListingOutcomeKind.NotThisDialect, dos.Parse(Line("02-29-25  04:06PM  1 leap"), Context).Kind);
    }

    [Fact]
    public void Mlsd_reads_facts_unix_mode_and_skips_cdir_and_pdir()
    {
        var mlsd = new MlsdListingParser();
        var file = Entry(mlsd, "Type=file;Size=10;Modify=20250102030405.250;UNIX.mode=0640; a;b c");
        Assert.Equal(("/d/a;b c", 10L, TimestampPrecision.SubSecond), (file.Path.Value, file.Size!.Value, file.ModifiedPrecision));
        Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, 250, TimeSpan.Zero), file.ModifiedUtc);
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead, file.Permissions);
        Assert.Equal(TimestampPrecision.Second, Entry(mlsd, "type=dir;modify=20250102030405; sub").ModifiedPrecision);
        Assert.Equal(ListingOutcomeKind.NotAnEntry, mlsd.Parse(Line("type=cdir;modify=20250102030405; ."), Context).Kind);
        Assert.Equal(ListingOutcomeKind.NotAnEntry, mlsd.Parse(Line("type=pdir; .."), Context).Kind);
        Assert.Equal(ListingOutcomeKind.NotThisDialect, mlsd.Parse(Line("-rw-r--r-- 1 u g 1 Feb 10 09:05 x"), Context).Kind);
    }

    [Fact]
    public void Registry_locks_the_first_dialect_and_keeps_unparsed_lines()
    {
        var report = new ListingParserRegistry().ParseAll(new[]
        {
            Line("total 3"),
            Line("-rw-r--r-- 1 u g 1 Feb 10 09:05 one"),
            Line("   "),
            Line("garbage"),
            Line("12-27-25  04:06PM       <DIR>          dos-dir"),
        }, Context);
        Assert.Equal("unix", report.Dialect);
        Assert.Equal(new[] { "one", "dos-dir" }, report.Entries.Select(e => e.Path.Name));
        Assert.Equal(1, report.NonEntryLines);
        Assert.Equal("garbage", Assert.Single(report.Unparsed).ServerResponse);

        var empty = new ListingParserRegistry().ParseAll(Array.Empty<ListingLine>(), Context);
        Assert.Null(empty.Dialect);
        Assert.False(empty.HasUnparsedLines);
    }
}
