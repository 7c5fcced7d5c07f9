using System.Net.Sockets;

namespace XFtp.Tests;

/// <summary>The stand-in report server from stubs/ReportServer, started in-process on a free loopback port.</summary>
public sealed class ReportStandIn : IAsyncDisposable
{
    public const string ProductKey = "test-product-key";

    readonly Microsoft.AspNetCore.Builder.WebApplication _app;

    ReportStandIn(Microsoft.AspNetCore.Builder.WebApplication app, string store, int port)
    {
        _app = app;
        Store = store;
        Port = port;
    }

    public string Store { get; }
    public int Port { get; }

    public static async Task<ReportStandIn> StartAsync()
    {
        var store = Directory.CreateTempSubdirectory("xftp-reports-").FullName;
        var app = ReportServer.Build(0, ProductKey, store);
        await app.StartAsync();
        return new ReportStandIn(app, store, new Uri(app.Urls.First()).Port);
    }

    /// <summary>Whatever host a request names, the connection goes to the stand-in on 127.0.0.1.</summary>
    public HttpClient CreateClient() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (_, ct) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            await socket.ConnectAsync("127.0.0.1", Port, ct);
            return new NetworkStream(socket, ownsSocket: true);
        },
        SslOptions = { RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate?.Subject == "CN=localhost" },
    });

    /// <summary>The folders of the reports received so far.</summary>
    public string[] Reports => Directory.GetDirectories(Store);

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        Directory.Delete(Store, recursive: true);
    }
}
