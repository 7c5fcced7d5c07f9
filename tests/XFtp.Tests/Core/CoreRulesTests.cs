using XFtp.Abstractions;
using XFtp.Core.Diag;
using XFtp.Core.Listing;
using XFtp.Core.Security;
using XFtp.Core.Sites;

namespace XFtp.Tests.Core;

public sealed class CoreRulesTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("xftp-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    string In(string name) => Path.Combine(_dir, name);

    [Fact]
    public async Task Site_store_round_trips_reads_missing_as_empty_and_corrupt_as_failure()
    {
        var store = new SiteStore(In("cfg/sites.json"));
        Assert.Empty((await store.LoadAsync(default)).Value);
        var site = new SiteProfile
        {
            Id = "s1", Name = "집", Host = "127.0.0.1", Protocol = SiteProtocol.Ftps, ServerTimeZoneOffset = TimeSpan.FromHours(9),
            Bookmarks = new Dictionary<string, string> { ["/pub"] = "/pub" },
        };
        Assert.True((await store.SaveAsync([site], default)).IsSuccess);
        Assert.Contains("\"Ftps\"", File.ReadAllText(In("cfg/sites.json")));
        var loaded = Assert.Single((await store.LoadAsync(default)).Value);
        Assert.Equal((site.Name, site.Protocol, site.ServerTimeZoneOffset, "/pub"), (loaded.Name, loaded.Protocol, loaded.ServerTimeZoneOffset, loaded.Bookmarks["/pub"]));

        File.WriteAllText(In("cfg/sites.json"), "[{");
        Assert.True((await store.LoadAsync(default)).IsFailure);
    }

    [Fact]
    public async Task Tofu_trust_remembers_spots_changes_and_forgets()
    {
        var path = In("known_hosts");
        var first = new ServerIdentity("Example.org", 21, "AABB", ChainIsValid: false, "CN=x");
        var trust = new TofuCertificateTrust(path);
        Assert.Equal(TrustVerdict.Unknown, await trust.EvaluateAsync(first, default));
        Assert.Equal(TrustVerdict.Trusted, await trust.EvaluateAsync(first with { ChainIsValid = true }, default));
        await trust.RememberAsync(first, default);
        Assert.Contains("Example.org:21 AABB", File.ReadAllLines(path));

        var reread = new TofuCertificateTrust(path);
        Assert.Equal(TrustVerdict.Trusted, await reread.EvaluateAsync(first with { Host = "example.ORG", Sha256Fingerprint = "aabb" }, default));
        Assert.Equal(TrustVerdict.Changed, await reread.EvaluateAsync(first with { Sha256Fingerprint = "CCDD", ChainIsValid = true }, default));
        Assert.Equal(TrustVerdict.Unknown, await reread.EvaluateAsync(first with { Port = 990 }, default));
        await reread.ForgetAsync("example.org", 21, default);
        Assert.Equal(TrustVerdict.Unknown, await new TofuCertificateTrust(path).EvaluateAsync(first, default));

        // A first load that fails is tried again, so the next save keeps what the file held.
        await new TofuCertificateTrust(path).RememberAsync(first, default);
        var late = new TofuCertificateTrust(path);
        using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            await Assert.ThrowsAsync<IOException>(() => late.EvaluateAsync(first, default).AsTask());
        await late.RememberAsync(first with { Port = 990 }, default);
        Assert.Equal(TrustVerdict.Trusted, await new TofuCertificateTrust(path).EvaluateAsync(first, default));
    }

    [Theory]
    [InlineData("PASS hunter2", "PASS ***")]
    [InlineData("acct billing-7 ok", "acct *** ok")]
    [InlineData("get ftp://bob:pw@host/x", "get ftp://bob:***@host/x")]
    [InlineData("Authorization: Bearer abc.def", "Authorization: Bearer ***")]
    [InlineData("url?Signature=ab+c/d=&x=1", "url?Signature=***&x=1")]
    [InlineData("api_key = 123 and token: xyz", "api_key=*** and token=***")]
    [InlineData("nothing secret here", "nothing secret here")]
    public void Secret_scrubber_masks_each_kind_and_leaves_the_rest(string text, string expected) =>
        Assert.Equal(expected, SecretScrubber.Scrub(text));

    sealed record Row(string Name, bool IsDirectory, long? SizeBytes, string TypeText, DateTimeOffset? ModifiedUtc) : ISortableRow;

    [Fact]
    public void Row_order_puts_folders_first_either_way_then_the_key_then_the_name()
    {
        var t = DateTimeOffset.UnixEpoch;
        var rows = new List<Row>
        {
            new("b.txt", false, 5, "txt", t.AddDays(2)), new("A.txt", false, 5, "txt", t.AddDays(1)),
            new("zdir", true, null, "폴더", t), new("c.bin", false, 9, "bin", t.AddDays(3)), new("adir", true, null, "폴더", t),
        };
        string Names() => string.Join(",", rows.Select(r => r.Name));
        RowOrder.Sort(rows, RowSortKey.Name, ascending: false);
        Assert.Equal("zdir,adir,c.bin,b.txt,A.txt", Names());
        RowOrder.Sort(rows, RowSortKey.Size, ascending: true);
        Assert.Equal("adir,zdir,A.txt,b.txt,c.bin", Names());
        RowOrder.Sort(rows, RowSortKey.Size, ascending: false);
        Assert.Equal("adir,zdir,c.bin,A.txt,b.txt", Names());
        RowOrder.Sort(rows, RowSortKey.Type, ascending: true);
        Assert.Equal("adir,zdir,c.bin,A.txt,b.txt", Names());
        RowOrder.Sort(rows, RowSortKey.Modified, ascending: false);
        Assert.Equal("adir,zdir,c.bin,b.txt,A.txt", Names());
    }

    [Fact]
    public void Timeline_formats_label_steps_and_round_trips()
    {
        var timeline = TransferTimeline.Start("접속");
        timeline.Mark("TCP 연결");
        timeline.CountRoundTrip(2);
        timeline.Mark("인사말", 1);
        Assert.Matches(@"^접속: TCP 연결 \d+ms · 인사말 \d+ms \(왕복 3회\)$", timeline.Format());
    }
}
