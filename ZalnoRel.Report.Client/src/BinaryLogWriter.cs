using System.IO.Compression;
using System.Text;

namespace ZalnoRel.Report.Client;

/// <summary>
/// The binary log ReportClient uploads: the six bytes "XLOGB\x01", then a deflate stream of records
/// (UTC ticks, level, event id, category, message, exception type and message). Flush ends a
/// deflate block, so another reader that opens the file with FileShare.ReadWrite can decode every
/// record written so far.
/// </summary>
public sealed class BinaryLogWriter : IDisposable
{
    internal static ReadOnlySpan<byte> Header => "XLOGB\u0001"u8;

    private readonly Lock _gate = new();
    private readonly FileStream _file;
    private readonly DeflateStream _deflate;
    private readonly BinaryWriter _records;

    public BinaryLogWriter(string path, CompressionLevel compressionLevel)
    {
        _file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
        _file.Write(Header);
        _deflate = new DeflateStream(_file, compressionLevel, leaveOpen: true);
        _records = new BinaryWriter(_deflate, Encoding.UTF8, leaveOpen: true);
    }

    public void Write(BinaryLogLevel level, int eventId, string category, string message, Exception? exception)
    {
        using var scope = _gate.EnterScope();
        _records.Write(DateTime.UtcNow.Ticks);
        _records.Write((byte)level);
        _records.Write(eventId);
        _records.Write(category);
        _records.Write(message);
        _records.Write(exception?.GetType().FullName ?? string.Empty);
        _records.Write(exception?.Message ?? string.Empty);
    }

    public void Flush()
    {
        using var scope = _gate.EnterScope();
        _records.Flush();
        _deflate.Flush();
        _file.Flush(flushToDisk: false);
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        _records.Dispose();
        _deflate.Dispose();
        _file.Dispose();
    }
}

/// <summary>A one-record binary log left for the next run, written where a crash can still reach.</summary>
public static class CriticalLogFile
{
    /// <summary>Writes the record at path, replacing an older file; never throws.</summary>
    public static bool TryWrite(string path, string reason, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var writer = new BinaryLogWriter(path, CompressionLevel.Fastest);
            writer.Write(BinaryLogLevel.Critical, 0, "Critical", reason, exception);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
