/*
 * Serializes asynchronous disk work by putting each caller's delegate into a bounded channel that
 * one long-running worker drains in order. RunAsync writes a WorkItem holding the delegate, a
 * completion source and the caller's token, then awaits that completion, which the worker sets to
 * success, cancellation or the thrown exception. The generic overload reuses this path and
 * captures the result in a closure. Disposal completes the writer, so the worker loop ends once
 * queued items are read.
 */
using System.Threading.Channels;

namespace XFtp.Core.Transfer
{
    /// <summary>
    /// Bounded single-reader queue that runs disk work items one at a time on a dedicated long-running task.
    /// </summary>
    public sealed class DiskIoScheduler : IAsyncDisposable
    {
        public static DiskIoScheduler Shared { get; } = new(64);

        private readonly Channel<WorkItem> _queue;
        private readonly Task _worker;
        private readonly CancellationTokenSource _shutdown = new();

        public DiskIoScheduler(int capacity = 64)
        {
            // Capacity is at least 1, so 0 or a negative value becomes 1; Wait mode makes writers
            // await free space instead of dropping items.
            _queue = Channel.CreateBounded<WorkItem>(new BoundedChannelOptions(Math.Max(1, capacity))
            {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
            });

            // Unwrap makes _worker track the whole async loop rather than the outer task that
            // finishes at its first await.
            _worker = Task.Factory.StartNew(
                RunAsync,
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default).Unwrap();
        }

        public int QueuedCount => _queue.Reader.Count;

        public async ValueTask RunAsync(Func<CancellationToken, ValueTask> work, CancellationToken ct)
        {
            // Asynchronous continuations keep the caller's code off the worker, so the next item
            // is not delayed.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await _queue.Writer.WriteAsync(new WorkItem(work, completion, ct), ct).ConfigureAwait(false);
            await completion.Task.ConfigureAwait(false);
        }

        public async ValueTask<T> RunAsync<T>(Func<CancellationToken, ValueTask<T>> work, CancellationToken ct)
        {
            // The closure sets result before the completion is signalled, so it is read only after
            // success.
            T result = default!;
            await RunAsync(async (token) => { result = await work(token).ConfigureAwait(false); }, ct).ConfigureAwait(false);
            return result;
        }

        public async ValueTask DisposeAsync()
        {
            _queue.Writer.TryComplete();
            await _shutdown.CancelAsync().ConfigureAwait(false);
            try
            {
                // Waits at most five seconds; a timeout or cancellation is swallowed so disposal
                // still finishes.
                await _worker.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            }
            catch (TimeoutException) { }
            catch (OperationCanceledException) { }
            _shutdown.Dispose();
        }

        private async Task RunAsync()
        {
            var reader = _queue.Reader;
            await foreach (var item in reader.ReadAllAsync().ConfigureAwait(false))
            {
                // Items cancelled while queued are failed as canceled without running.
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
                catch (OperationCanceledException)
                {
                    item.Completion.TrySetCanceled(item.Token);
                }
                catch (Exception ex)
                {
                    item.Completion.TrySetException(ex);
                }
            }
        }

        private readonly record struct WorkItem(
            Func<CancellationToken, ValueTask> Work,
            TaskCompletionSource Completion,
            CancellationToken Token);
    }
}
