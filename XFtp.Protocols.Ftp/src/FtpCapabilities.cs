using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Control;

namespace XFtp.Protocols.Ftp;

/// <summary>FEAT 가 광고한 것과 목록 방언이 보여 준 것에서 백엔드 능력 표를 만든다.
/// 없다고 적는 능력마다 사유를 남긴다 — <see cref="BackendCapabilities.Explain"/> 가 읽는다.</summary>
public static class FtpCapabilities
{
    public static BackendCapabilities FromFeatures(FtpFeatures features, string backendName, int maxConcurrentTransfers)
    {
        var reasons = new Dictionary<string, string>(StringComparer.Ordinal);
        var resume = features.Has("REST") ? ResumeSupport.Offset : ResumeSupport.None;
        if (resume == ResumeSupport.None)
            reasons[nameof(BackendCapabilities.Resume)] = "서버가 FEAT 에 REST STREAM 을 광고하지 않아 이어받기를 하지 않는다";

        var canSetTimestamp = features.Has("MFMT");
        if (!canSetTimestamp)
            reasons[nameof(BackendCapabilities.CanSetTimestamp)] = "서버가 FEAT 에 MFMT 를 광고하지 않아 수정 시각을 쓸 수 없다";

        // These are the verbs ChecksumAsync sends, one flag each.
        var checksums = ChecksumAlgorithms.None;
        if (features.Has("XCRC")) checksums |= ChecksumAlgorithms.Crc32;
        if (features.Has("XMD5")) checksums |= ChecksumAlgorithms.Md5;
        if (features.Has("XSHA1")) checksums |= ChecksumAlgorithms.Sha1;
        if (features.Has("XSHA256")) checksums |= ChecksumAlgorithms.Sha256;
        if (checksums == ChecksumAlgorithms.None)
            reasons[nameof(BackendCapabilities.ServerChecksums)] = "서버가 XCRC·XMD5·XSHA1·XSHA256 중 어느 것도 광고하지 않는다";

        return new BackendCapabilities
        {
            BackendName = backendName,
            Resume = resume,
            AtomicRename = true,
            // MLSD facts carry seconds; a LIST line carries minutes at best.
            TimestampPrecision = features.Has("MLSD") ? TimestampPrecision.Second : TimestampPrecision.Minute,
            CanSetTimestamp = canSetTimestamp,
            Permissions = true,
            ServerChecksums = checksums,
            CaseSensitivePaths = true,
            MaxConcurrentTransfers = maxConcurrentTransfers,
            Directories = DirectoryModel.Real,
            ReportsSymlinks = true,
            RecursiveDelete = true,
            Reasons = reasons,
        };
    }

    /// <summary>목록 방언이 정해지면 그 방언이 보여 줄 수 없는 것을 능력에서 뺀다. 방언이 없으면 그대로다.</summary>
    public static BackendCapabilities NarrowByDialect(BackendCapabilities capabilities, string? dialect)
    {
        if (dialect != "dos")
            return capabilities;

        // The Microsoft FTP service lists minute times, no modes and no links, on case-insensitive names.
        var reasons = new Dictionary<string, string>(capabilities.Reasons, StringComparer.Ordinal)
        {
            [nameof(BackendCapabilities.Permissions)] = "dos 목록은 권한을 보여 주지 않는다",
            [nameof(BackendCapabilities.ReportsSymlinks)] = "dos 목록은 심볼릭 링크를 보여 주지 않는다",
            [nameof(BackendCapabilities.CaseSensitivePaths)] = "dos 목록의 서버는 이름의 대소문자를 가리지 않는다",
        };
        return capabilities with
        {
            TimestampPrecision = TimestampPrecision.Minute,
            Permissions = false,
            ReportsSymlinks = false,
            CaseSensitivePaths = false,
            Reasons = reasons,
        };
    }
}
