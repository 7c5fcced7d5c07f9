/*
 * Holds one transfer's result: bytes moved, resume offset, elapsed time, skip flag, checksum and
 * verification status.
 */
using System.Diagnostics.CodeAnalysis;

namespace XFtp.Core.Transfer;

/// <summary>전송 결과.</summary>
public sealed record TransferOutcome
{
    public required long BytesTransferred { get; init; }
    public required long ResumedFromOffset { get; init; }
    public required TimeSpan Elapsed { get; init; }
    public bool Skipped { get; init; }
    public string? Checksum { get; init; }

    /// <summary>무결성 검증 상태.</summary>
    public required string Verification { get; init; }

    /// <summary>
    /// Yields 0 when elapsed time is 0.1 ms or less, which avoids dividing by a near-zero time; for
    /// example, 1000 bytes over 0.5 s gives 2000.
    /// </summary>
    public double BytesPerSecond => Elapsed.TotalSeconds > 1e-4 ? BytesTransferred / Elapsed.TotalSeconds : 0;
}
