/*
 * Checks the parts around a transfer run: planning recursive downloads and uploads, queue ordering
 * and its saved form, retry decisions, name filters and local name rules. Only the download
 * planning test needs a live server; the rest work on a temp folder or in memory. Planner tests
 * build a directory tree, then assert which files become transfers and which are skipped with a
 * reason. Queue tests walk items through states by hand and check what saving and restoring keeps.
 */
using XFtp.Abstractions;
using XFtp.Core.Filters;
using XFtp.Core.Transfer;

namespace XFtp.Tests.Transfer;

public sealed class TransferRulesTests : IDisposable
{
    readonly string _local = Directory.CreateTempSubdirectory("xftp-rules-").FullName;

    public void Dispose() => Directory.Delete(_local, recursive: true);

    /// <summary>
    /// Include matches a whole-name pattern and exclude matches a substring; taking Value assumes
    /// both rules are valid.
    /// </summary>
    static NameFilter Filter(string include, string? exclude = null) => NameFilter.TryCreate(
        [new FilterRule(FilterKind.Name, include)],
        exclude is null ? null : [new FilterRule(FilterKind.Contains, exclude)]).Value;

    /// <summary>
    /// LocalPath is a bare relative name because these requests are only queued and saved, never
    /// run.
    /// </summary>
    static TransferRequest Request(string name) => new()
    {
        Remote = RemotePath.Parse("/" + name), LocalPath = name, Direction = TransferDirection.Download,
    };

    [Fact]
    public async Task Plans_a_recursive_download_with_filter_depth_limit_and_refused_names()
    {
        using var server = FtpServer.Start();
        Directory.CreateDirectory(server.PathOf("top/sub/deep"));
        foreach (var file in new[] { "top/a.txt", "top/b.log", "top/con.txt", "top/sub/c.txt", "top/sub/deep/d.txt" })
            File.WriteAllText(server.PathOf(file), "x");
        await using var pool = server.Pool();
        // The planner lists the remote tree through a rented backend, so the lease is held for the
        // whole test.
        await using var lease = (await pool.RentAsync(default)).Value;

        // The filter "*.TXT" must match lower-case ".txt" names, and MaxDepth 1 admits "sub" but
        // not "sub/deep".
        var planner = new TransferPlanner(new PlanOptions { Filter = Filter("*.TXT"), MaxDepth = 1 });
        var plan = (await planner.PlanDownloadAsync(lease.Backend, RemotePath.Parse("/top"), _local, default)).Value;

        Assert.Equal(new[] { "/top/a.txt", "/top/sub/c.txt" }, plan.Transfers.Select(t => t.Remote.Value).Order());
        Assert.Contains(Path.Combine(_local, "sub", "c.txt"), plan.Transfers.Select(t => t.LocalPath));
        Assert.Equal(new[] { _local, Path.Combine(_local, "sub") }, plan.LocalDirectories);
        // Two entries are skipped as rejected, one of them naming "con.txt", a name Windows cannot
        // hold locally.
        Assert.Equal(2, plan.Skipped.Count);
        Assert.All(plan.Skipped, f => Assert.Equal(FailureKind.Rejected, f.Kind));
        Assert.Contains(plan.Skipped, f => f.Message.Contains("con.txt"));

        // Five candidate files against MaxFiles 1 fail the whole plan rather than truncating it.
        var capped = await new TransferPlanner(new PlanOptions { MaxFiles = 1 })
            .PlanDownloadAsync(lease.Backend, RemotePath.Parse("/top"), _local, default);
        Assert.Equal(FailureKind.Rejected, capped.Failure!.Kind);
    }

    [Fact]
    public void Plans_a_recursive_upload_without_links_and_with_the_filter()
    {
        Directory.CreateDirectory(Path.Combine(_local, "src/inner"));
        File.WriteAllText(Path.Combine(_local, "src/keep.txt"), "k");
        File.WriteAllText(Path.Combine(_local, "src/skip.tmp"), "s");
        File.WriteAllText(Path.Combine(_local, "src/inner/also.txt"), "a");
        // The symbolic link points at a real file, yet the planner must skip it and report its
        // name.
        File.CreateSymbolicLink(Path.Combine(_local, "src/link.txt"), Path.Combine(_local, "src/keep.txt"));

        // The substring exclude ".tmp" drops skip.tmp while "*" admits the rest.
        var plan = new TransferPlanner(new PlanOptions { Filter = Filter("*", exclude: ".tmp") })
            .PlanUpload(Path.Combine(_local, "src"), RemotePath.Parse("/dst")).Value;

        Assert.Equal(new[] { "/dst/inner/also.txt", "/dst/keep.txt" }, plan.Transfers.Select(t => t.Remote.Value).Order());
        Assert.All(plan.Transfers, t => Assert.Equal(TransferDirection.Upload, t.Direction));
        // Both the root target and the nested folder are planned for creation remotely.
        Assert.Equal(new[] { "/dst", "/dst/inner" }, plan.RemoteDirectories.Select(d => d.Value).Order());
        Assert.Contains("link.txt", Assert.Single(plan.Skipped).Message);

        var capped = new TransferPlanner(new PlanOptions { MaxFiles = 1 }).PlanUpload(Path.Combine(_local, "src"), RemotePath.Parse("/dst"));
        Assert.True(capped.IsFailure);
    }

