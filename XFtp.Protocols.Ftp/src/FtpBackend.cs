using System.Collections.Concurrent;
using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Control;
using XFtp.Protocols.Ftp.Listing;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp;

/// <summary>
/// FTP/FTPS가 <see cref="IFileSystemBackend"/>을 만나는 곳.
///
/// 명령(제어 연결)과 전송(데이터 연결)은 별개라서, 전송 중에도 새 명령을 받아들일 수 있다.
/// 하지만 우리는 **명령을 직렬화**한다 — 동시에 한 줄씩만 나가게 한다.
///
/// 왜 직렬화하나:
/// - 응답(예: <c>151</c>)이 어느 명령에 속하는지가 명확해진다.
/// - <c>PORT</c>가 데이터 연결마다 하나씩 리스너를 여는데, 그게 명령과 엮인다.
/// - 전송 동시성은 별개의 정책(<see cref="FtpBackendPool"/>)이 맡는다 — 명령 채널을 병렬화하면 안 된다.
///
/// <para><b>목록의 계약:</b> MLSD가 있으면 MLSD, 없으면 LIST. NLST는 쓰지 않는다. FEAT가 광고한
/// MLSD는 어디서나 믿는다. 파서는 <see cref="ListingParserRegistry"/>가 LIST 줄마다 고른다.</para>
/// </summary>
public sealed class FtpBackend : IFileSystemBackend, IAsyncDisposable
{
    private readonly FtpControlChannel _control;
    private readonly ListingParserRegistry _parsers;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _wire = new(1, 1);
    private bool _dialectNarrowed;

    private FtpBackend(FtpControlChannel control, BackendCapabilities capabilities,
        ListingParserRegistry parsers, TimeProvider time)
    {
        _control = control;
        _parsers = parsers;
        _time = time;
        Capabilities = capabilities;
    }

    public BackendCapabilities Capabilities { get; private set; }

    /// <summary>제어 연결이 아직 살아 있는지. 풀이 끊긴 연결을 다시 빌려 주지 않는 데 쓴다.</summary>
    public bool IsConnected => _control.IsConnected;

    /// <summary>열린 제어 채널을 백엔드로 감싼다. 자격증명과 배너는 이미 교환됐어야 한다.</summary>
    public static FtpBackend Wrap(FtpControlChannel control, int maxConcurrentTransfers = 4,
        ListingParserRegistry? parsers = null, TimeProvider? time = null)
        => new(control, FtpCapabilities.FromFeatures(control.Features, "ftp", maxConcurrentTransfers),
            parsers ?? new ListingParserRegistry(), time ?? TimeProvider.System);

    public async ValueTask DisposeAsync()
    {
        // The control channel is disposed before the semaphore.
        await _control.DisposeAsync().ConfigureAwait(false);
        _wire.Dispose();
    }

    private async ValueTask<IDisposable> LockWireAsync(CancellationToken ct)
    {
        await _wire.WaitAsync(ct).ConfigureAwait(false);
        return new WireLease(_wire);
    }

    /// <summary>처음 목록을 세션이 결정했을 때, 그에 맞춰 광고를 좁힌다 — 한 번만.</summary>
    private void NarrowCapabilities(string? dialect)
    {
        if (_dialectNarrowed)
            return;
        // The flag is set before narrowing, so narrowing happens at most once for this backend's
        // lifetime.
        _dialectNarrowed = true;
        Capabilities = FtpCapabilities.NarrowByDialect(Capabilities, dialect);
    }

