/*
 * Carries one progress report and derives a transfer rate and a completion fraction from it.
 */
namespace XFtp.Core.Transfer;

/// <summary>전송 진행 보고 값.</summary>
public readonly record struct TransferProgress(long BytesTransferred, long? TotalBytes, double ElapsedSeconds)
{
    /// <summary>
    /// Yields 0 when elapsed time is 0.1 ms or less; for example, 500 bytes over 2 s gives 250.
    /// </summary>
    public double BytesPerSecond => ElapsedSeconds > 1e-4 ? BytesTransferred / ElapsedSeconds : 0;

    /// <summary>진행률 0~1 (총량 미상이면 null).</summary>
    public double? Fraction => TotalBytes is > 0
        ? Math.Clamp(BytesTransferred / (double)TotalBytes.Value, 0, 1)
        : null;
}
