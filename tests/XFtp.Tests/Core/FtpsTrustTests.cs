using XFtp.Abstractions;
using XFtp.Core.Security;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Tests.Core;

/// <summary>FTPS through TofuCertificateTrust, with the fingerprint put in known_hosts as a user would.</summary>
public sealed class FtpsTrustTests
{
    [Theory]
    [InlineData(FtpTlsMode.Explicit)]
    [InlineData(FtpTlsMode.Implicit)]
    public async Task Connects_only_when_known_hosts_holds_the_fingerprint(FtpTlsMode mode)
    {
        using var server = FtpServer.Start(mode);
        File.WriteAllText(server.PathOf("hello.txt"), "hi");
        var knownHosts = Path.Combine(Directory.CreateTempSubdirectory().FullName, "known_hosts");

        async Task<Result<IBackendLease>> ConnectAsync()
        {
            await using var pool = server.Pool(tls: new FtpTlsOptions { Mode = mode, Trust = new TofuCertificateTrust(knownHosts) });
            var rented = await pool.RentAsync(default);
            if (rented.IsSuccess)
            {
                var listed = await rented.Value.Backend.ListAsync(RemotePath.Root, default);
                Assert.Equal("hello.txt", Assert.Single(listed.Value).Path.Name);
                await rented.Value.DisposeAsync();
            }
            return rented;
        }

        var unknown = (await ConnectAsync()).Failure!;
        Assert.Equal(FailureKind.Security, unknown.Kind);
        Assert.Contains("처음 보는", unknown.Message);

        File.WriteAllText(knownHosts, $"127.0.0.1:{server.Port} {new string('0', 64)}\n");
        Assert.Contains("다르다", (await ConnectAsync()).Failure!.Message);

        File.WriteAllText(knownHosts, $"# 사용자가 넣은 지문\n127.0.0.1:{server.Port} {server.Fingerprint!.ToLowerInvariant()}\n");
        Assert.True((await ConnectAsync()).IsSuccess);
    }
}
