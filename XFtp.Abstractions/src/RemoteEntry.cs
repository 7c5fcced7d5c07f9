namespace XFtp.Abstractions;

// 목록, 혹은 자료 한 개짜리 조회에서 돌려받는 원격 항목 하나
public sealed record RemoteEntry
{
    /// <summary>
    /// Path carries the raw bytes too, so IsLossyDecoded below follows whatever Path was built
    /// with.
    /// </summary>
    public required RemotePath Path { get; init; }

    public required EntryKind Kind { get; init; }

    /// <summary>
    /// Null means the size is not known. It does not mean zero.
    /// </summary>
    public required long? Size { get; init; }

    // UTC 로만 받는다.
    public required DateTimeOffset? ModifiedUtc { get; init; }

    // 수정 시각 해상도.
    public required TimestampPrecision ModifiedPrecision { get; init; }

    // 수정 시각의 시각대를 아는지. 기본은 true.
    public bool ModifiedTimeZoneKnown { get; init; } = true;

    // Kind == Symlink 일 때 링크 대상. 원격이 적지 않으면 null.
    public string? LinkTarget { get; init; }

    // POSIX 모드. 원격이 모드를 내지 않으면 null — 기본값을 만들지 않는다.
    public UnixFileMode? Permissions { get; init; }

    // 이 항목을 파싱한 목록 한 줄(원본 그대로).
    public string? RawListingLine { get; init; }

    // 경로를 손실 있게 디코딩했는지 — Path 의 값을 따른다.
    public bool IsLossyDecoded => Path.IsLossyDecoded;
}
