namespace XFtp.Abstractions;

// 항목 종류
public enum EntryKind
{
    Unknown,
    File,
    Directory,
    Symlink
}

// 재개(이어 받기)를 어디까지 지원하는지
public enum ResumeSupport
{
    None,
    /// <summary>
    /// Whether offset-based resume is used depends on the offset given to
    /// OpenReadAsync/OpenWriteAsync.
    /// </summary>
    Offset,
    Range,
    Multipart,
    ServerDependent
}

// 원격의 디렉터리 모델
public enum DirectoryModel
{
    // 서버에 실제 디렉터리가 있다.
    Real,
    // 객체 이름의 접두사로 만든 가상 디렉터리.
    VirtualPrefix
}

// 수정 시각 해상도
public enum TimestampPrecision
{
    Unknown,
    Minute,
    Second,
    SubSecond
}
