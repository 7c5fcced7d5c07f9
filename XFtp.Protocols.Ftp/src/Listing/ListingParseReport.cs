using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>여러 줄을 파싱한 결과. 읽지 못한 줄을 숨기지 않는다.</summary>
public sealed record ListingParseReport(
    string? Dialect,
    IReadOnlyList<RemoteEntry> Entries,
    IReadOnlyList<Failure> Unparsed,
    int NonEntryLines)
{
    /// <summary>
    /// Unparsed lines stay visible so callers can tell a partial listing from a complete one.
    /// </summary>
    public bool HasUnparsedLines => Unparsed.Count > 0;
}
