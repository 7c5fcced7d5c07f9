using System.Text;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Control;

namespace XFtp.Tests.Ftp;

public class ReplyTests
{
    static Task<Result<FtpReply>> Read(string wire) =>
        new FtpReplyReader(new MemoryStream(Encoding.Latin1.GetBytes(wire))).ReadAsync(default).AsTask();

    static FtpReply Reply(int code, string text) => new(code, new ReadOnlyMemory<byte>[] { Encoding.Latin1.GetBytes($"{code} {text}") });

    [Fact]
    public async Task Reader_joins_multiline_replies_and_ignores_false_ends()
    {
        var reply = (await Read("211-Features:\r\n 211 not the end\r\n200 other code\r\n211-still body\r\n211 End\r\n230 next")).Value;
        Assert.Equal(211, reply.Code);
        Assert.Equal(5, reply.RawLines.Count);
        Assert.Equal("230 Login", (await Read("230 Login\n")).Value.Text);
        Assert.Equal(FailureKind.Protocol, (await Read("hello\r\n")).Failure!.Kind);
        Assert.Equal(FailureKind.Transient, (await Read("")).Failure!.Kind);
    }

    [Fact]
    public async Task Reader_refuses_replies_over_its_limits()
    {
        var longLine = "200 " + new string('x', FtpReplyReader.MaxLineBytes) + "\r\n";
        Assert.Equal(FailureKind.Protocol, (await Read(longLine)).Failure!.Kind);
        var many = "211-start\r\n" + string.Concat(Enumerable.Repeat("x\r\n", FtpReplyReader.MaxLines + 1)) + "211 End\r\n";
        Assert.Equal(FailureKind.Protocol, (await Read(many)).Failure!.Kind);
    }

    [Fact]
    public void Parses_pasv_epsv_pwd_and_mdtm()
    {
        Assert.True(FtpReplyParsing.TryParsePassiveAddress("227 Entering Passive Mode (203,0,113,10,7,133).", out var host, out var port, out _));
        Assert.Equal(("203.0.113.10", 1925), (host, port));
        Assert.False(FtpReplyParsing.TryParsePassiveAddress("227 (1,2,3,4,5)", out _, out _, out _));
        Assert.False(FtpReplyParsing.TryParsePassiveAddress("227 (1,2,3,4,5,256)", out _, out _, out _));

        Assert.True(FtpReplyParsing.TryParseExtendedPassivePort("229 Entering Extended Passive Mode (|||45905|)", out var epsv, out _));
        Assert.Equal(45905, epsv);
        Assert.False(FtpReplyParsing.TryParseExtendedPassivePort("229 (|||0|)", out _, out _));

        Assert.True(FtpReplyParsing.TryParseQuotedPath("257 \"/a \"\"b\"\"\" is current", out var path, out _));
        Assert.Equal("/a \"b\"", path);
        Assert.False(FtpReplyParsing.TryParseQuotedPath("257 \"/open", out _, out _));

        Assert.True(FtpReplyParsing.TryParseModifiedUtc("20260709153012.5", out var mdtm));
        Assert.Equal(new DateTimeOffset(2026, 7, 9, 15, 30, 12, 500, TimeSpan.Zero), mdtm);
        Assert.False(FtpReplyParsing.TryParseModifiedUtc("20260230000000", out _));
    }

    [Theory]
    [InlineData(421, "closing", FailureKind.Transient)]
    [InlineData(530, "Login incorrect", FailureKind.Rejected)]
    [InlineData(550, "No such file or directory", FailureKind.NotFound)]
    [InlineData(550, "Permission denied", FailureKind.AccessDenied)]
    [InlineData(553, "not allowed", FailureKind.AccessDenied)]
    [InlineData(502, "not implemented", FailureKind.Unsupported)]
    [InlineData(500, "syntax", FailureKind.Protocol)]
    public void Classifies_replies(int code, string text, FailureKind expected)
    {
        var failure = FtpReplyClassification.Classify(Reply(code, text), "X");
        Assert.Equal(expected, failure.Kind);
        Assert.Equal($"{code} {text}", failure.ServerResponse);
    }
}
