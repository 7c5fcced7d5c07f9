/*
 * Holds one FTP reply as its numeric code plus the raw bytes of each line, with line terminators
 * already removed. The constructor decodes those bytes once with Latin-1 into Text, which ToString
 * also returns. Decode can rebuild the text in any other encoding, joining lines with '\n'. Is*
 * properties classify by code range.
 */
using System.Text;

namespace XFtp.Protocols.Ftp.Control;

/// 한 줄 또는 멀티라인 FTP 응답.
///
/// 멀티라인 응답 원문:
///   211-Features:
///    SIZE
///    MDTM
///   211 End
public sealed class FtpReply
{
    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so the default decode cannot fail and keeps
    /// every byte.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    public FtpReply(int code, IReadOnlyList<ReadOnlyMemory<byte>> rawLines)
    {
        Code = code;
        RawLines = rawLines;
        Text = Decode(Latin1);
    }

    public int Code { get; }
    public IReadOnlyList<ReadOnlyMemory<byte>> RawLines { get; }
    public string Text { get; }

    /// <summary>
    /// A 1xx code makes all three properties false.
    /// </summary>
    public bool IsPositive => Code is >= 200 and < 400;
    public bool IsTransient => Code is >= 400 and < 500;
    public bool IsPermanent => Code >= 500;

    public string Decode(Encoding encoding)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < RawLines.Count; i++)
        {
            if (i > 0)
            {
                sb.Append('\n');
            }
            sb.Append(encoding.GetString(RawLines[i].Span));
        }
        return sb.ToString();
    }

    /// 213 123456 → "123456" — 마지막 줄에서 코드와 구분자 뒤의 인자.
    public string LastLineArgument(Encoding encoding)
    {
        if (RawLines.Count == 0)
        {
            return string.Empty;
        }

        var last = encoding.GetString(RawLines[^1].Span);
        return last.Length <= 4 ? string.Empty : last[4..];
    }

    public override string ToString() => Text;
}
