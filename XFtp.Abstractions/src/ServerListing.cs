using System.Text;

namespace XFtp.Abstractions;

/// <summary>
/// Raw keeps the undecoded bytes beside Decoded, so a parser can still reach the original line
/// whatever the Encoding produced.
/// </summary>
public readonly record struct ListingLine(ReadOnlyMemory<byte> Raw, string Decoded);

public sealed record ListingContext(RemotePath Directory, DateTimeOffset NowUtc, Encoding Encoding);

// 목록 파서가 한 줄을 처리한 결과
public enum ListingOutcomeKind
{
    /// <summary>엔트리 줄이다.</summary>
    Entry,
    /// <summary>엔트리가 아닌 줄: 합계·안내 등.</summary>
    NotAnEntry,
    /// <summary>이 줄은 이 형식이 아니다: 실패를 누적만 하고 다음 형식으로 넘긴다.
    /// Different from Rejected: this outcome tells the caller to try another dialect's parser for
    /// the line.</summary>
    NotThisDialect,
    /// <summary>형식은 맞지만 줄을 해석하지 못한 거부다: 다음 형식을 돌리지 않고 이 사유로 목록을 실패시킨다.</summary>
    Rejected
}

/// <summary>
/// Built only through the four factories: Entry carries only an entry, NotAnEntry only a note, and
/// the other two only a failure.
/// </summary>
public readonly record struct ListingOutcome
{
    public ListingOutcomeKind Kind { get; }
    public RemoteEntry? EntryOrNull { get; }
    public Failure? Failure { get; }
    public string? Note { get; }

    private ListingOutcome(ListingOutcomeKind kind, RemoteEntry? entry, Failure? failure, string? note) =>
        (Kind, EntryOrNull, Failure, Note) = (kind, entry, failure, note);

    public static ListingOutcome Entry(RemoteEntry entry) =>
        new(ListingOutcomeKind.Entry, entry, null, null);

    public static ListingOutcome NotAnEntry(string note) =>
        new(ListingOutcomeKind.NotAnEntry, null, null, note);

    /// <summary>
    /// Callers must keep trying the next dialect here; Rejected instead stops and fails the whole
    /// listing.
    /// </summary>
    public static ListingOutcome NotThisDialect(Failure failure) =>
        new(ListingOutcomeKind.NotThisDialect, null, failure, null);

    public static ListingOutcome Rejected(Failure failure) =>
        new(ListingOutcomeKind.Rejected, null, failure, null);
}