    public async ValueTask<Result<IReadOnlyList<RemoteEntry>>> ListAsync(RemotePath directory,
        CancellationToken ct)
    {
        // The lease covers TYPE, opening the data connection, the command and the full read, so no
        // other command can interleave with this listing. SemaphoreSlim is not reentrant, so
        // nothing called while it is held may take the lock again.
        using var _ = await LockWireAsync(ct).ConfigureAwait(false);

        // 데이터 연결이 열리기 전에 TYPE를 보낸다 — 일부 서버는 전송 중 타입을 바꾸지 못한다.
        // TYPE A: 목록은 줄 단위.
        var verb = _control.Features.Has("MLSD") ? "MLSD" : "LIST";
        await _control.SendAsync("TYPE A", ct).ConfigureAwait(false);

        var collected = await ReadDataAsync(verb, directory, ct).ConfigureAwait(false);
        if (collected.IsFailure)
            return collected.ToFailure<IReadOnlyList<RemoteEntry>>();

        // Lines are split on raw bytes before decoding, so each entry keeps its original bytes
        // next to the decoded text.
        var lines = SplitLines(collected.Value, _control.Encoding);
        var ctx = new ListingContext(directory, _time.GetUtcNow(), _control.Encoding);
        var report = _parsers.ParseAll(lines, ctx);

        // 파서가 정착했을 수 있으니 광고를 그에 맞춰 다듬는다 — NarrowCapabilities는 한 번만 일어난다.
        NarrowCapabilities(report.Dialect);

        // An empty result with unparsed lines is a failure, not an empty folder. A folder that is
        // really empty gives zero entries and no unparsed lines, and that still succeeds.
        if (report.Entries.Count == 0 && report.HasUnparsedLines)
            return Result<IReadOnlyList<RemoteEntry>>.Fail(new Failure(FailureKind.Protocol,
                $"목록 {report.Unparsed.Count}줄을 어떤 방언으로도 해석하지 못했다 — 빈 폴더가 아니다",
                report.Unparsed[0].ServerResponse));

        LastListingReport = report;
        return Result<IReadOnlyList<RemoteEntry>>.Ok(report.Entries);
    }

    /// <summary>마지막 목록의 해석 측정 — 읽지 못한 줄을 알리는 데 쓴다.</summary>
    public ListingParseReport? LastListingReport { get; private set; }

    public async ValueTask<Result<RemoteEntry>> StatAsync(RemotePath path, CancellationToken ct)
    {
        // MLST는 경로 하나에 대한 구조화 응답이라 가장 정확하다. 다만 이 서버가
        // MLSD는 광고하면서 MLST는 거부하는 경우(ProFTPD에서 흔함)에도 stat 전체가 죽지 않도록,
        // 명령 자체가 실패했을 때만 조상 나열로 내려간다. "경로가 없다"(550은 RFC가 규정하지 않는다)는
        // 그 서버도 MLST로 답한다 — 그 응답이 곧 NotFound이지, 폴백 사유가 아니다.
        if (_control.Features.Has("MLST"))
        {
            // The MLST attempt takes and releases its own lease. The fallback listing below takes
            // a separate one, so the lock is never held twice.
            var byMlst = await StatByMlstAsync(path, ct).ConfigureAwait(false);
            if (byMlst.IsFailure)
            {
                // Only NotFound is final here. Any other MLST failure falls through to listing the
                // parent.
                if (byMlst.Failure.Kind == FailureKind.NotFound)
                    return byMlst;
            }
            else
                return byMlst;
        }

        // The fallback finds the entry by listing its parent and comparing paths exactly. If no
        // listed entry matches, the result is NotFound.
        var listed = await ListAsync(path.Parent, ct).ConfigureAwait(false);
        if (listed.IsFailure)
            return listed.ToFailure<RemoteEntry>();

        foreach (var e in listed.Value)
            if (e.Path == path)
                return Result<RemoteEntry>.Ok(e);
        return Result<RemoteEntry>.Fail(FailureKind.NotFound, $"없다: {path}");
    }

