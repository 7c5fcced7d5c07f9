using System.Buffers;
using System.Diagnostics;
using System.Threading.Channels;

namespace XFtp.Core.Transfer;

/// <summary>
/// 원격 I/O 와 디스크 I/O 를 분리하는 더블 버퍼링 루프.
///
/// <para><b>구조</b> — <b>생산자 1개 + 소비자 1개</b> (경계 채널로 연결).</para>
/// <list type="bullet">
///   <item><description>생산자: 원본에서 읽는다(디스크면 <see cref="DiskIoScheduler"/> 경유, 원격이면 <see cref="RateLimiter"/>).</description></item>
///   <item><description>소비자: 대상에 쓴다(디스크면 <see cref="DiskIoScheduler"/> 경유, 원격이면 <see cref="RateLimiter"/>).</description></item>
/// </list>
/// <para>이러면 네트워크 대기 중에 디스크 쓰기가 멈추지 않고 그 반대도 마찬가지다.</para>
///
/// <para><b>버퍼 순환</b> — 채널이 경계이므로 가득 차면 생산자가 <b>기다린다</b> (<c>FullMode.Wait</c>). 메모리는
/// 큐 깊이가 아니라 채널 용량으로 묶인다. 버퍼는 풀에서 빌리고 소비 후 반환한다.</para>
///
/// <para><b>취소</b> — 한쪽이 실패하면 연결 토큰을 취소해 다른 쪽도 멈추고, 대기 중인 채널 항목은 버려서 풀 버퍼를
/// 새지 않게 한다(누수는 풀을 비우지 않는 데서 조용히 생긴다).</para>
/// </summary>
public static class TransferPipeline
{
    /// <summary>더블 버퍼링으로 원본 끝까지 바이트를 옮긴다.</summary>
    /// <param name="source">읽기 스트림.</param>
    /// <param name="destination">쓰기 스트림.</param>
    /// <param name="sourceIsDisk">원본이 로컬 디스크면 true (그러면 속도 제한은 대상 쪽에서 건다).</param>
    /// <param name="disk">디스크 I/O 스케줄러.</param>
    /// <param name="rate">속도 제한기.</param>
    /// <param name="startOffset">이어받기 시작 오프셋 (진행 계산에 쓴다).</param>
    /// <param name="totalBytes">예상 총량. 모르면 <c>null</c>.</param>
    /// <param name="clock">경과 시간 소스.</param>
    /// <param name="progress">진행 보고 묶음.</param>
    /// <param name="bufferSize">버퍼 크기.</param>
    /// <param name="queueDepth">채널 깊이.</param>
    /// <param name="ct">취소 토큰.</param>
    public static async ValueTask<long> RunAsync(
        Stream source,
        Stream destination,
        bool sourceIsDisk,
        DiskIoScheduler disk,
        RateLimiter rate,
        long startOffset,
        long? totalBytes,
        Stopwatch clock,
        IProgress<TransferProgress>? progress,
        int bufferSize,
        int queueDepth,
        CancellationToken ct)
    {
        // Capacity bounds memory to about queueDepth rented buffers in the channel plus one in
        // each stage; a depth of 0 or less becomes 1.
        var pipe = Channel.CreateBounded<Chunk>(new BoundedChannelOptions(Math.Max(1, queueDepth))
        {
            SingleReader = true,      // 소비자는 언제나 하나 — 주장을 채널에 알려 최적화 경로를 탄다.
            SingleWriter = true,
            FullMode = BoundedChannelFullMode.Wait,
        });

        // Cancelling this linked source stops the producer when the consumer fails, without
        // cancelling the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = linked.Token;

        var producer = Task.Run(() => ProduceAsync(source, sourceIsDisk, disk, rate, pipe.Writer, bufferSize, token), token);

        long moved = startOffset;
        long sinceReport = 0; // 진행 보고를 바이트 수 간격으로 발행한다(매 버퍼마다 쏘면 진행률 갱신이 홍수가 된다).
        try
        {
            // A producer failure is passed through TryComplete(ex), so it surfaces here as an
            // exception from the enumeration.
            await foreach (var chunk in pipe.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                try
                {
                    // Rate limiting is done by the remote side only: a disk source charges the
                    // budget here and writes each granted part, and a remote source charges it in
                    // the producer.
                    if (sourceIsDisk)
                    {
                        for (int written = 0; written < chunk.Length;)
                        {
                            int granted = await rate.AcquireAsync(chunk.Length - written, token).ConfigureAwait(false);
                            await destination.WriteAsync(chunk.Memory.Slice(written, granted), token).ConfigureAwait(false);
                            written += granted;
                        }
                    }
                    else
                    {
                        await disk.RunAsync(t => destination.WriteAsync(chunk.Memory, t), token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    // The buffer goes back to the pool even when the write throws, so a failed
                    // write leaks nothing.
                    ArrayPool<byte>.Shared.Return(chunk.Buffer);
                }

                moved += chunk.Length;
                sinceReport += chunk.Length;
                // With a 64 KiB buffer, a report fires after roughly every 512 KiB moved.
                if (progress is not null && sinceReport >= (long)bufferSize * 8) // 버퍼 8개 분량마다 한 번.
                {
                    sinceReport = 0;
                    progress.Report(new TransferProgress(moved, totalBytes, clock.Elapsed.TotalSeconds));
                }
            }
        }
        catch
        {
            // 한쪽이 실패하면 나머지도 멈추고, 버려지는 버퍼를 풀에 돌려준다.
            await linked.CancelAsync().ConfigureAwait(false);
            // This runs after cancellation, so chunks already queued are returned; any chunk the
            // producer was still writing is returned by the producer itself.
            Drain(pipe.Reader);
            throw;
        }
        finally
        {
            try
            {
                // Waiting for the producer means no task keeps using the streams after this method
                // returns.
                await producer.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // 내부 취소(상대편 실패)는 원래 예외를 가리지 않게 삼킨다.
            }
        }

        // The final report is always sent, so the last partial interval below the 8-buffer
        // threshold is not lost.
        progress?.Report(new TransferProgress(moved, totalBytes, clock.Elapsed.TotalSeconds));
        return moved;
    }

    private static async Task ProduceAsync(
        Stream source,
        bool sourceIsDisk,
        DiskIoScheduler disk,
        RateLimiter rate,
        ChannelWriter<Chunk> writer,
        int bufferSize,
        CancellationToken ct)
    {
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // 원격 출처는 전송 *전에* 예산을 차감한다 — 들어오는 바이트 수는 읽어봐야 알기 때문이다.
                var allowed = sourceIsDisk ? bufferSize : await rate.AcquireAsync(bufferSize, ct).ConfigureAwait(false);

                // Rent may return a larger array, so only the first allowed bytes are used.
                var buffer = ArrayPool<byte>.Shared.Rent(bufferSize);
                int read;
                try
                {
                    read = sourceIsDisk
                        ? await disk.RunAsync(t => source.ReadAsync(buffer.AsMemory(0, allowed), t), ct).ConfigureAwait(false)
                        : await source.ReadAsync(buffer.AsMemory(0, allowed), ct).ConfigureAwait(false);
                }
                catch
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    throw;
                }

                // A zero-byte read means end of stream; the unused buffer goes straight back.
                if (read == 0)
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                    break; // 원본 끝.
                }

                try
                {
                    await writer.WriteAsync(new Chunk(buffer, read), ct).ConfigureAwait(false);
                }
                catch
                {
                    ArrayPool<byte>.Shared.Return(buffer); // 채널에 못 넣은 버퍼는 생산자가 돌려준다.
                    throw;
                }
            }

            // Completion without an error ends the consumer's loop normally.
            writer.TryComplete();
        }
        catch (Exception ex)
        {
            // The error moves to the reader instead of escaping from Task.Run, so the consumer
            // sees the failure.
            writer.TryComplete(ex);
        }
    }

    private static void Drain(ChannelReader<Chunk> reader)
    {
        // 버려지는 버퍼를 풀에 돌려준다 — 실패할 때마다 비우지 않으면 풀이 조금씩 새서 GC 압력이 쌓인다.
        while (reader.TryRead(out var chunk))
        {
            ArrayPool<byte>.Shared.Return(chunk.Buffer);
        }
    }

    /// <summary>채널로 넘어가는 읽기 결과. <see cref="Buffer"/> 는 풀에서 왔으므로 소비자가 돌려준다.</summary>
    private readonly record struct Chunk(byte[] Buffer, int Length)
    {
        public ReadOnlyMemory<byte> Memory => Buffer.AsMemory(0, Length);
    }
}
