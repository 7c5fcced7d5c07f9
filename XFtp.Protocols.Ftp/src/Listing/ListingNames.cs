/*
 * Builds a child RemotePath for a listed name under the context directory. If the raw line bytes
 * from the name offset differ from the name re-encoded with the context encoding, it also builds a
 * byte path from the directory bytes, a '/', and those server bytes. TryCombine receives both the
 * text name and that byte path, which is empty when the name round-trips.
 */
using System.Text;
using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>
/// 방언이 읽어 낸 이름을 경로로 만든다.
///
/// 디코딩된 이름을 다시 인코딩해 줄의 바이트와 같지 않으면, 서버가 보낸 바이트를 경로에 함께 담는다.
/// </summary>
internal static class ListingNames
{
    public static Result<RemotePath> ToPath(in ListingLine line, int nameCharIndex, string name, ListingContext context)
    {
        if (string.IsNullOrEmpty(name)) return Result<RemotePath>.Fail(FailureKind.Protocol, "이름이 비어 있다", line.Decoded);
        // "." and ".." are refused before any byte work.
        if (name is "." or "..") return Result<RemotePath>.Fail(FailureKind.Protocol, "상대 구간은 항목이 아니다", line.Decoded);

        var raw = ExtractRawName(line, nameCharIndex, name, context.Encoding);
        var fullPath = raw.IsEmpty ? ReadOnlyMemory<byte>.Empty : ComposeFullPath(context.Directory, raw.Span, context.Encoding);
        if (!context.Directory.TryCombine(name, fullPath, out var combined, out var why))
            return Result<RemotePath>.Fail(FailureKind.Protocol, why, line.Decoded);

        return Result<RemotePath>.Ok(combined);
    }

    /// <summary>줄의 바이트에서 이름 자리부터의 꼬리를 뽑는다 — 다시 인코딩한 이름과 같으면 필요 없으므로 비운다.</summary>
    private static ReadOnlyMemory<byte> ExtractRawName(in ListingLine line, int nameCharIndex, string name, Encoding encoding)
    {
        // No raw bytes, or an offset beyond them, means the name cannot be located in the raw
        // line, so only the text name is used.
        if (line.Raw.IsEmpty || nameCharIndex < 0 || nameCharIndex > line.Raw.Length) return ReadOnlyMemory<byte>.Empty;

        var tail = line.Raw.Slice(nameCharIndex);
        return tail.Span.SequenceEqual(encoding.GetBytes(name)) ? ReadOnlyMemory<byte>.Empty : tail;
    }

    /// <summary>디렉터리 바이트와 이름 바이트를 '/' 로 이어 붙인다.</summary>
    private static ReadOnlyMemory<byte> ComposeFullPath(RemotePath directory, ReadOnlySpan<byte> rawName, Encoding encoding)
    {
        ReadOnlySpan<byte> dir = directory.RawBytes.IsEmpty ? encoding.GetBytes(directory.Value) : directory.RawBytes.Span;
        var isRoot = dir.Length == 1 && dir[0] == 0x2f;

        var prefixLength = isRoot ? 0 : 1;
        // Directory "/pub" and a 3-byte name give 4 + 1 + 3 = 8 bytes, "/pub/" then the name. Root
        // "/" gives 1 + 0 + 3 = 4, so root never gets a doubled slash.
        var buffer = new byte[(isRoot ? 1 : dir.Length) + prefixLength + rawName.Length];

        var at = 0;
        if (isRoot)
        {
            buffer[at++] = 0x2f;
        }
        else
        {
            dir.CopyTo(buffer);
            at += dir.Length;
            buffer[at++] = 0x2f;
        }
        rawName.CopyTo(buffer.AsSpan(at));
        return buffer;
    }
}