    [Fact]
    public void Queue_orders_by_priority_then_arrival_and_pauses_resumes_and_retries()
    {
        var queue = new TransferQueue();
        var now = DateTimeOffset.UtcNow;
        // Higher priority starts first; "first" and "second" share priority 5, so arrival order
        // breaks the tie.
        var low = queue.Enqueue(Request("low"), priority: 1);
        var first = queue.Enqueue(Request("first"), priority: 5);
        var second = queue.Enqueue(Request("second"), priority: 5);
        queue.Pause(first);

        // Paused items are passed over, so "second" starts before "first".
        Assert.Equal(second, queue.TryStartNext(now)!.Id);
        queue.Resume(first);
        Assert.Equal(first, queue.TryStartNext(now)!.Id);
        queue.Fail(first, new Failure(FailureKind.NotFound, "x"), "없다");
        // A retry scheduled a minute ahead keeps "second" out of TryStartNext until that time.
        queue.ScheduleRetry(second, new Failure(FailureKind.Transient, "x"), now.AddMinutes(1), "later");
        Assert.Equal(low, queue.TryStartNext(now)!.Id);
        // Nothing is ready now, yet the delayed retry still counts as pending work.
        Assert.Null(queue.TryStartNext(now));
        Assert.True(queue.HasPendingWork);
        Assert.Equal(second, queue.TryStartNext(now.AddMinutes(2))!.Id);

        // RetryFailed puts a failed item back in the queue with its attempt count reset to zero.
        queue.RetryFailed(first);
        var retried = queue.Snapshot().Single(s => s.Id == first);
        Assert.Equal((TransferState.Queued, 0), (retried.State, retried.AttemptCount));
    }

    [Fact]
    public async Task Queue_store_drops_finished_requeues_running_and_keeps_paused()
    {
        var queue = new TransferQueue();
        var done = queue.Enqueue(Request("done"));
        var running = queue.Enqueue(Request("running"), priority: 3);
        var paused = queue.Enqueue(Request("paused"));
        var cancelled = queue.Enqueue(Request("cancelled"));
        queue.Enqueue(Request("queued"));
        // The priority 3 item starts first, so "running" is the one left in the Running state.
        queue.TryStartNext(DateTimeOffset.UtcNow);
        queue.Complete(done, new TransferOutcome { BytesTransferred = 1, ResumedFromOffset = 0, Elapsed = TimeSpan.Zero, Verification = "ok" });
        queue.Pause(paused);
        queue.Cancel(cancelled);
        Assert.Equal(TransferState.Running, queue.Snapshot().Single(s => s.Id == running).State);

        var store = new TransferQueueStore(Path.Combine(_local, "q", "queue.json"));
        Assert.True((await store.SaveAsync(queue, "site-1", default)).IsSuccess);
        var loaded = (await store.LoadAsync(default)).Value;
        Assert.All(loaded, item => Assert.Equal("site-1", item.SiteId));

        var restored = new TransferQueue();
        // Restore drops the completed and cancelled items, turns the running one back to Queued
        // with its priority, and keeps the paused one paused.
        Assert.Empty(TransferQueueStore.Restore(restored, loaded));
        Assert.Equal(new[] { ("/running", TransferState.Queued, 3), ("/paused", TransferState.Paused, 0), ("/queued", TransferState.Queued, 0) },
            restored.Snapshot().Select(s => (s.Request.Remote.Value, s.State, s.Priority)));

        // A missing store file loads as an empty list, while malformed JSON is a failure.
        Assert.Empty((await new TransferQueueStore(Path.Combine(_local, "none.json")).LoadAsync(default)).Value);
        File.WriteAllText(Path.Combine(_local, "bad.json"), "{");
        Assert.True((await new TransferQueueStore(Path.Combine(_local, "bad.json")).LoadAsync(default)).IsFailure);
    }

