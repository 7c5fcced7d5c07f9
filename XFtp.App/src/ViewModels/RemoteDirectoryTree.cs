namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Abstractions;

/// <summary>
/// The remote side's folder picker. It is a client-side tree: server folders only, listed lazily.
///
/// It rents its own backend lease per listing, so browsing the tree does not hold a connection
/// between expansions.
/// </summary>
public sealed class RemoteDirectoryTree
{
    private IBackendPool? _pool;

    public ObservableCollection<DirectoryNodeViewModel> Roots { get; } = new();

    public void Attach(IBackendPool pool)
    {
        this._pool = pool;
        this.Roots.Clear();
        // The tree always has a single root at "/"; its children load only when it is expanded.
        this.Roots.Add(new DirectoryNodeViewModel("/", "/", this.ChildrenOf));
    }

    public void Detach()
    {
        // Clearing the pool makes any later expansion of a node still held by the view fail as not
        // connected instead of using a stale connection.
        this._pool = null;
        this.Roots.Clear();
    }

    /// <summary>Listed one at a time under its parent when that parent is expanded.</summary>
    private async Task<Result<IReadOnlyList<DirectoryNodeViewModel>>> ChildrenOf(
        DirectoryNodeViewModel node, CancellationToken ct)
    {
        if (this._pool is null)
        {
            return Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(FailureKind.Unsupported, "연결되어 있지 않다");
        }

        // Node paths are stored as strings, so they are parsed again on every expansion; a
        // malformed path fails that expansion only.
        if (!RemotePath.TryParse(node.FullPath, out var path, out var reason))
        {
            return Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(FailureKind.Rejected, reason);
        }

        var leased = await this._pool.RentAsync(ct);
        if (leased.IsFailure)
        {
            return Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(leased.Failure);
        }

        await using (var lease = leased.Value)
        {
            var listed = await leased.Value.Backend.ListAsync(path, ct);
            if (listed.IsFailure)
            {
                return Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(listed.Failure);
            }

            var children = new List<DirectoryNodeViewModel>();
            foreach (var entry in listed.Value)
            {
                // Files are dropped here: the tree shows folders only.
                if (entry.Kind == EntryKind.Directory)
                    children.Add(new(entry.Path.Name, entry.Path.Value, this.ChildrenOf));
            }

            // Ordinal comparison keeps the order culture-independent and keeps names differing
            // only in case apart.
            children.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return Result<IReadOnlyList<DirectoryNodeViewModel>>.Ok(children);
        }
    }
}
