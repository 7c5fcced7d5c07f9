using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ZalnoRel.Report.Client;

namespace XFtp.Tests.Reports;

public sealed class ReportClientTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the test's input files and the client's "state" folder, where the client keeps
    /// install.id.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("xftp-client-").FullName;
    ReportStandIn _server = null!;

    public async Task InitializeAsync() => _server = await ReportStandIn.StartAsync();

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    ReportClient Client(string key = ReportStandIn.ProductKey) => new(new ReportClientOptions
    {
        Endpoint = new Uri("https://reports.test/api/"), Product = "xftp", Version = "1.2.3",
        ProductKey = key, StateDirectory = Path.Combine(_dir, "state"),
    }, _server.CreateClient());

    string In(string name) => Path.Combine(_dir, name);

    string StoredFolder(ReportResult receipt) => Path.Combine(_server.Store, receipt.ReportId);

    /// <summary>
    /// Reads the stored fields.json back as a flat map of field names to string values.
    /// </summary>
    Dictionary<string, string> Fields(ReportResult receipt) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(StoredFolder(receipt), "fields.json")))!;

    [Fact]
    public async Task Sends_feedback_alone()
    {
        using var client = Client();
        // The assertion below expects the surrounding spaces to be trimmed before the feedback is
        // sent.
        var receipt = await client.SendAsync("  좋아요  ", requestType: ReportRequestType.Feedback);
        var fields = Fields(receipt);
        Assert.Equal(("좋아요", "feedback", "xftp", "1.2.3"), (fields["feedback"], fields["requestType"], fields["product"], fields["version"]));
        Assert.Equal(File.ReadAllText(In("state/install.id")), fields["installId"]);
        // With no log attached, fields.json is the only file in the report folder.
        Assert.Single(Directory.GetFiles(StoredFolder(receipt)));
        Assert.True(receipt.ReceivedAt > DateTimeOffset.UtcNow.AddMinutes(-1));
    }

    [Fact]
    public async Task Sends_a_text_log_gzipped()
    {
        File.WriteAllText(In("app.log"), "line one\nline two\n");
        using var client = Client();
        var receipt = await client.SendAsync("log", In("app.log"));
        // A text log is stored gzip-compressed under its own name with ".gz" added.
        await using var gzip = new GZipStream(File.OpenRead(Path.Combine(StoredFolder(receipt), "app.log.gz")), CompressionMode.Decompress);
        Assert.Equal("line one\nline two\n", new StreamReader(gzip).ReadToEnd());
        // When no request type is passed, no requestType field is sent at all.
        Assert.False(Fields(receipt).ContainsKey("requestType"));
    }

    [Fact]
    public async Task Sends_binary_logs_byte_for_byte_while_still_open_for_writing()
    {
        using var writer = new BinaryLogWriter(In("session.xlogb"), CompressionLevel.Optimal);
        writer.Write(BinaryLogLevel.Information, 1000, "Application.Lifetime", "Application started", null);
        writer.Flush();
        Assert.True(CriticalLogFile.TryWrite(In("crash/critical.xlogb"), "Main:System.Exception", new InvalidOperationException("boom")));

        using var client = Client();
        foreach (var path in new[] { In("session.xlogb"), In("crash/critical.xlogb") })
        {
            // Binary logs are stored under their own name with no extra compression, so they must
            // match the source byte for byte.
            var receipt = await client.SendAsync(null, path, requestType: ReportRequestType.CriticalLog);
            Assert.Equal(ReadShared(path), File.ReadAllBytes(Path.Combine(StoredFolder(receipt), Path.GetFileName(path))));
        }
    }

    /// <summary>
    /// Opens with FileShare.ReadWrite so the file can be read while a BinaryLogWriter still holds
    /// it open for writing.
    /// </summary>
    static byte[] ReadShared(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var copy = new MemoryStream();
        file.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public void A_flushed_binary_log_holds_its_header_and_records_and_a_critical_log_replaces_the_old_one()
    {
        using var writer = new BinaryLogWriter(In("live.xlogb"), CompressionLevel.Fastest);
        writer.Write(BinaryLogLevel.Warning, 7, "Transfer", "first record", new IOException("disk"));
        writer.Flush();
        Assert.Contains("first record", Decode(ReadShared(In("live.xlogb"))));
        Assert.Contains("System.IO.IOException", Decode(ReadShared(In("live.xlogb"))));

        File.WriteAllText(In("critical.xlogb"), "old");
        Assert.True(CriticalLogFile.TryWrite(In("critical.xlogb"), "again", null));
        Assert.Contains("again", Decode(File.ReadAllBytes(In("critical.xlogb"))));
        // The path treats an existing file as a folder, so the write cannot succeed and TryWrite
        // reports false instead of throwing.
        Assert.False(CriticalLogFile.TryWrite(In("live.xlogb") + "/not-a-folder/x.xlogb", "x", null));
    }

    static string Decode(byte[] file)
    {
        // Checks the header: the letters XLOGB followed by the byte 1. The deflate data starts
        // right after these six bytes.
        Assert.Equal("XLOGB\u0001"u8.ToArray(), file[..6]);
        using var deflate = new DeflateStream(new MemoryStream(file[6..]), CompressionMode.Decompress);
        using var records = new MemoryStream();
        // A log that has been flushed but is still open may have no final deflate block. The catch
        // keeps whatever was inflated before the stream ended.
        try { deflate.CopyTo(records); } catch (InvalidDataException) { }
        return Encoding.UTF8.GetString(records.ToArray());
    }

    [Fact]
    public async Task Refuses_a_binary_log_without_the_header_before_any_request()
    {
        File.WriteAllText(In("fake.xlogb"), "not a log");
        using var client = Client();
        // The header is checked before sending, so the server never receives a report.
        await Assert.ThrowsAsync<InvalidDataException>(() => client.SendAsync("x", In("fake.xlogb")));
        Assert.Empty(_server.Reports);
    }

    [Fact]
    public async Task Fails_on_long_feedback_a_missing_log_and_a_wrong_key()
    {
        using var client = Client();
        // The feedback is 10,001 characters, one past 10,000.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => client.SendAsync(new string('x', 10_001)));
        await Assert.ThrowsAsync<FileNotFoundException>(() => client.SendAsync("x", In("missing.log")));
        using var wrongKey = Client("wrong");
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => wrongKey.SendAsync("x"));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, refused.StatusCode);
        // None of the three failures left a report on the server.
        Assert.Empty(_server.Reports);
    }
}
