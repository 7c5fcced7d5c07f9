namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Core.Sites;

/// <summary>The bookmarks of the site shown. They live in the site profile, so saving the sites keeps them.</summary>
public sealed class BookmarksViewModel
{
    public ObservableCollection<string> Paths { get; } = new();

    public void Show(SiteProfile? site)
    {
        this.Paths.Clear();
        foreach (var path in site?.Bookmarks.Values ?? [])
            this.Paths.Add(path);
    }

    /// <summary>The site with <paramref name="remotePath"/> added to its bookmarks, under the path as its name.</summary>
    public static SiteProfile With(SiteProfile site, string remotePath) => site with
    {
        Bookmarks = new Dictionary<string, string>(site.Bookmarks, StringComparer.Ordinal) { [remotePath] = remotePath },
    };
}
