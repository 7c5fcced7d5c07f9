using XFtp.Abstractions;
using XFtp.Core.Sync;

namespace XFtp.Tests.Core;

public class ComparisonTests
{
    static readonly DateTimeOffset T = new(2025, 6, 1, 10, 0, 0, TimeSpan.Zero);

    static LocalEntry L(string name, long size = 10, double seconds = 0, bool dir = false) =>
        new(name, dir, dir ? null : size, T.AddSeconds(seconds));

    static RemoteEntry R(string name, long? size = 10, double seconds = 0, bool dir = false,
        TimestampPrecision precision = TimestampPrecision.Second, bool zoneKnown = true) => new()
    {
        Path = RemotePath.Parse("/" + name), Kind = dir ? EntryKind.Directory : EntryKind.File, Size = size,
        ModifiedUtc = T.AddSeconds(seconds), ModifiedPrecision = precision, ModifiedTimeZoneKnown = zoneKnown,
    };

    static ComparisonRow One(LocalEntry? local, RemoteEntry? remote, ComparisonOptions? options = null) =>
        Assert.Single(new ComparisonEngine(options).Compare(local is null ? [] : [local], remote is null ? [] : [remote]));

    [Fact] public void Same_size_and_time_is_same() => Assert.Equal(ComparisonVerdict.Same, One(L("a", seconds: 1), R("a")).Verdict);
    [Fact] public void Only_local() => Assert.Equal(ComparisonVerdict.LocalOnly, One(L("a"), null).Verdict);
    [Fact] public void Only_remote() => Assert.Equal(ComparisonVerdict.RemoteOnly, One(null, R("a")).Verdict);
    [Fact] public void Local_newer() => Assert.Equal(ComparisonVerdict.LocalNewer, One(L("a", 11, 100), R("a")).Verdict);
    [Fact] public void Remote_newer() => Assert.Equal(ComparisonVerdict.RemoteNewer, One(L("a", 11), R("a", seconds: 100)).Verdict);
    [Fact] public void Same_time_other_size_is_undecidable() => Assert.Equal(ComparisonVerdict.DiffersUndecidable, One(L("a", 11), R("a")).Verdict);
    [Fact] public void File_against_folder_conflicts() => Assert.Equal(ComparisonVerdict.TypeConflict, One(L("a", dir: true), R("a")).Verdict);

    [Fact]
    public void Minute_precision_widens_the_tolerance_by_a_minute()
    {
        Assert.Equal(ComparisonVerdict.Same, One(L("a", seconds: 59), R("a", precision: TimestampPrecision.Minute)).Verdict);
        Assert.Equal(ComparisonVerdict.LocalNewer, One(L("a", seconds: 59), R("a")).Verdict);
    }

    [Fact]
    public void An_unknown_server_zone_gives_no_direction_unless_an_offset_is_given()
    {
        var row = One(L("a", seconds: 3600), R("a", zoneKnown: false));
        Assert.Equal(ComparisonVerdict.DiffersUndecidable, row.Verdict);
        Assert.Contains("시간대", row.Reason);
        var offset = new ComparisonOptions { ServerTimeZoneOffset = TimeSpan.FromHours(1) };
        Assert.Equal(ComparisonVerdict.Same, One(L("a"), R("a", seconds: 3600, zoneKnown: false), offset).Verdict);
        Assert.Equal(ComparisonVerdict.Same, One(L("a"), R("a"), offset).Verdict);
    }

    [Fact]
    public void Size_only_ignores_times_and_a_missing_size_is_undecidable()
    {
        var sizeOnly = new ComparisonOptions { SizeOnly = true };
        Assert.Equal(ComparisonVerdict.Same, One(L("a", seconds: 9999), R("a"), sizeOnly).Verdict);
        Assert.Equal(ComparisonVerdict.DiffersUndecidable, One(L("a", 11), R("a"), sizeOnly).Verdict);
        Assert.Equal(ComparisonVerdict.DiffersUndecidable, One(L("a"), R("a", size: null)).Verdict);
    }

    [Fact]
    public void Names_differing_only_in_case_are_flagged_or_merged()
    {
        var rows = new ComparisonEngine().Compare([L("Read.me"), L("read.me")], [R("READ.ME")]);
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.True(r.CaseCollision));
        var merged = new ComparisonEngine(new ComparisonOptions { CaseSensitive = false }).Compare([L("Read.me")], [R("READ.ME")]);
        Assert.Equal(ComparisonVerdict.Same, Assert.Single(merged).Verdict);
    }
}
