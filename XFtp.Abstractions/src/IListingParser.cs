namespace XFtp.Abstractions;

// 목록 한 줄을 한 방언으로 파싱하는 파서
public interface IListingParser
{
    string Dialect { get; }

    /// <summary>
    /// The line is passed by readonly reference. One parser handles only its own Dialect.
    /// </summary>
    ListingOutcome Parse(in ListingLine line, ListingContext context);
}
