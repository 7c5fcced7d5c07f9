namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using System.Diagnostics;
using XFtp.Abstractions;
using XFtp.Core.Filters;

/// <summary>
/// The non-transfer remote verbs — search, chmod, open-for-edit. Each one rents its own lease, posts to
/// the message log, and reports busyness on its own.
///
/// Search keeps its result set here.
/// </summary>
public sealed class RemoteActionsViewModel : ObservableBase
{
    private MessageLogViewModel _log;
    private bool _isBusy;

    public RemoteActionsViewModel(MessageLogViewModel log)
    {
        this._log = log;
        this.SearchResults = new();
    }

    /// <summary>Searched paths that are files, as rows.</summary>
    public ObservableCollection<FileRowViewModel> SearchResults { get; }

    public bool IsBusy
    {
        get => this._isBusy;
        private set => this.Set(ref this._isBusy, value);
    }

    /// <summary>
    /// Walks <paramref name="root"/> under one leased backend and keeps the paths <paramref name="filter"/>
    /// allows.
    ///
    /// The walk is bounded twice — by depth and by `maxResults`. Hitting the result bound is reported, not
    /// silent, so an empty result list is distinguishable from an unfinished one.
    ///
    /// Results are filenames and paths, so the log gets a count rather than the list.
    /// </summary>
    public async Task SearchAsync(
        IBackendPool pool, RemotePath root, NameFilter filter, int maxResults, CancellationToken ct)
    {
        if (pool is null)
        {
            this._log.Warn(new(FailureKind.Unsupported, "연결되어 있지 않아 검색할 수 없다"));
            return;
        }

        // Results are cleared before renting, so a failed rent or cancellation leaves an empty
        // list rather than the previous search.
        this.IsBusy = true;
        this.SearchResults.Clear();
        try
        {
            var leased = await pool.RentAsync(ct);
            if (leased.IsFailure)
            {
                this._log.Warn(leased.Failure); return;
            }

            // The lease is disposed when the try block exits, including on cancellation, before
            // IsBusy is reset.
            await using var lease = leased.Value;
            var count = await this.WalkAsync(leased.Value.Backend, root, filter, maxResults, 0, ct);
            // Count equal to maxResults is reported as truncated even if the tree held exactly
            // that many matches.
            this._log.Info(count >= maxResults
                ? $"검색 결과가 {maxResults} 개를 넘어 여기서 멈췄다 — 범위를 좁혀 다시 하라"
                : $"검색 완료 — {count}개");
        }
        catch (OperationCanceledException)
        {
            this._log.Info("검색을 취소했다");
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>
    /// Downloads <paramref name="path"/> to a temp directory and opens it with the OS default
    /// application.
    ///
    /// So this downloads, opens, and reports plainly. Whether the change is saved back is the user's,
    /// the same way any download is.
    /// </summary>
    public async Task<Result<string>> OpenForEditAsync(IBackendPool pool, RemotePath path, CancellationToken ct)
    {
        if (pool is null)
        {
            return Result<string>.Fail(FailureKind.Unsupported, "연결되어 있지 않다");
        }

        // Case-escaped exactly as a download's local target is. The temp directory is case-insensitive
        // on Windows, so `Readme` and `readme` would otherwise land on one file and the second open
        // would silently edit the first.
        var localName = LocalNameRules.ToLocalName(path.Name);
        if (localName.IsFailure)
        {
            this._log.Warn(localName.Failure);
            return localName;
        }

        // All opened files share one fixed folder, so opening the same remote name again
        // overwrites the earlier download.
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xftp-edit");
        var localPath = System.IO.Path.Combine(directory, localName.Value);

        var leased = await pool.RentAsync(ct);
        if (leased.IsFailure)
        {
            this._log.Warn(leased.Failure);
            return leased.Failure.ToFailure<string>();
        }

        await using (var lease = leased.Value)
        {
            var stream = await leased.Value.Backend.OpenReadAsync(path, 0, ct);
            if (stream.IsFailure)
            {
                this._log.Warn(stream.Failure);
                return stream.ToFailure<string>();
            }

            var source = stream.Value;
            await using (source)
            {
                // The folder is created only after the remote stream opened, so a failed read
                // leaves nothing behind on disk.
                System.IO.Directory.CreateDirectory(directory);
                // File.Create truncates an existing file, so a previous edit copy of the same
                // local name is replaced.
                await using var file = System.IO.File.Create(localPath);
                await source.CopyToAsync(file, ct);
            }

            // A failure reported only after the last byte is the file being worse than short. This is
            // the file someone is about to edit and upload back — treating it as complete would
            // launch the editor on a half-downloaded one.
            if (source.Completion is { } result && result.IsFailure)
            {
                this._log.Warn(result.Failure);
                return Result<string>.Fail(result.Failure);
            }
        }

        // UseShellExecute is the point: the OS decides which application owns this extension.
        try
        {
            Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            this._log.Warn(new(FailureKind.Protocol, "편집기를 열지 못했다: " + ex.Message));
        }

        this._log.Info("편집용으로 받았다: " + localPath + " — 고친 뒤 직접 올려야 서버에 반영된다");
        return Result<string>.Ok(localPath);
    }

    /// <summary>
    /// Sets the remote mode through a lease rented from the pool for this one call, because a lease
    /// belongs to one batch and must not outlive it.
    /// </summary>
    public async Task SetPermissionsAsync(IBackendPool pool, RemotePath path, UnixFileMode mode, CancellationToken ct)
    {
        if (pool is null)
        {
            this._log.Warn(new(FailureKind.Unsupported, "연결되어 있지 않다"));
            return;
        }

        var leased = await pool.RentAsync(ct);
        if (leased.IsFailure)
        {
            this._log.Warn(leased.Failure); return;
        }

        await using (var lease = leased.Value)
        {
            var result = await leased.Value.Backend.SetPermissionsAsync(path, mode, ct);
            if (result.IsFailure)
            {
                this._log.Warn(result.Failure); return;
            }
            this._log.Info($"권한을 바꿨다: {path} → {mode}");
        }
    }

    private async Task<int> WalkAsync(
        IFileSystemBackend backend, RemotePath directory, NameFilter filter, int maxResults, int depth,
        CancellationToken ct)
    {
        // Depth-capped, not count-capped alone: a filter can reject everything and still recurse the whole
        // tree. Sixteen covers any realistic hierarchy without letting a symlink loop run forever.
        if (depth > 16 || this.SearchResults.Count >= maxResults)
            return this.SearchResults.Count;

        var listed = await backend.ListAsync(directory, ct);
        if (listed.IsFailure)
        {
            // A listing failure in one directory is logged and the walk continues with its
            // siblings rather than aborting the search.
            this._log.Warn(listed.Failure);
            return this.SearchResults.Count;
        }

        foreach (var entry in listed.Value)
        {
            // Checked per entry so a large directory can be cancelled mid-listing, not only
            // between listings.
            ct.ThrowIfCancellationRequested();
            if (this.SearchResults.Count >= maxResults)
                break;

            var isDirectory = entry.Kind == EntryKind.Directory;
            // A directory that matches the filter is still not added; only files become result
            // rows.
            if (filter.Allows(entry.Path.Name, isDirectory) && !isDirectory)
                this.SearchResults.Add(new(entry));

            // Descend into a directory whether or not it matched: its contents may — that is the whole
            // point of a recursive find. Directories are never listed as results, so a find for more than
            // a name does not flood the list with every folder it walked through.
            if (isDirectory && entry.Path.IsUnder(directory))
                await this.WalkAsync(backend, entry.Path, filter, maxResults, depth + 1, ct);
        }

        return this.SearchResults.Count;
    }
}

/// <summary>Carries a failure through as a typed result.</summary>
internal static class ShellFailureExtensions
{
    public static Result<T> ToFailure<T>(this Failure failure) => Result<T>.Fail(failure);
}
