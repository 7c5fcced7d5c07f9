// Stand-in for the report server that ZalnoRel.Report.Client posts to, which cannot be had here.
// It serves HTTPS on 127.0.0.1 with a self-signed certificate it makes when it starts, accepts the
// one product key given on its command line (any other key: 401), keeps each report (its fields
// and its log file) in a folder of its own under a new id, and answers with that id and the time
// it received it. Usage: dotnet run --project stubs/ReportServer -- PORT PRODUCT_KEY [STORE_DIR]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var store = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "xftp-reports");
var server = ReportServer.Build(int.Parse(args[0]), args[1], store);
await server.RunAsync();

public static class ReportServer
{
    static readonly string[] Fields = ["product", "version", "instanceId", "installId", "feedback", "requestType"];

    /// <summary>Port 0 takes a free port; read it from the started app's Urls.</summary>
    public static WebApplication Build(int port, string productKey, string storeDirectory)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(CreateCertificate())));
        var app = builder.Build();
        // The client posts to {Endpoint}v1/reports, whatever path its endpoint has.
        app.MapPost("/{**path}", async (HttpRequest request, string path) =>
        {
            if (!path.EndsWith("v1/reports", StringComparison.Ordinal)) return Results.NotFound();
            if (request.Headers["X-ZalnoRel-Product-Key"] != productKey) return Results.Unauthorized();
            var form = await request.ReadFormAsync();
            var id = Guid.NewGuid().ToString("N");
            var folder = Directory.CreateDirectory(Path.Combine(storeDirectory, id)).FullName;
            var fields = Fields.Where(name => form.ContainsKey(name)).ToDictionary(name => name, name => form[name].ToString());
            await File.WriteAllTextAsync(Path.Combine(folder, "fields.json"), JsonSerializer.Serialize(fields));
            if (form.Files.GetFile("log") is { } log)
            {
                await using var saved = File.Create(Path.Combine(folder, Path.GetFileName(log.FileName)));
                await log.CopyToAsync(saved);
            }
            return Results.Json(new { reportId = id, receivedAt = DateTimeOffset.UtcNow });
        });
        return app;
    }

    static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
