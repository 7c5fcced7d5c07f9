/*
 * Drives whole transfer runs end to end against a live FTP server process started per test,
 * checking the results on disk on both sides. Each test seeds files into the server root and a
 * private temp folder, then queues requests. It runs them through a scheduler, engine and backend
 * pool, and asserts item states, outcomes and file contents. The RunAsync helper builds a fresh
 * queue, pool and scheduler per call and fixes jitter at 0.5, so retry delays are repeatable.
 * Dispose stops the server before deleting the local folder.
 */
using System.Diagnostics;
using XFtp.Abstractions;
using XFtp.Core.Transfer;

namespace XFtp.Tests.Transfer;

/// <summary>TransferScheduler → FileTransferEngine → FtpBackendPool against pyftpdlib.</summary>
public sealed class TransferJobTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own server, so tests never share a server root or port.
    /// </summary>
    readonly FtpServer _server = FtpServer.Start();
    readonly string _local = Directory.CreateTempSubdirectory("xftp-local-").FullName;

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_local, recursive: true);
    }

    string Local(string name) => Path.Combine(_local, name);

    /// <summary>
    /// Download and Up default to Resume with timestamps kept, so tests that do not pass a rule
    /// exercise partial-file resumption.
    /// </summary>
    static TransferRequest Down(string remote, string local, OverwriteRule rule = OverwriteRule.Resume) => new()
    {
        Remote = RemotePath.Parse(remote), LocalPath = local, Direction = TransferDirection.Download,
        Overwrite = rule, PreserveTimestamp = true,
    };

    static TransferRequest Up(string local, string remote, OverwriteRule rule = OverwriteRule.Resume) => new()
    {
        Remote = RemotePath.Parse(remote), LocalPath = local, Direction = TransferDirection.Upload,
        Overwrite = rule, PreserveTimestamp = true,
    };

    /// <summary>
    /// Multiplying by 7 and wrapping to a byte gives a pattern that repeats every 256 bytes, so a
    /// shifted, truncated or reordered copy fails the byte comparison.
    /// </summary>
    static byte[] Bytes(int count) => Enumerable.Range(0, count).Select(i => (byte)(i * 7)).ToArray();

    async Task<(Result Result, IReadOnlyList<TransferSnapshot> Items)> RunAsync(
        IEnumerable<TransferRequest> requests, RateLimiter? rate = null, RetryPolicy? retry = null,
        IBackendPool? pool = null, CancellationToken ct = default)
    {
        var queue = new TransferQueue();
        foreach (var request in requests) queue.Enqueue(request);
        // The helper's own pool is disposed when it returns even when the caller passed another
        // pool, which is the one actually used.
        await using var ownPool = _server.Pool();
        // A jitter of 0.5 with the default policy yields the unjittered delay (1 s on the first
        // attempt per the rules tests), keeping retry timing predictable.
        var scheduler = new TransferScheduler(new FileTransferEngine(rate: rate), retry, jitter: () => 0.5);
        var result = await scheduler.RunAsync(pool ?? ownPool, queue, ct);
        // The snapshot is taken after the run so every item shows its final state.
        return (result, queue.Snapshot());
    }

    static async Task Eventually(Func<bool> condition)
    {
        // Polls about 100 × 20 ms, roughly two seconds, then asserts once more so a timeout fails
        // with the condition still false.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    [Fact]
    public async Task Runs_a_queue_of_uploads_and_downloads_with_progress()
    {
        File.WriteAllBytes(_server.PathOf("r1.bin"), Bytes(300_000));
        File.WriteAllBytes(_server.PathOf("r2.bin"), Bytes(10));
        File.WriteAllBytes(Local("l1.bin"), Bytes(200_000));
        File.WriteAllBytes(Local("l2.bin"), Bytes(20));
        var queue = new TransferQueue();
        queue.Enqueue(Down("/r1.bin", Local("r1.bin")));
        // The local target "in/r2.bin" and the remote "/new/deeper/l2.bin" have no parent folders
        // yet, so the run must create them on each side.
        queue.Enqueue(Down("/r2.bin", Local("in/r2.bin")));
        queue.Enqueue(Up(Local("l1.bin"), "/l1.bin"));
        queue.Enqueue(Up(Local("l2.bin"), "/new/deeper/l2.bin"));
        await using var pool = _server.Pool();
        var result = await new TransferScheduler(new FileTransferEngine()).RunAsync(pool, queue, default);

        Assert.True(result.IsSuccess, result.ToString());
        Assert.All(queue.Snapshot(), item => Assert.Equal(TransferState.Completed, item.State));
        Assert.Equal(Bytes(300_000), File.ReadAllBytes(Local("r1.bin")));
        Assert.Equal(Bytes(10), File.ReadAllBytes(Local("in/r2.bin")));
        Assert.Equal(Bytes(200_000), File.ReadAllBytes(_server.PathOf("l1.bin")));
        Assert.Equal(Bytes(20), File.ReadAllBytes(_server.PathOf("new/deeper/l2.bin")));
        // A finished upload must leave no partial-file copy behind on the server.
        Assert.False(File.Exists(_server.PathOf("l1.bin.xftp-part")));
        // Progress reports may arrive after the run returns, so the final fraction of 1 is awaited
        // rather than checked at once.
        await Eventually(() => queue.Snapshot().All(i => i.Progress?.Fraction == 1));
    }

    [Fact]
    public async Task Resumes_a_partial_download_and_a_partial_upload()
    {
        var data = Bytes(100_000);
        File.WriteAllBytes(_server.PathOf("big.bin"), data);
        // Pre-seeded part files hold the first 40,000 and 30,000 bytes; the outcomes must report
        // exactly those offsets as where transfer resumed.
        File.WriteAllBytes(Local("big.bin" + FileTransferEngine.PartSuffix), data[..40_000]);
        File.WriteAllBytes(Local("up.bin"), data);
        File.WriteAllBytes(_server.PathOf("up.bin" + FileTransferEngine.PartSuffix), data[..30_000]);

        var (result, items) = await RunAsync([Down("/big.bin", Local("big.bin")), Up(Local("up.bin"), "/up.bin")]);

        Assert.True(result.IsSuccess, result.ToString());
        Assert.Equal(new long[] { 40_000, 30_000 }, items.Select(i => i.Outcome!.ResumedFromOffset));
        Assert.Equal(data, File.ReadAllBytes(Local("big.bin")));
        Assert.Equal(data, File.ReadAllBytes(_server.PathOf("up.bin")));
        Assert.False(File.Exists(Local("big.bin" + FileTransferEngine.PartSuffix)));
    }

    [Fact]
    public async Task Applies_the_skip_fail_and_overwrite_rules()
    {
        foreach (var name in new[] { "s", "f", "o" })
        {
            File.WriteAllText(_server.PathOf(name), "server");
            File.WriteAllText(Local(name), "local");
        }
        File.WriteAllText(Local("u"), "local");
        File.WriteAllText(_server.PathOf("u"), "server");

        var (result, items) = await RunAsync([
            Down("/s", Local("s"), OverwriteRule.Skip),
            Down("/f", Local("f"), OverwriteRule.Fail),
            Down("/o", Local("o"), OverwriteRule.Overwrite),
            Up(Local("u"), "/u", OverwriteRule.Skip),
        ]);

        // One item fails under the Fail rule yet the run still succeeds, so a per-item failure
        // does not fail the whole run.
        Assert.True(result.IsSuccess);
        Assert.Equal(new[] { TransferState.Skipped, TransferState.Failed, TransferState.Completed, TransferState.Skipped },
            items.Select(i => i.State));
        Assert.Equal(FailureKind.AlreadyExists, items[1].LastFailure!.Kind);
        // Skip and Fail leave the existing target alone, Overwrite replaces it, and the skipped
        // upload leaves the server copy unchanged.
        Assert.Equal(("local", "local", "server", "server"),
            (File.ReadAllText(Local("s")), File.ReadAllText(Local("f")), File.ReadAllText(Local("o")), File.ReadAllText(_server.PathOf("u"))));
    }

    [Fact]
    public async Task Refuses_a_download_that_arrives_short()
    {
        // At a 4,000,000 bytes per second limit the 32,000,000-byte file needs about 8 s, so
        // truncating it after 200 ms lands mid-transfer.
        File.WriteAllBytes(_server.PathOf("shrinks.bin"), new byte[32_000_000]);
        var run = RunAsync([Down("/shrinks.bin", Local("shrinks.bin"))], new RateLimiter(4_000_000));
        // The server is still reading the file when it is cut, so it sends fewer bytes than it announced.
        await Task.Delay(200);
        using (var file = File.Open(_server.PathOf("shrinks.bin"), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            file.SetLength(0);
        var (_, items) = await run;

        var item = Assert.Single(items);
        Assert.Equal(TransferState.Failed, item.State);
        Assert.Contains("크기가 맞지 않는다", item.LastFailure!.Message);
        // A short download must leave no file at the final local path.
        Assert.False(File.Exists(Local("shrinks.bin")));
    }

    [Fact]
    public async Task Keeps_modified_times_both_ways()
    {
        var old = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        File.WriteAllText(_server.PathOf("remote.txt"), "r");
        File.SetLastWriteTimeUtc(_server.PathOf("remote.txt"), old);
        File.WriteAllText(Local("local.txt"), "l");
        File.SetLastWriteTimeUtc(Local("local.txt"), old.AddDays(1));

        var (result, _) = await RunAsync([Down("/remote.txt", Local("remote.txt")), Up(Local("local.txt"), "/local.txt")]);

        Assert.True(result.IsSuccess);
        // Timestamps are compared in UTC; the upload uses a time one day later so the two
        // directions cannot be confused.
        Assert.Equal(old, File.GetLastWriteTimeUtc(Local("remote.txt")));
        Assert.Equal(old.AddDays(1), File.GetLastWriteTimeUtc(_server.PathOf("local.txt")));
    }

    [Fact]
    public async Task Retries_a_transient_failure_with_backoff_then_completes()
    {
        File.WriteAllText(_server.PathOf("late.txt"), "late");
        // The server is stopped before the run starts, so the first attempts fail to connect and
        // must be treated as transient.
        _server.Stop();
        // Delays of 100 to 200 ms and 50 attempts keep the scheduler retrying well past the 700 ms
        // outage.
        var retry = new RetryPolicy { InitialDelay = TimeSpan.FromMilliseconds(100), MaxDelay = TimeSpan.FromMilliseconds(200), MaxAttempts = 50 };
        var run = RunAsync([Down("/late.txt", Local("late.txt"))], retry: retry);
        await Task.Delay(700);
        // The restarted server reuses the old port and root so the queued request resolves to the
        // same file.
        using var restarted = FtpServer.Start(port: _server.Port, root: _server.Root);
        var (result, items) = await run;

        Assert.True(result.IsSuccess);
        var item = Assert.Single(items);
        Assert.Equal(TransferState.Completed, item.State);
        Assert.True(item.AttemptCount > 1);
        Assert.Contains("일시적 실패", item.LastRetryReason);
        Assert.Equal("late", File.ReadAllText(Local("late.txt")));
    }

    [Fact]
    public async Task A_rejected_failure_stops_the_worker_and_fails_the_item()
    {
        File.WriteAllText(_server.PathOf("x.txt"), "x");
        // A wrong password with one connection makes the first rent fail with a non-retryable
        // rejection.
        await using var pool = _server.Pool(maxConcurrency: 1, password: "wrong");
        var (result, items) = await RunAsync([Down("/x.txt", Local("x.txt")), Down("/x.txt", Local("y.txt"))], pool: pool);

        Assert.Equal(FailureKind.Rejected, result.Failure!.Kind);
        // The scheduler stops at the rejection, so the second item never starts and stays Queued.
        Assert.Equal(new[] { TransferState.Failed, TransferState.Queued }, items.Select(i => i.State));
    }

    [Fact]
    public async Task Cancellation_leaves_the_item_cancelled()
    {
        File.WriteAllBytes(_server.PathOf("slow.bin"), Bytes(4_000_000));
        // At 1,000,000 bytes per second the 4,000,000-byte download needs about 4 s, so the 300 ms
        // cancel fires mid-transfer.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var queue = new TransferQueue();
        queue.Enqueue(Down("/slow.bin", Local("slow.bin")));
        await using var pool = _server.Pool();
        var scheduler = new TransferScheduler(new FileTransferEngine(rate: new RateLimiter(1_000_000)));

        // Cancellation escapes RunAsync as an exception instead of coming back as a failed result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => scheduler.RunAsync(pool, queue, cancel.Token));
        Assert.Equal(TransferState.Cancelled, Assert.Single(queue.Snapshot()).State);
        // A cancelled download leaves nothing at the final path.
        Assert.False(File.Exists(Local("slow.bin")));

        // The cancelled transfer cut its connection; the pool opens a new one for the next run.
        File.WriteAllText(_server.PathOf("next.txt"), "next");
        // RetryPolicy.None means any failure on a reused dead connection would fail the item, so
        // success shows the pool reconnected.
        var (result, items) = await RunAsync([Down("/next.txt", Local("next.txt"))], retry: RetryPolicy.None, pool: pool);
        Assert.True(result.IsSuccess);
        Assert.Equal(TransferState.Completed, Assert.Single(items).State);
    }

    [Theory]
    [InlineData(TransferDirection.Download)]
    [InlineData(TransferDirection.Upload)]
    public async Task The_speed_limit_slows_a_transfer(TransferDirection direction)
    {
        File.WriteAllBytes(_server.PathOf("timed.bin"), Bytes(3_000_000));
        File.WriteAllBytes(Local("timed.bin"), Bytes(3_000_000));
        TransferRequest Timed(string name) =>
            direction == TransferDirection.Download ? Down("/timed.bin", Local(name)) : Up(Local("timed.bin"), "/" + name);
        var clock = Stopwatch.StartNew();
        // The unlimited run gives a baseline on this machine, so the check does not rely on
        // absolute speed alone.
        await RunAsync([Timed("free.bin")]);
        var unlimited = clock.Elapsed;
        clock.Restart();
        var (result, _) = await RunAsync([Timed("limited.bin")], new RateLimiter(1_000_000));
        var limited = clock.Elapsed;

        Assert.True(result.IsSuccess);
        // A full bucket lets the first second's worth through at once; the rest waits for the rate.
        Assert.True(limited > TimeSpan.FromSeconds(1.5), $"{limited}");
        // With 3,000,000 bytes and a 1,000,000 burst, about 2 s of waiting remains, hence both the
        // 1.5 s floor and the threefold ratio.
        Assert.True(limited > unlimited * 3, $"{limited} vs {unlimited}");
    }
}
