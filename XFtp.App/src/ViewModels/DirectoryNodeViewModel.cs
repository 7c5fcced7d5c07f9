namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Abstractions;

/// <summary>
/// One folder in a tree. An unexpanded folder holds a single placeholder child so the view shows its
/// expander; the first expansion loads the real children through the loader and replaces it.
/// </summary>
public sealed class DirectoryNodeViewModel
{
    private readonly Func<DirectoryNodeViewModel, CancellationToken, Task<Result<IReadOnlyList<DirectoryNodeViewModel>>>>? _loader;
    private bool _loaded;

    public DirectoryNodeViewModel(
        string name, string fullPath,
        Func<DirectoryNodeViewModel, CancellationToken, Task<Result<IReadOnlyList<DirectoryNodeViewModel>>>> loader)
    {
        this.Name = name;
        this.FullPath = fullPath;
        this._loader = loader;
        this.Children.Add(new DirectoryNodeViewModel());
    }

    private DirectoryNodeViewModel()
    {
        this.Name = "…";
        this.FullPath = string.Empty;
        this.IsPlaceholder = true;
    }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsPlaceholder { get; }
    public ObservableCollection<DirectoryNodeViewModel> Children { get; } = new();

    /// <summary>Loads the children once. A failed load keeps the placeholder, so the folder can be expanded again.</summary>
    public async Task<Result> EnsureChildrenAsync(CancellationToken ct)
    {
        if (this._loaded || this._loader is null)
            return Result.Ok();
        this._loaded = true;
        var loaded = await this._loader(this, ct);
        if (loaded.IsFailure)
        {
            this._loaded = false;
            return Result.Fail(loaded.Failure);
        }

        this.Children.Clear();
        foreach (var child in loaded.Value)
            this.Children.Add(child);
        return Result.Ok();
    }
}
