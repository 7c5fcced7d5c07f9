namespace XFtp.App.ViewModels;

using System.Collections.ObjectModel;
using XFtp.Core.Sync;

/// <summary>The comparison of the two listings shown, through ComparisonEngine, with a count per verdict.</summary>
public sealed class DirectoryComparisonViewModel : ObservableBase
{
    private IReadOnlyList<ComparisonRow> _all = [];
    private bool _hideIdentical;
    private string _summary = string.Empty;

    public ObservableCollection<ComparisonRow> Rows { get; } = new();

    /// <summary>Hides the rows judged Same.</summary>
    public bool HideIdentical
    {
        get => this._hideIdentical;
        set
        {
            if (this.Set(ref this._hideIdentical, value))
                this.Show();
        }
    }

    public string Summary
    {
        get => this._summary;
        private set => this.Set(ref this._summary, value);
    }

    public void Run(IReadOnlyList<FileRowViewModel> local, IReadOnlyList<FileRowViewModel> remote, ComparisonOptions options)
    {
        this._all = new ComparisonEngine(options).Compare(
            local.Where(r => r.Local is not null).Select(r => r.Local!).ToList(),
            remote.Where(r => r.Remote is not null).Select(r => r.Remote!).ToList());
        this.Summary = string.Join(" · ", this._all.GroupBy(r => r.Verdict).OrderBy(g => g.Key)
            .Select(g => $"{Label(g.Key)} {g.Count()}"));
        this.Show();
    }

    public void Clear()
    {
        this._all = [];
        this.Summary = string.Empty;
        this.Rows.Clear();
    }

    private void Show()
    {
        this.Rows.Clear();
        foreach (var row in this._all)
        {
            if (!this._hideIdentical || row.Verdict != ComparisonVerdict.Same)
                this.Rows.Add(row);
        }
    }

    private static string Label(ComparisonVerdict verdict) => verdict switch
    {
        ComparisonVerdict.Same => "같음",
        ComparisonVerdict.LocalOnly => "로컬에만",
        ComparisonVerdict.RemoteOnly => "원격에만",
        ComparisonVerdict.LocalNewer => "로컬이 새것",
        ComparisonVerdict.RemoteNewer => "원격이 새것",
        ComparisonVerdict.DiffersUndecidable => "다르지만 판단 불가",
        _ => "종류 충돌",
    };
}
