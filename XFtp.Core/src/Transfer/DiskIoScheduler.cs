namespace XFtp.Core.Transfer
{
    /// <summary>
    /// Bounded single-reader queue that runs disk work items one at a time on a dedicated long-running task.
    /// </summary>
    public sealed class DiskIoScheduler : global::System.IAsyncDisposable
    {
        public static DiskIoScheduler Shared { get; } = new(64);

        private readonly global::System.Threading.Channels.Channel<WorkItem> _queue;
        private readonly global::System.Threading.Tasks.Task _worker;
        private readonly global::System.Threading.CancellationTokenSource _shutdown = new();

        public DiskIoScheduler(int capacity = 64)
        {
            // A capacity of zero or less is raised to 1, so the channel options always get a valid
            // bound.
            _queue = global::System.Threading.Channels.Channel.CreateBounded<WorkItem>(new global::System.Threading.Channels.BoundedChannelOptions(global::System.Math.Max(1, capacity))
            {
                // Only the worker loop reads from the channel, so the single-reader setting holds.
                SingleReader = true,
                FullMode = global::System.Threading.Channels.BoundedChannelFullMode.Wait,
            });

            // The loop is an async delegate, so StartNew returns a Task<Task>. Unwrap makes
            // _worker finish only when the whole loop finishes, not at its first await.
            _worker = global::System.Threading.Tasks.Task.Factory.StartNew(
                RunAsync,
                global::System.Threading.CancellationToken.None,
                global::System.Threading.Tasks.TaskCreationOptions.LongRunning | global::System.Threading.Tasks.TaskCreationOptions.DenyChildAttach,
                global::System.Threading.Tasks.TaskScheduler.Default).Unwrap();
        }

        public int QueuedCount => _queue.Reader.Count;

        public async global::System.Threading.Tasks.ValueTask RunAsync(global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.ValueTask> work, global::System.Threading.CancellationToken ct)
        {
            // Continuations run asynchronously so a caller resuming after completion never runs
            // inline on the worker and stalls the queue.
            var completion = new global::System.Threading.Tasks.TaskCompletionSource(global::System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
            // Waits while the queue already holds its capacity of items. Cancelling ct abandons
            // that wait before the item is enqueued.
            await _queue.Writer.WriteAsync(new WorkItem(work, completion, ct), ct).ConfigureAwait(false);
            await completion.Task.ConfigureAwait(false);
        }

        public async global::System.Threading.Tasks.ValueTask<T> RunAsync<T>(global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.ValueTask<T>> work, global::System.Threading.CancellationToken ct)
        {
            T result = default!;
            // The result is read only after the wrapped work completes successfully. A fault or
            // cancellation throws before the return.
            await RunAsync(async (token) => { result = await work(token).ConfigureAwait(false); }, ct).ConfigureAwait(false);
            return result;
        }

        public async global::System.Threading.Tasks.ValueTask DisposeAsync()
        {
            // Completing the writer first lets ReadAllAsync drain items already queued and then
            // end the loop.
            _queue.Writer.TryComplete();
            await _shutdown.CancelAsync().ConfigureAwait(false);
            try
            {
                // Waits at most 5 seconds. On timeout the worker may still be running when this
                // returns.
                await _worker.WaitAsync(global::System.TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (global::System.TimeoutException) { }
            catch (global::System.OperationCanceledException) { }
            _shutdown.Dispose();
        }

        private async global::System.Threading.Tasks.Task RunAsync()
        {
            var reader = _queue.Reader;
            await foreach (var item in reader.ReadAllAsync().ConfigureAwait(false))
            {
                // An item whose token was cancelled while it waited in the queue is marked
                // cancelled without running.
                if (item.Token.IsCancellationRequested)
                {
                    item.Completion.TrySetCanceled(item.Token);
                    continue;
                }

                try
                {
                    await item.Work(item.Token).ConfigureAwait(false);
                    item.Completion.TrySetResult();
                }
                catch (global::System.OperationCanceledException)
                {
                    // Any OperationCanceledException is reported as cancellation against the
                    // item's own token.
                    item.Completion.TrySetCanceled(item.Token);
                }
                catch (global::System.Exception ex)
                {
                    item.Completion.TrySetException(ex);
                }
            }
        }

        private readonly record struct WorkItem(
            global::System.Func<global::System.Threading.CancellationToken, global::System.Threading.Tasks.ValueTask> Work,
            global::System.Threading.Tasks.TaskCompletionSource Completion,
            global::System.Threading.CancellationToken Token);
    }
}
