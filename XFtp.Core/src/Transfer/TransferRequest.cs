using XFtp.Abstractions;

namespace XFtp.Core.Transfer;

/// <summary>
/// 전송 작업 한 건. 무엇을 어디에 두는지, 이름이 겹칠 때 어떻게 할지를 담는다.
/// </summary>
public sealed record TransferRequest
{
    /// <summary>
    /// Direction gives which way the file moves between this path and LocalPath.
    /// </summary>
    public required RemotePath Remote { get; init; }
    public required string LocalPath { get; init; }
    public required TransferDirection Direction { get; init; }
    public OverwriteRule Overwrite { get; init; }

    /// <summary>
    /// 전송 뒤에 맞춰 볼 해시.
    /// </summary>
    public ChecksumAlgorithms VerifyWith { get; init; }

    public bool PreserveTimestamp { get; init; }
}

/// <summary>목적지에 같은 이름이 있을 때의 규칙.</summary>
public enum OverwriteRule
{
    Fail,
    Skip,
    Overwrite,
    Resume
}

/// <summary>전송 방향.</summary>
public enum TransferDirection
{
    Download,
    Upload
}
