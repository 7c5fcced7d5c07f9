using XFtp.Abstractions;

namespace XFtp.Core.Sync;

/// <summary>동기화 로컬 항목</summary>
public sealed record LocalEntry(string Name, bool IsDirectory, long? Size, DateTimeOffset ModifiedUtc);

/// <summary>로컬·원격 항목 비교(크기+mtime) 행.</summary>
public sealed record ComparisonRow
{
    public required string Name { get; init; }
    public LocalEntry? Local { get; init; }
    public RemoteEntry? Remote { get; init; }
    public required ComparisonVerdict Verdict { get; init; }
    public required string Reason { get; init; }

    /// <summary>대소문자만 다른 이름 충돌 여부.</summary>
    public bool CaseCollision { get; init; }
}

/// <summary>비교 옵션(시각 허용 오차·타임존 보정).</summary>
public sealed record ComparisonOptions
{
    public TimeSpan TimeTolerance { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Default 26 hours covers the widest spread of UTC offsets (-12 to +14) when the server's zone
    /// is unknown.
    /// </summary>
    public TimeSpan TimeZoneUncertainty { get; init; } = TimeSpan.FromHours(26);

    /// <summary>서버 타임존 오프셋(미상이면 null).</summary>
    public TimeSpan? ServerTimeZoneOffset { get; init; }

    /// <summary>크기만으로 비교한다.</summary>
    public bool SizeOnly { get; init; }

    /// <summary>
    /// When true, names differing only in case count as separate entries; the CaseCollision flag
    /// marks such pairs.
    /// </summary>
    public bool CaseSensitive { get; init; } = true;
}

/// <summary>비교 판정.</summary>
public enum ComparisonVerdict
{
    Same,
    LocalOnly,
    RemoteOnly,
    LocalNewer,
    RemoteNewer,
    DiffersUndecidable,
    TypeConflict
}