    private async ValueTask<Result<RemoteEntry>> StatByMlstAsync(RemotePath path, CancellationToken ct)
    {
        using var _ = await LockWireAsync(ct).ConfigureAwait(false);
        var reply = await _control.SendPathAsync("MLST", path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return reply.ToFailure<RemoteEntry>();
        // A 550 maps to NotFound. Every other negative reply maps to Unsupported, and
        // that is what lets StatAsync fall back.
        if (!reply.Value.IsPositive)
            return Result<RemoteEntry>.Fail(new Failure(reply.Value.Code == 550 ? FailureKind.NotFound : FailureKind.Unsupported,
                $"MLST 가 거절됐다 ({reply.Value.Code})", reply.Value.Text));

        // MLST는 2xx가 멀티라인이다: 첫 줄은 "250-Listing <경로>", 마지막 줄이 "250 End".
        // 그 가운데 줄이 팩트다(경로는 그 줄이 아니라 우리가 물은 path다).
        var parser = new MlsdListingParser();
        var ctx = new ListingContext(path.Parent, _time.GetUtcNow(), _control.Encoding);
        // The first and last lines are the multiline frame, so only the lines between them are
        // parsed. The first line that parses wins.
        for (var i = 1; i < reply.Value.RawLines.Count - 1; i++)
        {
            var raw = reply.Value.RawLines[i];
            // The leading space that MLST puts before the fact line is trimmed before parsing.
            var text = _control.Encoding.GetString(raw.Span).TrimStart();
            var outcome = parser.Parse(new ListingLine(raw, text), ctx);
            if (outcome.Kind == ListingOutcomeKind.Entry)
                return Result<RemoteEntry>.Ok(outcome.EntryOrNull!);
        }
        return Result<RemoteEntry>.Fail(FailureKind.Protocol, "MLST 응답에서 항목 줄을 찾지 못했다", reply.Value.Text);
    }

    /// <summary>
    /// 데이터 연결 하나로 명령을 보내고, 끝까지 읽는다.
    /// </summary>
    private async ValueTask<Result<byte[]>> ReadDataAsync(string verb, RemotePath path, CancellationToken ct)
    {
        // 경계 2개로 나누지 않는다 — 명령·데이터·응답이 하나의 자원이다.
        var channel = await _control.OpenDataChannelAsync(ct).ConfigureAwait(false);
        if (channel.IsFailure)
            return channel.ToFailure<byte[]>();

        // The data channel is opened before the command is sent, so the server has a connection to
        // use when the command arrives.
        var reply = await _control.SendPathAsync(verb, path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
        {
            await channel.Value.DisposeAsync().ConfigureAwait(false);
            return reply.ToFailure<byte[]>();
        }
        // 226 and 250 are accepted along with the preliminary 125 and 150, so a server that
        // finishes the transfer in its first reply is still read, and that reply is the final one.
        // Any other code closes the unused data channel before failing.
        if (reply.Value.Code is not (125 or 150 or 226 or 250))
        {
            await channel.Value.DisposeAsync().ConfigureAwait(false);
            return Result<byte[]>.Fail(new Failure(
                reply.Value.Code == 550 ? FailureKind.NotFound : FailureKind.Protocol,
                $"{verb} 가 거절됐다 ({reply.Value.Code})", reply.Value.Text));
        }

        // No lease is passed here because the lease belongs to the caller, ListAsync. This method
        // must only run while the wire lock is held.
        await using var stream = new FtpDataStream(channel.Value, _control, ct, null,
            reply.Value.Code is 226 or 250 ? reply.Value : null);
        using var buffer = new MemoryStream();

        // 끝까지 읽는 과정의 실패(데이터 연결이 도중에 끊김)도 결과로 돌려준다.
        // 예외를 전송 큐까지 올려보내면 "잠깐 끊김"이 "서버가 죽음"으로 보인다.
        try
        {
            // Cancellation still propagates as an exception. Every other read failure becomes a
            // Transient result.
            await stream.CopyToAsync(buffer, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return Result<byte[]>.Fail(FailureKind.Transient, $"{verb} 데이터를 읽지 못했다: {e.Message}");
        }

        var bytes = buffer.ToArray();
        // The stream is disposed before Completion is checked. A failed completion then replaces
        // the bytes already copied, even though the copy itself succeeded.
        await stream.DisposeAsync().ConfigureAwait(false);
        if (stream.Completion is { IsFailure: true } failed)
            return Result<byte[]>.Fail(failed.Failure);
        return Result<byte[]>.Ok(bytes);
    }

    private static List<ListingLine> SplitLines(byte[] data, Encoding encoding)
    {
        var lines = new List<ListingLine>();
        // Example: the bytes "a\r\nb\n\nc" yield "a", "b" and the tail "c". A CR is only stripped
        // right before an LF, and empty lines are dropped.
        var start = 0;
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] != (byte)'\n')
                continue;

            var end = i;
            if (end > start && data[end - 1] == (byte)'\r')
                end--;
            if (end > start)
            {
                var raw = data.AsMemory(start, end - start);
                lines.Add(new ListingLine(raw, encoding.GetString(raw.Span)));
            }
            start = i + 1;
        }
        // EOF 없이 끊긴 데이터의 남은 조각은 정상적인 줄이 아니다.
        if (start < data.Length)
        {
            var tail = data.AsMemory(start);
            lines.Add(new ListingLine(tail, encoding.GetString(tail.Span)));
        }
        return lines;
    }

