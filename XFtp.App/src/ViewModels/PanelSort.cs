namespace XFtp.App.ViewModels;

using XFtp.Core.Listing;

/// <summary>
/// Sort state for one panel's file list, owned by that panel so the local and server lists sort
/// independently. It drives <see cref="RowOrder"/> — the pure comparer, which is what the tests cover —
/// so this class is only the state machine around a column header: which column, which direction.
/// </summary>
public sealed class PanelSort
{
    private bool _ascending = true;
    private RowSortKey _key = RowSortKey.Name;

    /// <summary>
    /// A second click on the active column flips direction; a click on another column takes the new key
    /// ascending. That is the header contract, and why both move together here rather than at the call
    /// site.
    /// </summary>
    public void Toggle(RowSortKey key)
    {
        // Example: key Name ascending, click Name gives descending; click Size gives Size
        // ascending. The comparison must use the old key, so this line has to run before the key
        // is assigned.
        this._ascending = this._key != key || !this._ascending;
        this._key = key;
    }

    /// <summary>
    /// A header's label with the direction of its column marked — the one part of sorting a header does
    /// show. Active columns get an arrow; the rest do not, so the eye goes straight to the key in force.
    /// </summary>
    public string Header(RowSortKey column) =>
        Label(column) + (this._key == column ? this._ascending ? " ▲" : " ▼" : string.Empty);

    private static string Label(RowSortKey column) => column switch
    {
        RowSortKey.Size => "크기",
        RowSortKey.Type => "유형",
        RowSortKey.Modified => "최종 수정",
        _ => "파일명"
    };

    /// <summary>
    /// Orders <paramref name="rows"/> and reseats the observable collection once at the end.
    /// Reseating — rather than a `Move` per element — is what keeps a re-sort on a fifty-entry directory
    /// from being fifty collection-changed events.
    /// </summary>
    public void Apply(RangeObservableCollection<FileRowViewModel> rows)
    {
        // The rows are copied first because ReplaceWith clears the collection before enumerating
        // its argument; passing the live collection would empty it.
        var sorted = rows.ToList();
        RowOrder.Sort(sorted, this._key, this._ascending);
        rows.ReplaceWith(sorted);
    }
}
