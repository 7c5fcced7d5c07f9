using System.IO.Compression;
using XFtp.Abstractions;
using XFtp.App.Diagnostics;
using XFtp.App.Services;
using XFtp.App.ViewModels;
using XFtp.Core.Filters;
using XFtp.Core.Listing;
using XFtp.Core.Security;
using XFtp.Core.Sites;
using XFtp.Core.Sync;
using XFtp.Core.Transfer;
using ZalnoRel.Report.Client;

namespace XFtp.Tests.App;

/// <summary>A session's jobs through ShellViewModel, its Queue and Actions, against pyftpdlib.</summary>
public sealed class ShellViewModelTests : IAsyncLifetime
{
    readonly FtpServer _server = FtpServer.Start();
    readonly string _dir = Directory.CreateTempSubdirectory("xftp-app-").FullName;
    ShellViewModel _shell = null!;

    string In(string name) => Path.Combine(_dir, name);

    SiteProfile Site => _shell.Sites[0];

    ShellViewModel NewShell() => new(new SiteStore(In("sites.json")), new DpapiCredentialStore(In("credentials")),
        new TofuCertificateTrust(In("known_hosts"))) { QueueStorePath = In("queue.json") };

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(_server.PathOf("pub/docs/inner"));
        File.WriteAllText(_server.PathOf("pub/readme.txt"), "read me");
        File.WriteAllText(_server.PathOf("pub/big.bin"), new string('b', 5000));
        File.WriteAllText(_server.PathOf("pub/docs/a.txt"), "a");
        File.WriteAllText(_server.PathOf("pub/docs/inner/b.txt"), "b");
        Directory.CreateDirectory(In("local/docs"));
        await new SiteStore(In("sites.json")).SaveAsync([new SiteProfile
        {
            Id = "home", Name = "집", Host = "127.0.0.1", Port = _server.Port, Protocol = SiteProtocol.Ftp,
            User = FtpServer.User, DefaultRemotePath = "/pub", DefaultLocalPath = In("local"),
        }], default);
        _shell = NewShell();
        await _shell.LoadSitesAsync(default);
    }

    public async Task DisposeAsync()
    {
        await _shell.DisconnectAsync();
        _server.Dispose();
        Directory.Delete(_dir, recursive: true);
    }

    Task ConnectAsync() => _shell.ConnectAsync(Site, FtpServer.Password, default);

    FileRowViewModel RemoteRow(string name) => _shell.RemoteEntries.Single(r => r.Name == name);

    static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++) await Task.Delay(40);
        Assert.True(condition());
    }

    [Fact]
    public async Task Connects_with_a_typed_or_a_stored_password_and_lands_on_the_default_path()
    {
        await ConnectAsync();
        Assert.True(_shell.IsConnected);
        Assert.Equal("/pub", _shell.RemotePathText);
        Assert.Equal(new[] { "docs", "big.bin", "readme.txt" }, _shell.RemoteEntries.Select(r => r.Name));
        Assert.Contains(_shell.Log.Lines, l => l.Text.StartsWith("집 접속:") && l.Text.Contains("왕복"));
        Assert.Equal("docs", Assert.Single(_shell.LocalEntries).Name);

        await _shell.DisconnectAsync();
        await _shell.SaveCredentialAsync("home", FtpServer.Password, default);
        Assert.DoesNotContain(FtpServer.Password, File.ReadAllText(In("credentials/home.cred")));
        await _shell.ConnectAsync(Site, null, default);
        Assert.True(_shell.IsConnected);
    }

    [Fact]
    public async Task A_wrong_password_logs_a_failure_and_leaves_no_connection()
    {
        await _shell.ConnectAsync(Site, "wrong", default);
        Assert.False(_shell.IsConnected);
        Assert.Null(_shell.Pool);
        Assert.Contains(_shell.Log.Lines, l => l.IsError && l.Text.StartsWith("Rejected"));
    }

    [Fact]
    public async Task Navigates_both_sides_with_a_filter_and_a_sorted_column()
    {
        await ConnectAsync();
        File.WriteAllText(In("local/notes.txt"), "n");
        File.WriteAllText(In("local/image.png"), "p");
        _shell.FilterText = "*.txt";
        await _shell.NavigateRemoteAsync("/pub", default);
        await _shell.NavigateLocalAsync(In("local"), default);
        Assert.Equal(new[] { "docs", "readme.txt" }, _shell.RemoteEntries.Select(r => r.Name));
        Assert.Equal(new[] { "docs", "notes.txt" }, _shell.LocalEntries.Select(r => r.Name));

        _shell.FilterText = string.Empty;
        await _shell.NavigateRemoteAsync("/pub/", default);
        _shell.SortRemote(RowSortKey.Size);
        _shell.SortRemote(RowSortKey.Size);
        Assert.Equal(new[] { "docs", "big.bin", "readme.txt" }, _shell.RemoteEntries.Select(r => r.Name));
        Assert.Equal("크기 ▼", _shell.RemoteSizeHeader);
        await _shell.NavigateRemoteAsync("/pub/docs", default);
        Assert.Equal("/pub/docs", RemoteRow("inner").RemotePath!.Value.Parent.Value);
    }

    [Fact]
    public async Task Synchronized_browsing_moves_the_remote_side_with_the_local_one()
    {
        await ConnectAsync();
        _shell.SynchronizedBrowsing = true;
        await _shell.NavigateLocalAsync(In("local/docs"), default);
        Assert.Equal("/pub/docs", _shell.RemotePathText);
        Directory.CreateDirectory(In("local/docs/elsewhere"));
        await _shell.NavigateLocalAsync(In("local/docs/elsewhere"), default);
        Assert.Equal("/pub/docs", _shell.RemotePathText);
    }

    [Fact]
    public async Task Compares_the_two_folders()
    {
        await ConnectAsync();
        File.WriteAllText(In("local/readme.txt"), "read me");
        File.SetLastWriteTimeUtc(In("local/readme.txt"), File.GetLastWriteTimeUtc(_server.PathOf("pub/readme.txt")));
        File.WriteAllText(In("local/mine.txt"), "m");
        await _shell.RefreshLocalAsync(default);
        _shell.CompareDirectories();

        var verdicts = _shell.Compare.Rows.ToDictionary(r => r.Name, r => r.Verdict);
        Assert.Equal(ComparisonVerdict.Same, verdicts["readme.txt"]);
        Assert.Equal(ComparisonVerdict.LocalOnly, verdicts["mine.txt"]);
        Assert.Equal(ComparisonVerdict.RemoteOnly, verdicts["big.bin"]);
        Assert.Contains("원격에만 1", _shell.Compare.Summary);
        _shell.Compare.HideIdentical = true;
        Assert.DoesNotContain(_shell.Compare.Rows, r => r.Verdict == ComparisonVerdict.Same);
    }

    [Fact]
    public async Task Bookmarks_the_current_folder_in_the_site_file()
    {
        await ConnectAsync();
        await _shell.NavigateRemoteAsync("/pub/docs", default);
        var updated = await _shell.AddBookmarkAsync(Site, default);
        Assert.Equal("/pub/docs", Assert.Single(updated!.Bookmarks.Values));
        Assert.Equal(new[] { "/pub/docs" }, _shell.Bookmarks.Paths);
        var reread = NewShell();
        await reread.LoadSitesAsync(default);
        Assert.Equal("/pub/docs", reread.Sites[0].Bookmarks["/pub/docs"]);
    }

    [Fact]
    public async Task Runs_a_recursive_download_and_a_recursive_upload_to_completion()
    {
        await ConnectAsync();
        Directory.CreateDirectory(In("outbox/nested"));
        File.WriteAllText(In("outbox/nested/up.txt"), "up");
        File.WriteAllText(In("outbox/top.txt"), "top");
        var outbox = new FileRowViewModel(new LocalEntry("outbox", true, null, DateTimeOffset.UtcNow), In("outbox"));

        await _shell.Queue.EnqueueRecursiveDownloadAsync(_shell.Pool, [RemoteRow("docs"), RemoteRow("readme.txt")],
            In("local"), _shell.BuildFilter(), OverwriteRule.Overwrite, default);
        _shell.Queue.EnqueueRecursiveUpload([outbox], _shell.RemotePathText, _shell.BuildFilter(), OverwriteRule.Overwrite);
        Assert.Equal(5, _shell.Queue.Pending.Count);
        var last = _shell.Queue.Pending[4].Id;
        _shell.Queue.Nudge(last, 1);
        Assert.Equal(last, _shell.Queue.Pending[0].Id);
        _shell.StartQueue();
        await Eventually(() => _shell.Queue.StatusText.StartsWith("완료 5"));

        Assert.Equal("b", File.ReadAllText(In("local/docs/inner/b.txt")));
        Assert.Equal("read me", File.ReadAllText(In("local/readme.txt")));
        Assert.Equal("up", File.ReadAllText(_server.PathOf("pub/outbox/nested/up.txt")));
        Assert.Equal("top", File.ReadAllText(_server.PathOf("pub/outbox/top.txt")));
        Assert.Equal(5, _shell.Queue.Finished.Count);
    }

    [Fact]
    public async Task Saves_and_loads_the_queue()
    {
        await ConnectAsync();
        File.WriteAllText(In("local/send.txt"), "s");
        await _shell.RefreshLocalAsync(default);
        _shell.Queue.EnqueueUpload(_shell.LocalEntries.Where(r => r.Name == "send.txt"), "/pub", OverwriteRule.Skip);
        await _shell.Queue.SaveAsync(_shell.QueueStorePath, _shell.ConnectedSiteId, default);
        // Another site's queue saved later to the same file keeps this site's entries.
        var other = new TransferQueue();
        other.Enqueue(new TransferRequest { Remote = RemotePath.Parse("/x"), LocalPath = In("x"), Direction = TransferDirection.Download });
        await new TransferQueueStore(_shell.QueueStorePath).SaveAsync(other, "other", default);

        var next = NewShell();
        await next.LoadSitesAsync(default);
        await next.ConnectAsync(next.Sites[0], FtpServer.Password, default);
        await next.Queue.LoadAsync(next.QueueStorePath, next.ConnectedSiteId, default);
        var row = Assert.Single(next.Queue.Pending);
        Assert.Equal(("/pub/send.txt", In("local/send.txt")), (row.Remote, row.Local));
        await next.DisconnectAsync();
    }

    [Fact]
    public async Task Searches_below_the_current_folder()
    {
        await ConnectAsync();
        var filter = NameFilter.TryCreate([new FilterRule(FilterKind.Contains, ".TXT")]).Value;
        await _shell.Actions.SearchAsync(_shell.Pool!, RemotePath.Parse("/pub"), filter, maxResults: 10, default);
        Assert.Equal(new[] { "/pub/docs/a.txt", "/pub/docs/inner/b.txt", "/pub/readme.txt" },
            _shell.Actions.SearchResults.Select(r => r.FullPath).Order());
    }

    [Fact]
    public async Task Opens_a_remote_file_for_editing_by_downloading_it()
    {
        await ConnectAsync();
        var opened = await _shell.Actions.OpenForEditAsync(_shell.Pool!, RemotePath.Parse("/pub/readme.txt"), default);
        Assert.Equal("read me", File.ReadAllText(opened.Value));
    }

    [Fact]
    public async Task Sets_remote_permissions()
    {
        await ConnectAsync();
        var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.OtherRead;
        await _shell.Actions.SetPermissionsAsync(_shell.Pool!, RemotePath.Parse("/pub/readme.txt"), mode, default);
        Assert.Equal(mode, File.GetUnixFileMode(_server.PathOf("pub/readme.txt")));
        Assert.Contains(_shell.Log.Lines, l => l.Text.StartsWith("권한을 바꿨다: /pub/readme.txt"));
    }

    [Fact]
    public async Task Disconnecting_clears_the_remote_side()
    {
        await ConnectAsync();
        _shell.CompareDirectories();
        await _shell.DisconnectAsync();
        Assert.False(_shell.IsConnected);
        Assert.Empty(_shell.RemoteEntries);
        Assert.Empty(_shell.Compare.Rows);
        Assert.Empty(_shell.RemoteTree.Roots);
        Assert.Equal(string.Empty, _shell.RemotePathText);
        Assert.Equal(string.Empty, _shell.RemoteSummary);
    }

    [Fact]
    public async Task Disconnecting_under_a_running_listing_or_download_closes_the_connections_without_an_exception()
    {
        await ConnectAsync();
        using var cancel = new CancellationTokenSource();
        var listing = _shell.NavigateRemoteAsync("/pub/docs", cancel.Token);
        await cancel.CancelAsync();
        await _shell.DisconnectAsync();
        await listing;
        await Eventually(() => _server.OpenConnections() == 0);

        File.WriteAllBytes(_server.PathOf("pub/slow.bin"), new byte[1_500_000]);
        await ConnectAsync();
        _shell.Queue.SpeedLimitBytesPerSecond = 1_000_000;
        _shell.Queue.EnqueueDownload([RemoteRow("slow.bin")], In("local"), OverwriteRule.Overwrite);
        _shell.StartQueue();
        await Eventually(() => _shell.Queue.Pending.Any(r => r.StateText == "Running"));
        await _shell.DisconnectAsync();
        await Eventually(() => _shell.Queue.StatusText.StartsWith("완료 1"));
        await Eventually(() => _server.OpenConnections() == 0);
    }

    [Fact]
    public async Task Expands_the_remote_and_local_folder_trees()
    {
        await ConnectAsync();
        var root = Assert.Single(_shell.RemoteTree.Roots);
        Assert.True(Assert.Single(root.Children).IsPlaceholder);
        Assert.True((await root.EnsureChildrenAsync(default)).IsSuccess);
        var pub = Assert.Single(root.Children);
        await pub.EnsureChildrenAsync(default);
        Assert.Equal("/pub/docs", Assert.Single(pub.Children).FullPath);

        await _shell.LocalTree.RebuildAsync(default);
        Assert.NotEmpty(_shell.LocalTree.Roots);
        var missing = new DirectoryNodeViewModel("gone", In("gone"), (node, ct) => Task.FromResult(
            Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(FailureKind.Local, "없다")));
        Assert.True((await missing.EnsureChildrenAsync(default)).IsFailure);
        Assert.True(Assert.Single(missing.Children).IsPlaceholder);
    }

    [Fact]
    public async Task Report_api_sends_feedback_the_session_log_and_the_critical_log()
    {
        await using var server = await ReportStandIn.StartAsync();
        var data = In("data");
        using var log = ReportLog.Open(TimeProvider.System, data);
        log.WriteStartup();
        Assert.True(CriticalLogFile.TryWrite(Path.Combine(data, "critical.xlogb"), "Main:boom", null));
        using var api = new XftpReportApi(ReportStandIn.ProductKey, log.CurrentPath, server.CreateClient(), In("state"), data);

        var feedback = await api.UploadFeedbackAsync("의견", default);
        var session = await api.UploadLogAsync(api.CurrentLogPath, "로그", default);
        var critical = await api.UploadCriticalLogAsync("충돌", default);

        Assert.Equal(3, server.Reports.Length);
        Assert.Single(Directory.GetFiles(Path.Combine(server.Store, feedback.ReportId)));
        Assert.True(File.Exists(Path.Combine(server.Store, session.ReportId, Path.GetFileName(log.CurrentPath))));
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "critical.xlogb")),
            File.ReadAllBytes(Path.Combine(server.Store, critical.ReportId, "critical.xlogb")));
    }
}