    public async ValueTask<Result> CreateDirectoryAsync(RemotePath path, CancellationToken ct)
    {
        using var _ = await LockWireAsync(ct).ConfigureAwait(false);
        var reply = await _control.SendPathAsync("MKD", path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return Result.Fail(reply.Failure);

        // Both 250 and 257 count as created.
        if (reply.Value.Code is 250 or 257)
            return Result.Ok();
        // Only a 550 whose text looks like "exists" becomes AlreadyExists. Every other 550 goes
        // through the normal classification.
        if (reply.Value.Code == 550 && LooksLikeExists(reply.Value.Text))
            return Result.Fail(FailureKind.AlreadyExists, $"이미 있다: {path}", reply.Value.Text);
        return Result.Fail(FtpReplyClassification.Classify(reply.Value, $"MKD {path}"));
    }

    public async ValueTask<Result> DeleteAsync(RemotePath path, bool recursive, CancellationToken ct)
    {
        // Stat decides between DELE and RMD. The lock is taken per command, never held across the
        // stat and the delete.
        var entry = await StatAsync(path, ct).ConfigureAwait(false);
        if (entry.IsFailure)
            return Result.Fail(entry.Failure);

        if (entry.Value.Kind != EntryKind.Directory)
            return await SendSimpleAsync("DELE", path, ct).ConfigureAwait(false);

        if (recursive)
        {
            var cleared = await ClearDirectoryAsync(path, ct).ConfigureAwait(false);
            if (cleared.IsFailure)
                return cleared;
        }
        // A non-recursive delete of a non-empty directory is left to the server to refuse.
        return await SendSimpleAsync("RMD", path, ct).ConfigureAwait(false);
    }

    private async ValueTask<Result> ClearDirectoryAsync(RemotePath directory, CancellationToken ct)
    {
        // The whole listing is read before any deletes, so no data transfer is open while DELE or
        // RMD commands go out.
        var listed = await ListAsync(directory, ct).ConfigureAwait(false);
        if (listed.IsFailure)
            return Result.Fail(listed.Failure);

        foreach (var entry in listed.Value)
        {
            // Cancellation is checked between entries. Entries already deleted stay deleted.
            ct.ThrowIfCancellationRequested();

            // 모델 불변식이 보장하지만(IsUnder 우선), 파서 버그로 밖을 가리키면 reconcile이 사고를 낸다 — 거부.
            if (!entry.Path.IsUnder(directory))
                return Result.Fail(FailureKind.Protocol, $"목록이 지울 디렉터리 밖을 가리켰다: {entry.Path}",
                    entry.RawListingLine);

            if (entry.Kind == EntryKind.File)
            {
                var removed = await SendSimpleAsync("DELE", entry.Path, ct).ConfigureAwait(false);
                if (removed.IsFailure)
                    return removed;
            }
            else
            {
                // reconcile/CLI는 dest의 내용을 버리거나 다시 받아서 채운다 — 하위 디렉터리까지 재귀로 지운다.
                var deletedChild = await DeleteAsync(entry.Path, recursive: true, ct).ConfigureAwait(false);
                if (deletedChild.IsFailure)
                    return deletedChild;
            }
        }
        return Result.Ok();
    }

    public async ValueTask<Result> RenameAsync(RemotePath from, RemotePath to, CancellationToken ct)
    {
        using var _ = await LockWireAsync(ct).ConfigureAwait(false);

        var rnfr = await _control.SendPathAsync("RNFR", from, ct).ConfigureAwait(false);
        if (rnfr.IsFailure)
            return Result.Fail(rnfr.Failure);
        // RNTO is only sent after RNFR gets 350, so a refused source never reaches the rename
        // step.
        if (rnfr.Value.Code != 350)
            return Result.Fail(FtpReplyClassification.Classify(rnfr.Value, $"RNFR {from}"));

        var rnto = await _control.SendPathAsync("RNTO", to, ct).ConfigureAwait(false);
        if (rnto.IsFailure)
            return Result.Fail(rnto.Failure);
        return rnto.Value.IsPositive
            ? Result.Ok()
            : Result.Fail(FtpReplyClassification.Classify(rnto.Value, $"RNTO {to}"));
    }

    public async ValueTask<Result<string?>> ChecksumAsync(RemotePath path, ChecksumAlgorithms algorithm, CancellationToken ct)
    {
        // This is a bitwise test, so a combination of flags can pass it. The switch below then
        // rejects anything that is not exactly one algorithm.
        if ((Capabilities.ServerChecksums & algorithm) == 0)
            return Result<string?>.Fail(FailureKind.Unsupported, Capabilities.Explain(nameof(Capabilities.ServerChecksums)));

        using var _ = await LockWireAsync(ct).ConfigureAwait(false);

        var verb = algorithm switch
        {
            ChecksumAlgorithms.Crc32 => "XCRC",
            ChecksumAlgorithms.Md5 => "XMD5",
            ChecksumAlgorithms.Sha1 => "XSHA1",
            ChecksumAlgorithms.Sha256 => "XSHA256",
            _ => string.Empty,
        };
        if (verb.Length == 0)
            return Result<string?>.Fail(FailureKind.Unsupported, $"체크섬 알고리즘을 하나만 지정해야 한다: {algorithm}");

        var reply = await _control.SendPathAsync(verb, path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return reply.ToFailure<string?>();
        if (!reply.Value.IsPositive)
            return Result<string?>.Fail(FtpReplyClassification.Classify(reply.Value, $"{verb} {path}"));

        // The checksum is taken from the argument of the last reply line. An empty value is
        // treated as invalid data, not as success.
        var value = reply.Value.LastLineArgument(_control.Encoding).Trim();
        return value.Length == 0
            ? Result<string?>.Fail(FailureKind.Protocol, $"{verb} 응답에 값이 없다", reply.Value.Text)
            : Result<string?>.Ok(value);
    }

    public async ValueTask<Result> SetTimestampAsync(RemotePath path, DateTimeOffset utc, CancellationToken ct)
    {
        if (!Capabilities.CanSetTimestamp)
            return Result.Fail(FailureKind.Unsupported, Capabilities.Explain(nameof(Capabilities.CanSetTimestamp)));

        using var _ = await LockWireAsync(ct).ConfigureAwait(false);

        // The timestamp is converted to UTC and formatted as 14 digits with no fraction, so
        // sub-second precision is dropped.
        var stamp = utc.ToUniversalTime().ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // The stamp goes into the verb, so the path stays the final argument.
        var reply = await _control.SendPathAsync("MFMT " + stamp, path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return Result.Fail(reply.Failure);
        return reply.Value.IsPositive
            ? Result.Ok()
            : Result.Fail(FtpReplyClassification.Classify(reply.Value, $"MFMT {path}"));
    }

    private async ValueTask<Result> SendSimpleAsync(string verb, RemotePath path, CancellationToken ct)
    {
        using var _ = await LockWireAsync(ct).ConfigureAwait(false);
        var reply = await _control.SendPathAsync(verb, path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return Result.Fail(reply.Failure);
        return reply.Value.IsPositive
            ? Result.Ok()
            : Result.Fail(FtpReplyClassification.Classify(reply.Value, $"{verb} {path}"));
    }

    // 이미 있다는 문장은 서버마다 다르다(문장을 단서로 추측하지 않는다).
    // 다만 MKD의 550은 "있다"라는 뜻으로 서버들이 사실상 통일해서 쓴다.
    private static bool LooksLikeExists(string text)
        => text.Contains("exists", StringComparison.OrdinalIgnoreCase)
           || text.Contains("이미", StringComparison.Ordinal);

    public async ValueTask<Result> SetPermissionsAsync(RemotePath path, UnixFileMode mode, CancellationToken ct)
    {
        if (!Capabilities.Permissions)
            return Result.Fail(FailureKind.Unsupported, Capabilities.Explain(nameof(Capabilities.Permissions)));

        using var _ = await LockWireAsync(ct).ConfigureAwait(false);
        var octal = ToOctal(mode);
        var reply = await _control.SendPathAsync($"SITE CHMOD {octal}", path, ct).ConfigureAwait(false);
        if (reply.IsFailure)
            return Result.Fail(reply.Failure);
        return reply.Value.IsPositive
            ? Result.Ok()
            : Result.Fail(FtpReplyClassification.Classify(reply.Value, $"SITE CHMOD {octal} {path}"));
    }

    private static string ToOctal(UnixFileMode mode)
    {
        // Example: UserRead, UserWrite, GroupRead and OtherRead give "644". Setuid, setgid and
        // sticky bits are not encoded.
        int owner = 0, group = 0, other = 0;
        if (mode.HasFlag(UnixFileMode.UserRead)) owner += 4;
        if (mode.HasFlag(UnixFileMode.UserWrite)) owner += 2;
        if (mode.HasFlag(UnixFileMode.UserExecute)) owner += 1;
        if (mode.HasFlag(UnixFileMode.GroupRead)) group += 4;
        if (mode.HasFlag(UnixFileMode.GroupWrite)) group += 2;
        if (mode.HasFlag(UnixFileMode.GroupExecute)) group += 1;
        if (mode.HasFlag(UnixFileMode.OtherRead)) other += 4;
        if (mode.HasFlag(UnixFileMode.OtherWrite)) other += 2;
        if (mode.HasFlag(UnixFileMode.OtherExecute)) other += 1;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{owner}{group}{other}");
    }

    // -- 전송(1층과 2층이 여기서 다시 만난다) ------------------------------------------------

    public async ValueTask<Result<TransferStream>> OpenReadAsync(RemotePath path, long offset, CancellationToken ct)
    {
        if (offset < 0)
            return Result<TransferStream>.Fail(FailureKind.Protocol, $"오프셋이 음수다: {offset}");
        // An offset of 0 never needs resume support, so plain downloads work without it.
        if (offset > 0 && Capabilities.Resume == ResumeSupport.None)
            return Result<TransferStream>.Fail(FailureKind.Unsupported, Capabilities.Explain(nameof(Capabilities.Resume)));

        return await StartTransferAsync("RETR", path, offset, ct).ConfigureAwait(false);
    }

    public async ValueTask<Result<TransferStream>> OpenWriteAsync(RemotePath path, long offset, WriteMode mode, CancellationToken ct)
    {
        if (mode == WriteMode.Resume && Capabilities.Resume == ResumeSupport.None)
            return Result<TransferStream>.Fail(FailureKind.Unsupported, Capabilities.Explain(nameof(Capabilities.Resume)));

        if (mode == WriteMode.FailIfExists)
        {
            // 덮어쓰지 않는 것도 계약이다 — 덮어쓰기는 의도가 아니라 손실이다.
            var existing = await StatAsync(path, ct).ConfigureAwait(false);
            if (existing.IsSuccess)
                return Result<TransferStream>.Fail(FailureKind.AlreadyExists, $"이미 있다: {path}");
        }

        // The offset is only honoured for Resume. Every other mode starts the write at 0.
        return await StartTransferAsync("STOR", path, mode == WriteMode.Resume ? offset : 0, ct).ConfigureAwait(false);
    }

    /// <summary>TYPE I → (필요하면) REST → 데이터 연결 → 명령. 전송 시작은 이 단계들이다.</summary>
    private async ValueTask<Result<TransferStream>> StartTransferAsync(string verb, RemotePath path, long offset,
        CancellationToken ct)
    {
        var wireLease = await LockWireAsync(ct).ConfigureAwait(false);
        var handedOver = false;
        try
        {
            // TYPE I: 전송은 반드시 바이너리.
            var type = await _control.SendExpectingSuccessAsync("TYPE I", ct).ConfigureAwait(false);
            if (type.IsFailure)
                return type.ToFailure<TransferStream>();

            if (offset > 0)
            {
                var rest = await _control.SendAsync(
                    string.Create(System.Globalization.CultureInfo.InvariantCulture, $"REST {offset}"), ct).ConfigureAwait(false);
                if (rest.IsFailure)
                    return rest.ToFailure<TransferStream>();

                // 350 = 재시작 위치를 받아들임. 그 밖의 응답이면 이어받기를 하지 않는다.
                if (rest.Value.Code != 350)
                    return Result<TransferStream>.Fail(new Failure(FailureKind.Unsupported,
                        $"서버가 REST {offset} 을 받아들이지 않았다 ({rest.Value.Code}) — 이어받기를 하지 않는다",
                        rest.Value.Text));
            }

            var channel = await _control.OpenDataChannelAsync(ct).ConfigureAwait(false);
            if (channel.IsFailure)
                return channel.ToFailure<TransferStream>();

            var reply = await _control.SendPathAsync(verb, path, ct).ConfigureAwait(false);
            if (reply.IsFailure)
            {
                await channel.Value.DisposeAsync().ConfigureAwait(false);
                return reply.ToFailure<TransferStream>();
            }
            // Only the preliminary 125 and 150 are accepted, because the stream reads the final
            // reply after the data.
            if (reply.Value.Code is not (125 or 150))
            {
                await channel.Value.DisposeAsync().ConfigureAwait(false);
                return Result<TransferStream>.Fail(FtpReplyClassification.Classify(reply.Value, $"{verb} {path}"));
            }

            // 스트림에 lease를 넘긴다 — 전송이 끝나야 백엔드가 풀린다.
            var stream = new FtpDataStream(channel.Value, _control, ct, wireLease);
            handedOver = true;
            return Result<TransferStream>.Ok(stream);
        }
        finally
        {
            // Every early return or exception before the handover releases the lease here.
            if (!handedOver)
                wireLease.Dispose();
        }
    }

    /// <summary>한 번만 해제되는 lease다. 여러 번 Dispose해도 세마포어는 한 번만 풀린다.</summary>
    private sealed class WireLease : IDisposable
    {
        private SemaphoreSlim? _semaphore;
        private bool _released;

        public WireLease(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless. Releasing a SemaphoreSlim(1, 1) a
            // second time would throw.
            if (_released)
                return;
            _released = true;
            _semaphore!.Release();
        }
    }
}
