using Microsoft.UI.Xaml.Controls;
using XFtp.App.ViewModels;

namespace XFtp.App;

/// <summary>목록 판에서 고른 줄들과 그 파일들의 크기 합.</summary>
internal static class FileSelection
{
    public static IReadOnlyList<FileRowViewModel> Rows(ListView list) =>
        list.SelectedItems.OfType<FileRowViewModel>().ToList();

    /// <summary>Folders count for nothing, and so does a file of unknown size.</summary>
    public static long Bytes(IEnumerable<FileRowViewModel> rows) =>
        rows.Where(row => !row.IsDirectory).Sum(row => row.SizeBytes ?? 0);
}
