namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Abstractions;

/// <summary>
/// The local side's folder picker: the machine's roots, each folder's children read from disk when it
/// expands. Nothing is cached; a rebuild reads the roots again.
/// </summary>
public sealed class LocalDirectoryTree
{
    public ObservableCollection<DirectoryNodeViewModel> Roots { get; } = new();

    public async Task RebuildAsync(CancellationToken ct)
    {
        var roots = await Task.Run(Directory.GetLogicalDrives, ct);
        this.Roots.Clear();
        foreach (var root in roots)
            this.Roots.Add(new DirectoryNodeViewModel(root, root, ChildrenOf));
    }

    private static Task<Result<IReadOnlyList<DirectoryNodeViewModel>>> ChildrenOf(DirectoryNodeViewModel node, CancellationToken ct) =>
        Task.Run(() =>
        {
            try
            {
                IReadOnlyList<DirectoryNodeViewModel> children = new DirectoryInfo(node.FullPath).EnumerateDirectories()
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(d => new DirectoryNodeViewModel(d.Name, d.FullName, ChildrenOf))
                    .ToList();
                return Result<IReadOnlyList<DirectoryNodeViewModel>>.Ok(children);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result<IReadOnlyList<DirectoryNodeViewModel>>.Fail(FailureKind.Local, "로컬 폴더를 읽지 못했다: " + ex.Message);
            }
        }, ct);
}
