using XFtp.Abstractions;
using XFtp.App.Services;
using XFtp.App.ViewModels;
using XFtp.Core.Security;
using XFtp.Core.Sites;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Tests.Core;

/// <summary>FTPS through TofuCertificateTrust: the fingerprint put in known_hosts by hand, or approved when first seen.</summary>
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

    [Fact]
    public async Task A_first_seen_certificate_is_asked_about_and_remembered_only_on_yes()
    {
        using var server = FtpServer.Start(FtpTlsMode.Explicit);
        var dir = Directory.CreateTempSubdirectory("xftp-trust-").FullName;
        var knownHosts = Path.Combine(dir, "known_hosts");
        var site = new SiteProfile
        {
            Id = "tls", Name = "tls", Host = "127.0.0.1", Port = server.Port, Protocol = SiteProtocol.FtpsExplicit, User = FtpServer.User,
        };
        var asked = new List<string>();
        async Task<bool> ConnectsAsync(bool answer)
        {
            var shell = new ShellViewModel(new SiteStore(Path.Combine(dir, "sites.json")),
                new DpapiCredentialStore(Path.Combine(dir, "credentials")), new TofuCertificateTrust(knownHosts))
            {
                Confirm = (_, message) => { asked.Add(message); return Task.FromResult(answer); },
            };
            await shell.ConnectAsync(site, FtpServer.Password, default);
            var connected = shell.IsConnected;
            await shell.DisconnectAsync();
            return connected;
        }

        Assert.False(await ConnectsAsync(answer: false));
        Assert.False(File.Exists(knownHosts));
        Assert.True(await ConnectsAsync(answer: true));
        Assert.Contains(server.Fingerprint!, File.ReadAllText(knownHosts));
        Assert.Equal(2, asked.Count);
        Assert.All(asked, message => Assert.Contains($"127.0.0.1:{server.Port}", message));
        Assert.All(asked, message => Assert.Contains(server.Fingerprint!, message));

        Assert.True(await ConnectsAsync(answer: false));
        Assert.Equal(2, asked.Count);
        Directory.Delete(dir, recursive: true);
    }
}
