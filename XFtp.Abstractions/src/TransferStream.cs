namespace XFtp.Abstractions;

// 전송(스트리밍 업로드/다운로드)이 끝나기 전에는 결과가 비어 있는 스트림. 판정은 `CompletedSuccessfully` 로 한다
public abstract class TransferStream : Stream
{
    /// <summary>
    /// Null until the transfer finishes, so reading it early cannot be told apart from an unfinished
    /// transfer.
    /// </summary>
    public Result? Completion { get; protected set; }
	/// <summary>
	/// False both while unfinished and on failure. Inspect Completion to tell the two apart.
	/// </summary>
	public bool CompletedSuccessfully => Completion is { IsSuccess: true };
}

// 체크섬 알고리즘
[Flags]
public enum ChecksumAlgorithms
{
    None   = 0,
    /// <summary>
    /// These are bit flags so a backend can advertise several algorithms at once, for example Md5 |
    /// Sha256 = 10.
    /// </summary>
    Crc32  = 1 << 0,
    Md5    = 1 << 1,
    Sha1   = 1 << 2,
    Sha256 = 1 << 3,
    ETag   = 1 << 4
}
