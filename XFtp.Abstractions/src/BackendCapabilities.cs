using System.Collections.Generic;

namespace XFtp.Abstractions;

/// <summary>
/// 백엔드가 보고하는 능력. 여기에 없고 <see cref="Reasons"/>에도 없으면 능력 표의 결함이다.
/// </summary>
public sealed record BackendCapabilities
{
    /// <summary>
    /// BackendName prefixes the fallback message from Explain, so it should identify the backend to
    /// a reader.
    /// </summary>
    public required string BackendName { get; init; }
    public required ResumeSupport Resume { get; init; }
    public required bool AtomicRename { get; init; }
    public required TimestampPrecision TimestampPrecision { get; init; }
    public required bool CanSetTimestamp { get; init; }
    public required bool Permissions { get; init; }
    public required ChecksumAlgorithms ServerChecksums { get; init; }
    public required bool CaseSensitivePaths { get; init; }
    public required int MaxConcurrentTransfers { get; init; }
    public required DirectoryModel Directories { get; init; }
    public required bool ReportsSymlinks { get; init; }
    public required bool RecursiveDelete { get; init; }

    /// <summary>
    /// 위 능력 중 지원하지 않는 것의 사유: 키가 능력의 이름이다.
    /// </summary>
    public IReadOnlyDictionary<string, string> Reasons { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Returns the recorded reason when the capability name is a key in Reasons, matched
    /// case-sensitively; otherwise it returns a message naming the backend and flagging the gap as
    /// a defect in the capability table, never throwing.
    /// </summary>
    public string Explain(string capability) =>
        Reasons.TryGetValue(capability, out var reason)
            ? reason
            : BackendName + ": '" + capability + "' 를 지원하지 않는 이유가 능력 표에 적혀 있지 않다 (능력 표 결함)";
}