    [Theory]
    [InlineData(FailureKind.Transient, true)]
    [InlineData(FailureKind.Security, false)]
    [InlineData(FailureKind.Rejected, false)]
    [InlineData(FailureKind.NotFound, false)]
    [InlineData(FailureKind.AccessDenied, false)]
    [InlineData(FailureKind.AlreadyExists, false)]
    [InlineData(FailureKind.Unsupported, false)]
    [InlineData(FailureKind.Local, false)]
    [InlineData(FailureKind.Cancelled, false)]
    [InlineData(FailureKind.Protocol, false)]
    public void Retry_policy_retries_only_transient_failures(FailureKind kind, bool retried)
    {
        // At attempt 1 with jitter 0.5, only the kind decides whether a retry happens.
        var decision = RetryPolicy.Default.Decide(new Failure(kind, "x"), 1, 0.5);
        Assert.Equal(retried, decision.ShouldRetry);
        Assert.DoesNotContain("모른다", decision.Reason);
    }

    [Fact]
    public void Retry_policy_backs_off_with_jitter_up_to_a_cap_and_stops_after_max_attempts()
    {
        var transient = new Failure(FailureKind.Transient, "x");
        var policy = RetryPolicy.Default;
        // Attempt 1 expects 1 s and attempt 3 expects 4 s, a doubling per attempt; jitter 0 gives
        // 0.8 s, so jitter scales the delay.
        Assert.Equal(TimeSpan.FromSeconds(1), policy.Decide(transient, 1, 0.5).Delay);
        Assert.Equal(TimeSpan.FromSeconds(4), policy.Decide(transient, 3, 0.5).Delay);
        Assert.Equal(TimeSpan.FromSeconds(0.8), policy.Decide(transient, 1, 0).Delay);
        // At attempt 10 the doubled delay would be far past 36 s, so the expected value shows a
        // cap applied before jitter 1 scales it.
        Assert.Equal(TimeSpan.FromSeconds(36), (policy with { MaxAttempts = 20 }).Decide(transient, 10, 1).Delay);
        // The default policy refuses a retry at attempt 5, and None refuses even the first.
        Assert.False(policy.Decide(transient, 5, 0.5).ShouldRetry);
        Assert.False(RetryPolicy.None.Decide(transient, 1, 0.5).ShouldRetry);
    }

    [Fact]
    public void Name_filter_picks_files_passes_folders_and_excludes_both()
    {
        var filter = NameFilter.TryCreate([new FilterRule(FilterKind.Name, "*.txt")], [new FilterRule(FilterKind.Contains, "SECRET")]).Value;
        // Matching ignores case for both the include and the exclude.
        Assert.True(filter.Allows("Notes.TXT", isDirectory: false));
        Assert.False(filter.Allows("notes.md", isDirectory: false));
        // Folders pass the include pattern so their contents can be reached, but the exclude still
        // removes them.
        Assert.True(filter.Allows("folder", isDirectory: true));
        Assert.False(filter.Allows("my-secret", isDirectory: true));
        Assert.False(filter.Allows("secret.txt", isDirectory: false));
        Assert.True(NameFilter.PassAll.Allows("anything", isDirectory: false));
        // A blank pattern is refused when the filter is built.
        Assert.Equal(FailureKind.Rejected, NameFilter.TryCreate([new FilterRule(FilterKind.Name, " ")]).Failure!.Kind);
    }

    [Theory]
    [InlineData("report.txt", true)]
    [InlineData("lpt1.log", false)]
    [InlineData("a:b", false)]
    [InlineData("trailing.", false)]
    [InlineData("tab\there", false)]
    public void Local_name_rules_refuse_what_windows_cannot_hold(string name, bool allowed)
    {
        var local = LocalNameRules.ToLocalName(name);
        Assert.Equal(allowed, local.IsSuccess);
        // An allowed name comes back unchanged; a refused one is a Rejected failure.
        if (allowed) Assert.Equal(name, local.Value);
        else Assert.Equal(FailureKind.Rejected, local.Failure!.Kind);
    }

    [Fact]
    public void Local_paths_must_stay_under_the_root()
    {
        Assert.True(LocalNameRules.IsUnder(_local, Path.Combine(_local, "a", "b"), out _));
        // A path that climbs out with ".." is refused and comes with a reason.
        Assert.False(LocalNameRules.IsUnder(_local, Path.Combine(_local, "..", "x"), out var why));
        Assert.NotEmpty(why);
        // A sibling whose path merely starts with the root's text is not under the root.
        Assert.False(LocalNameRules.IsUnder(_local, _local + "-sibling", out _));
    }
}
