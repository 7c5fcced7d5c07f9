using XFtp.Abstractions;

namespace XFtp.Tests.Abstractions;

public class ResultTests
{
    [Fact]
    public void Explain_falls_back_to_a_message_naming_the_backend()
    {
        var capabilities = new BackendCapabilities
        {
            BackendName = "ftp", Resume = ResumeSupport.None, AtomicRename = true,
            TimestampPrecision = TimestampPrecision.Minute, CanSetTimestamp = false, Permissions = true,
            ServerChecksums = ChecksumAlgorithms.None, CaseSensitivePaths = true, MaxConcurrentTransfers = 1,
            Directories = DirectoryModel.Real, ReportsSymlinks = true, RecursiveDelete = false,
            Reasons = new Dictionary<string, string> { ["Resume"] = "REST 없음" },
        };
        Assert.Equal("REST 없음", capabilities.Explain("Resume"));
        Assert.StartsWith("ftp: 'resume'", capabilities.Explain("resume"));
    }
}
