/*
 * Uploads a user report to the service as a multipart POST and returns the server's receipt. The
 * constructor validates the options, uses the caller's HttpClient or creates its own, and loads or
 * creates an install id saved on disk. SendAsync checks its input and opens the log through
 * OpenUploadLogAsync. A .xlogb binary log is streamed unchanged once its header matches; any other
 * file is gzip-compressed into memory. It then adds the identity and feedback fields and an
 * optional product-key header. A non-success status throws with the response body.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace ZalnoRel.Report.Client;

public sealed class ReportClient : IDisposable
{
    private readonly ReportClientOptions _options;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose never closes an HttpClient
    /// supplied by the caller.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly string _installId;

    public ReportClient(ReportClientOptions options, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        Validate(options);

        _options = options;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        _ownsHttpClient = httpClient is null;
        // The install id is resolved once per client, so any file-system error surfaces from the
        // constructor rather than from SendAsync.
        _installId = LoadOrCreateInstallId(options);
    }

    public async Task<ReportResult> SendAsync(
        string? feedback = null,
        string? logFilePath = null,
        CancellationToken cancellationToken = default,
        ReportRequestType requestType = ReportRequestType.Auto)
    {
        // At least one input is required; whitespace-only text counts as missing.
        if (string.IsNullOrWhiteSpace(feedback) && string.IsNullOrWhiteSpace(logFilePath))
        {
            throw new ArgumentException("의견 또는 로그 파일 중 하나는 필요합니다.");
        }

        // The length is checked before trimming. A null feedback skips the check because the
        // lifted comparison yields false.
        if (feedback?.Length > 10_000)
        {
            throw new ArgumentOutOfRangeException(nameof(feedback), "의견은 10,000자 이하여야 합니다.");
        }

        // A null or blank path yields no extension here, so it is treated as a non-binary log, and
        // OpenUploadLogAsync then returns null.
        var isBinaryLog = string.Equals(Path.GetExtension(logFilePath), ".xlogb", StringComparison.OrdinalIgnoreCase);
        // The stream stays open until the request has been sent and the response read, and it is
        // disposed when the method ends.
        await using var log = await OpenUploadLogAsync(logFilePath, isBinaryLog, cancellationToken);

        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(_options.Product), "product");
        form.Add(new StringContent(_options.Version), "version");
        // The fingerprint is recomputed on every send, so a change in network interfaces changes
        // the value sent.
        form.Add(new StringContent(InstanceIdentity.CreateDeviceFingerprint()), "instanceId");
        form.Add(new StringContent(_installId), "installId");
        if (!string.IsNullOrWhiteSpace(feedback))
        {
            form.Add(new StringContent(feedback.Trim()), "feedback");
        }
        // Auto leaves the field out entirely, which is why ToWireValue never receives Auto from
        // here.
        if (requestType != ReportRequestType.Auto)
        {
            form.Add(new StringContent(ToWireValue(requestType)), "requestType");
        }

        if (log is not null)
        {
            var content = new StreamContent(log);
            content.Headers.ContentType = new MediaTypeHeaderValue(isBinaryLog ? "application/vnd.zalnorel.xlog" : "application/gzip");
            // The path is non-null here because a log stream exists only for a non-blank path; for
            // example, app.txt is uploaded as app.txt.gz.
            var fileName = Path.GetFileName(logFilePath!);
            var uploadName = isBinaryLog ? fileName : fileName + ".gz";
            form.Add(content, "log", uploadName);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_options.Endpoint, "v1/reports"));
        request.Content = form;
        if (!string.IsNullOrWhiteSpace(_options.ProductKey))
        {
            request.Headers.Add("X-ZalnoRel-Product-Key", _options.ProductKey);
        }

        // The call returns once the headers arrive, and the body is read separately below.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        var error = response.IsSuccessStatusCode ? null : await response.Content.ReadAsStringAsync(cancellationToken);
        if (error is not null)
        {
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {error}", null, response.StatusCode);
        }
        // A literal JSON null body deserializes to null and is rejected rather than returned.
        var receipt = await response.Content.ReadFromJsonAsync<Receipt>(cancellationToken)
                      ?? throw new InvalidDataException("서버 응답이 비어 있습니다.");

        return new ReportResult(receipt.ReportId, receipt.ReceivedAt);
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// Returns null for a blank path. The size limit applies to the file on disk, before any
    /// compression.
    /// </summary>
    private async Task<Stream?> OpenUploadLogAsync(string? path, bool isBinaryLog, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        var file = new FileInfo(path);
        if (!file.Exists)
        {
            throw new FileNotFoundException("로그 파일을 찾을 수 없습니다.", path);
        }

        if (file.Length > _options.MaximumLogBytes)
        {
            throw new InvalidOperationException($"로그 파일은 {_options.MaximumLogBytes:N0}바이트 이하여야 합니다.");
        }

        if (isBinaryLog)
        {
            // FileShare.ReadWrite lets the log be opened while another writer still holds it.
            var raw = new FileStream(
                file.FullName,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var header = new byte[BinaryLogWriter.Header.Length];
            int read;
            try
            {
                // A single read can return fewer bytes than requested, and a short read is
                // rejected below as not a valid binary log.
                read = await raw.ReadAsync(header, cancellationToken);
            }
            catch
            {
                // The stream must be disposed here because the caller never receives it on
                // failure.
                await raw.DisposeAsync();
                throw;
            }
            // Rewinding lets the upload include the header bytes that were just checked.
            raw.Position = 0;
            if (read != header.Length || !header.AsSpan().SequenceEqual(BinaryLogWriter.Header))
            {
                await raw.DisposeAsync();
                throw new InvalidDataException("올바른 zalnoRel 바이너리 로그가 아닙니다.");
            }
            return raw;
        }

        var output = new MemoryStream();
        // leaveOpen keeps output usable after the GZipStream is disposed, and disposing it writes
        // the gzip footer before the stream is rewound.
        await using (var gzip = new GZipStream(output, CompressionLevel.Fastest, leaveOpen: true))
        await using (var input = file.OpenRead())
        {
            await input.CopyToAsync(gzip, cancellationToken);
        }

        output.Position = 0;
        return output;
    }

    private static string LoadOrCreateInstallId(ReportClientOptions options)
    {
        // By default this is LocalApplicationData/zalnoRel/Report/<Product>, so each product keeps
        // its own id.
        var directory = options.StateDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "zalnoRel",
            "Report",
            options.Product);
        Directory.CreateDirectory(directory);

        var path = Path.Combine(directory, "install.id");
        if (File.Exists(path))
        {
            // The stored id is trimmed, so surrounding whitespace or a trailing newline in the
            // file is ignored.
            return File.ReadAllText(path).Trim();
        }

        // The "N" format produces 32 hex digits without hyphens.
        var identifier = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, identifier);
        return identifier;
    }

    private static void Validate(ReportClientOptions options)
    {
        // Only absolute HTTPS endpoints are accepted; a relative URI or an http scheme throws.
        if (!options.Endpoint.IsAbsoluteUri || options.Endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Endpoint는 HTTPS 절대 주소여야 합니다.", nameof(options));
        }
        if (string.IsNullOrWhiteSpace(options.Product))
        {
            throw new ArgumentException("Product가 필요합니다.");
        }
        if (string.IsNullOrWhiteSpace(options.Version))
        {
            throw new ArgumentException("Version이 필요합니다.");
        }
    }

    /// <summary>
    /// Maps each explicit request type to its form value; Auto and undefined values throw.
    /// </summary>
    private static string ToWireValue(ReportRequestType value) => value switch
    {
        ReportRequestType.CriticalLog => "critical_log",
        ReportRequestType.Log => "log",
        ReportRequestType.Feature => "feature",
        ReportRequestType.Feedback => "feedback",
        _ => throw new ArgumentOutOfRangeException(nameof(value))
    };

    /// <summary>
    /// Binds the JSON fields reportId and receivedAt from the success response.
    /// </summary>
    private sealed record Receipt(
        [property: JsonPropertyName("reportId")] string ReportId,
        [property: JsonPropertyName("receivedAt")] DateTimeOffset ReceivedAt);
}
