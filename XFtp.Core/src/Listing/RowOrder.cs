namespace XFtp.Core.Listing;

/// <summary>목록 열 머리로 고르는 정렬 기준.</summary>
public enum RowSortKey
{
    Name,
    Size,
    Type,
    Modified
}

/// <summary>정렬에 쓰는, 목록 한 줄이 보여 주는 값.</summary>
public interface ISortableRow
{
    string Name { get; }
    bool IsDirectory { get; }
    long? SizeBytes { get; }
    string TypeText { get; }
    DateTimeOffset? ModifiedUtc { get; }
}

/// <summary>폴더가 어느 방향에서나 파일보다 먼저 오고, 그 안에서 기준대로, 같으면 이름순이다.</summary>
public static class RowOrder
{
    public static void Sort<T>(List<T> rows, RowSortKey key, bool ascending) where T : ISortableRow
    {
        var direction = ascending ? 1 : -1;
        rows.Sort((a, b) =>
        {
            if (a.IsDirectory != b.IsDirectory) return a.IsDirectory ? -1 : 1;
            var byKey = key switch
            {
                RowSortKey.Size => Nullable.Compare(a.SizeBytes, b.SizeBytes),
                RowSortKey.Type => StringComparer.OrdinalIgnoreCase.Compare(a.TypeText, b.TypeText),
                RowSortKey.Modified => Nullable.Compare(a.ModifiedUtc, b.ModifiedUtc),
                _ => 0,
            };
            var byName = StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            // Ties on the key fall back to the name in ascending order; sorting by name follows the direction.
            return byKey != 0 ? direction * byKey : key == RowSortKey.Name ? direction * byName : byName;
        });
    }
}
