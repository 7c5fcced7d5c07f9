using XFtp.Abstractions;

namespace XFtp.Tests.Abstractions;

public class ResultTests
{
    [Fact]
    public void Value_of_a_failure_throws_and_ToFailure_carries_it()
    {
        var failed = Result<int>.Fail(FailureKind.NotFound, "없다", "550 nope");
        Assert.Throws<InvalidOperationException>(() => failed.Value);
        Assert.False(failed.TryGetValue(out _));
        var moved = failed.ToFailure<string>();
        Assert.Same(failed.Failure, moved.Failure);
        Assert.Throws<InvalidOperationException>(() => Result<int>.Ok(1).ToFailure<string>());
        Assert.Equal("NotFound: 없다 [550 nope]", failed.Failure!.ToString());
        Assert.True(default(Result).IsSuccess);
    }

    [Theory]
    [InlineData(FailureKind.Transient, true, false)]
    [InlineData(FailureKind.Security, false, true)]
    [InlineData(FailureKind.NotFound, false, false)]
    public void Transient_and_user_decision(FailureKind kind, bool transient, bool needsUser)
    {
        var failure = new Failure(kind, "x");
        Assert.Equal(transient, failure.IsTransient);
        Assert.Equal(needsUser, failure.NeedsUserDecision);
    }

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
