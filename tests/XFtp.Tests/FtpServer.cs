using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using XFtp.Abstractions;
using XFtp.Protocols.Ftp;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Tests;

/// <summary>Debian's pyftpdlib on a free 127.0.0.1 port, over a temp folder; FTPS with a self-signed certificate.</summary>
public sealed class FtpServer : IDisposable
{
    public const string User = "user";
    public const string Password = "pass";

    // pyftpdlib has no implicit mode: the implicit handler starts TLS before the greeting.
    const string TlsScript = """
        import sys
        from pyftpdlib.authorizers import DummyAuthorizer
        from pyftpdlib.handlers import TLS_FTPHandler
        from pyftpdlib.servers import FTPServer
        port, root, cert, implicit = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4] == "1"
        class Handler(TLS_FTPHandler):
            def handle(self):
                if implicit:
                    self.secure_connection(self.ssl_context)
                super().handle()
        authorizer = DummyAuthorizer()
        authorizer.add_user("user", "pass", root, perm="elradfmwMT")
        Handler.authorizer = authorizer
        Handler.certfile = cert
        Handler.tls_control_required = not implicit
        FTPServer(("127.0.0.1", port), Handler).serve_forever()
        """;

    readonly Process _process;

    FtpServer(Process process, string root, int port, string? fingerprint)
    {
        _process = process;
        Root = root;
        Port = port;
        Fingerprint = fingerprint;
    }

    public string Root { get; }
    public int Port { get; }

    /// <summary>SHA-256 of the certificate, as the transport prints it; null for plain FTP.</summary>
    public string? Fingerprint { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <param name="script">A Python script run instead of plain pyftpdlib, given the port and the folder.</param>
    public static FtpServer Start(FtpTlsMode tls = FtpTlsMode.None, int? port = null, string? root = null, string? script = null)
    {
        root ??= Directory.CreateTempSubdirectory("xftp-ftp-").FullName;
        var chosen = port ?? FreePort();
        var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardError = true, RedirectStandardOutput = true };
        string? fingerprint = null;
        if (script is not null)
        {
            foreach (var arg in new[] { "-c", script, chosen.ToString(), root })
                start.ArgumentList.Add(arg);
        }
        else if (tls == FtpTlsMode.None)
        {
            foreach (var arg in new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", chosen.ToString(), "-d", root, "-u", User, "-P", Password, "-w" })
                start.ArgumentList.Add(arg);
        }
        else
        {
            var pem = Path.Combine(Directory.CreateTempSubdirectory("xftp-cert-").FullName, "server.pem");
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout {pem}.key -out {pem}");
            var cert = File.ReadAllText(pem);
            File.WriteAllText(pem, cert + File.ReadAllText(pem + ".key"));
            fingerprint = Convert.ToHexString(SHA256.HashData(X509Certificate2.CreateFromPem(cert).RawData));
            foreach (var arg in new[] { "-c", TlsScript, chosen.ToString(), root, pem, tls == FtpTlsMode.Implicit ? "1" : "0" })
                start.ArgumentList.Add(arg);
        }
        var process = Process.Start(start)!;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var server = new FtpServer(process, root, chosen, fingerprint);
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, chosen);
                return server;
            }
            catch (SocketException)
            {
                // A free port can be taken again before the server binds it; then pick another.
                if (port is null && process.HasExited) return Start(tls, null, root, script);
                Thread.Sleep(100);
            }
        }
        server.Dispose();
        throw new InvalidOperationException("pyftpdlib did not start");
    }

    static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardError = true })!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
    }

    public FtpConnectionSettings Settings(FtpTlsOptions? tls = null, string password = Password) => new()
    {
        Endpoint = new FtpEndpoint("127.0.0.1", Port, implicitTls: tls?.Mode == FtpTlsMode.Implicit),
        Tls = tls ?? new FtpTlsOptions { Mode = FtpTlsMode.None },
        User = User,
        Password = password,
    };

    public FtpBackendPool Pool(int maxConcurrency = 2, FtpTlsOptions? tls = null, string password = Password)
    {
        var settings = Settings(tls, password);
        return new FtpBackendPool(settings, new SocketFtpTransportFactory(settings.Tls), maxConcurrency, () => NullTimeline.Instance);
    }

    public string PathOf(string relative) => Path.Combine(Root, relative);

    /// <summary>Control connections the server holds open now, read from the kernel's TCP table.</summary>
    public int OpenConnections() => File.ReadLines("/proc/net/tcp").Skip(1)
        .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        .Count(fields => fields[1].EndsWith($":{Port:X4}") && fields[3] == "01");

    /// <summary>Stops the server but keeps the folder, so a later Start can serve it again.</summary>
    public void Stop()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit();
    }

    public void Dispose()
    {
        Stop();
        _process.Dispose();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
