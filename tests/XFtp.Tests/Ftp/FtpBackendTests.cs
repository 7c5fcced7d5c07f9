using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Tests.Ftp;

public sealed class FtpBackendTests : IAsyncLifetime
{
    readonly FtpServer _server = FtpServer.Start();
    FtpBackendPool _pool = null!;
    IBackendLease _lease = null!;

    IFileSystemBackend Backend => _lease.Backend;

    public async Task InitializeAsync()
    {
        File.WriteAllText(_server.PathOf("a.txt"), "hello");
        _pool = _server.Pool();
        _lease = (await _pool.RentAsync(default)).Value;
    }

    public async Task DisposeAsync()
    {
        await _lease.DisposeAsync();
        await _pool.DisposeAsync();
        _server.Dispose();
    }

    static RemotePath P(string text) => RemotePath.Parse(text);

    static async Task<string> ReadAllAsync(TransferStream stream)
    {
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        await stream.DisposeAsync();
        Assert.True(stream.CompletedSuccessfully, stream.Completion?.ToString());
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    static async Task WriteAllAsync(Result<TransferStream> opened, string text)
    {
        var stream = opened.Value;
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
        await stream.DisposeAsync();
        Assert.True(stream.CompletedSuccessfully, stream.Completion?.ToString());
    }

    [Fact]
    public async Task Logs_in_and_lists_with_mlsd()
    {
        Directory.CreateDirectory(_server.PathOf("sub"));
        var listed = await Backend.ListAsync(RemotePath.Root, default);
        var file = Assert.Single(listed.Value, e => e.Path.Name == "a.txt");
        Assert.Equal((EntryKind.File, 5L, TimestampPrecision.Second), (file.Kind, file.Size!.Value, file.ModifiedPrecision));
        Assert.Equal(EntryKind.Directory, Assert.Single(listed.Value, e => e.Path.Name == "sub").Kind);
        Assert.Equal("mlsd", ((FtpBackend)Backend).LastListingReport!.Dialect);
    }

    [Fact]
    public async Task Lists_when_the_server_answers_with_the_final_reply_alone()
    {
        const string finalOnly = """
            import sys
            from pyftpdlib.authorizers import DummyAuthorizer
            from pyftpdlib.handlers import FTPHandler
            from pyftpdlib.servers import FTPServer
            class Handler(FTPHandler):
                def respond(self, resp, logfun=None):
                    if not resp.startswith(("125", "150")):
                        super().respond(resp)
            authorizer = DummyAuthorizer()
            authorizer.add_user("user", "pass", sys.argv[2], perm="elradfmwMT")
            Handler.authorizer = authorizer
            FTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
            """;
        using var server = FtpServer.Start(script: finalOnly);
        File.WriteAllText(server.PathOf("a.txt"), "hello");
        await using var pool = server.Pool();
        await using var lease = (await pool.RentAsync(default)).Value;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.Equal("a.txt", Assert.Single((await lease.Backend.ListAsync(RemotePath.Root, timeout.Token)).Value).Path.Name);
        Assert.True((await lease.Backend.CreateDirectoryAsync(P("/next"), timeout.Token)).IsSuccess);
    }

    [Fact]
    public async Task Stat_finds_a_file_and_reports_a_missing_one()
    {
        Assert.Equal(5, (await Backend.StatAsync(P("/a.txt"), default)).Value.Size);
        Assert.Equal(FailureKind.NotFound, (await Backend.StatAsync(P("/none"), default)).Failure!.Kind);
    }

    [Fact]
    public async Task Downloads_from_the_start_and_from_an_offset()
    {
        Assert.Equal("hello", await ReadAllAsync((await Backend.OpenReadAsync(P("/a.txt"), 0, default)).Value));
        Assert.Equal("llo", await ReadAllAsync((await Backend.OpenReadAsync(P("/a.txt"), 2, default)).Value));
    }

    [Fact]
    public async Task Uploads_under_each_write_mode()
    {
        var refused = await Backend.OpenWriteAsync(P("/a.txt"), 0, WriteMode.FailIfExists, default);
        Assert.Equal(FailureKind.AlreadyExists, refused.Failure!.Kind);
        await WriteAllAsync(await Backend.OpenWriteAsync(P("/a.txt"), 0, WriteMode.Overwrite, default), "abc");
        Assert.Equal("abc", File.ReadAllText(_server.PathOf("a.txt")));
        await WriteAllAsync(await Backend.OpenWriteAsync(P("/a.txt"), 3, WriteMode.Resume, default), "def");
        Assert.Equal("abcdef", File.ReadAllText(_server.PathOf("a.txt")));
        await WriteAllAsync(await Backend.OpenWriteAsync(P("/new.txt"), 0, WriteMode.FailIfExists, default), "n");
        Assert.Equal("n", File.ReadAllText(_server.PathOf("new.txt")));
    }

    [Fact]
    public async Task Renames()
    {
        Assert.True((await Backend.RenameAsync(P("/a.txt"), P("/b.txt"), default)).IsSuccess);
        Assert.True(File.Exists(_server.PathOf("b.txt")));
        Assert.Equal(FailureKind.NotFound, (await Backend.RenameAsync(P("/a.txt"), P("/c.txt"), default)).Failure!.Kind);
    }

    [Fact]
    public async Task Makes_a_folder_once()
    {
        Assert.True((await Backend.CreateDirectoryAsync(P("/dir"), default)).IsSuccess);
        Assert.True(Directory.Exists(_server.PathOf("dir")));
        Assert.Equal(FailureKind.AlreadyExists, (await Backend.CreateDirectoryAsync(P("/dir"), default)).Failure!.Kind);
    }

    [Fact]
    public async Task Deletes_a_tree_recursively()
    {
        Directory.CreateDirectory(_server.PathOf("tree/inner"));
        File.WriteAllText(_server.PathOf("tree/inner/x.txt"), "x");
        File.WriteAllText(_server.PathOf("tree/y.txt"), "y");
        Assert.True((await Backend.DeleteAsync(P("/tree"), recursive: true, default)).IsSuccess);
        Assert.False(Directory.Exists(_server.PathOf("tree")));
    }

    [Fact]
    public async Task Two_leases_work_in_parallel_and_a_third_waits()
    {
        await using var second = (await _pool.RentAsync(default)).Value;
        var both = await Task.WhenAll(
            Backend.ListAsync(RemotePath.Root, default).AsTask(),
            second.Backend.ListAsync(RemotePath.Root, default).AsTask());
        Assert.All(both, r => Assert.True(r.IsSuccess));
        Assert.NotSame(Backend, second.Backend);

        var third = _pool.RentAsync(default).AsTask();
        await Task.Delay(200);
        Assert.False(third.IsCompleted);
        await second.DisposeAsync();
        await using var returned = (await third).Value;
        Assert.Same(second.Backend, returned.Backend);
    }

    [Theory]
    [InlineData(FtpTlsMode.Explicit)]
    [InlineData(FtpTlsMode.Implicit)]
    public async Task Ftps_without_a_trust_policy_is_refused_after_the_handshake(FtpTlsMode mode)
    {
        using var server = FtpServer.Start(mode);
        await using var pool = server.Pool(tls: new FtpTlsOptions { Mode = mode });
        var failure = (await pool.RentAsync(default)).Failure!;
        Assert.Equal(FailureKind.Security, failure.Kind);
        Assert.Contains(server.Fingerprint!, failure.Message);
    }
}
