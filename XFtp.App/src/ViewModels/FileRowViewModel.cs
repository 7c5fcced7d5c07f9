namespace XFtp.App.ViewModels;

using System.Globalization;
using XFtp.Abstractions;
using XFtp.Core.Listing;
using XFtp.Core.Sync;

/// <summary>
/// One row of a file list, local or remote. Immutable: a listing builds new rows. It keeps the entry it
/// came from, so a comparison can hand the same entries to the engine.
/// </summary>
public sealed class FileRowViewModel : ISortableRow
{
    public FileRowViewModel(LocalEntry entry, string fullPath)
    {
        this.Local = entry;
        this.Name = entry.Name;
        this.FullPath = fullPath;
        this.IsDirectory = entry.IsDirectory;
        this.SizeBytes = entry.Size;
        this.ModifiedUtc = entry.ModifiedUtc;
        this.TypeText = TypeOf(entry.Name, entry.IsDirectory ? EntryKind.Directory : EntryKind.File);
        this.ModifiedText = entry.ModifiedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
        this.Mark = entry.IsDirectory ? "📁" : string.Empty;
    }

    public FileRowViewModel(RemoteEntry entry)
    {
        this.Remote = entry;
        this.RemotePath = entry.Path;
        this.Name = entry.Path.Name;
        this.FullPath = entry.Path.Value;
        this.IsDirectory = entry.Kind == EntryKind.Directory;
        this.SizeBytes = entry.Size;
        this.ModifiedUtc = entry.ModifiedUtc;
        this.TypeText = TypeOf(this.Name, entry.Kind);
        // A time of unknown zone is the server's own clock; converting it would move it by an unknown offset.
        var shown = entry.ModifiedTimeZoneKnown ? entry.ModifiedUtc?.ToLocalTime() : entry.ModifiedUtc;
        this.ModifiedText = shown?.ToString(
            entry.ModifiedPrecision == TimestampPrecision.Minute ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd HH:mm:ss",
            CultureInfo.CurrentCulture) ?? string.Empty;
        this.PermissionsText = entry.Permissions is { } mode ? PermissionsOf(mode) : string.Empty;
        this.Mark = entry.Kind switch { EntryKind.Directory => "📁", EntryKind.Symlink => "🔗", _ => string.Empty };
        var notes = new List<string>();
        if (entry.ModifiedUtc is null || entry.ModifiedPrecision == TimestampPrecision.Unknown) notes.Add("서버가 수정 시각을 알려 주지 않았다");
        else if (entry.ModifiedPrecision == TimestampPrecision.Minute) notes.Add("서버가 분 단위로만 알려 준 시각이다");
        if (entry.ModifiedUtc is not null && !entry.ModifiedTimeZoneKnown) notes.Add("서버 시간대를 몰라 서버 시계 그대로 보인다");
        this.Note = string.Join(" · ", notes);
    }

    public LocalEntry? Local { get; }
    public RemoteEntry? Remote { get; }

    /// <summary>Null on local rows.</summary>
    public RemotePath? RemotePath { get; }

    public string Name { get; }
    public string FullPath { get; }
    public bool IsDirectory { get; }
    public long? SizeBytes { get; }
    public DateTimeOffset? ModifiedUtc { get; }
    public string SizeText => this.IsDirectory || this.SizeBytes is not { } size ? string.Empty : size.ToString("N0", CultureInfo.CurrentCulture);
    public string TypeText { get; }
    public string ModifiedText { get; }
    public string PermissionsText { get; } = string.Empty;

    /// <summary>A marker for folders and links.</summary>
    public string Mark { get; }

    /// <summary>What a user should know about the shown time: its precision, an unknown server zone.</summary>
    public string Note { get; } = string.Empty;

    private static string TypeOf(string name, EntryKind kind) => kind switch
    {
        EntryKind.Directory => "폴더",
        EntryKind.Symlink => "링크",
        _ => Path.GetExtension(name) is { Length: > 1 } extension ? extension[1..].ToUpperInvariant() + " 파일" : "파일",
    };

    private static string PermissionsOf(UnixFileMode mode)
    {
        const string letters = "rwxrwxrwx";
        var text = new char[9];
        for (var i = 0; i < 9; i++)
            text[i] = ((int)mode & (1 << (8 - i))) != 0 ? letters[i] : '-';
        return new string(text);
    }
}
