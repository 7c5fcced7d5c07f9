using XFtp.Abstractions;

namespace XFtp.Protocols.Ftp.Listing;

/// <summary>
/// 해석기를 우선순위 순서대로 돌려 <strong>목록마다 방언을 정한다</strong>.
///
/// <para>
/// 손대는 점은 두 가지다. 첫째, 처음으로 줄을 맡은 해석기의 방언 이름을
/// <see cref="ListingParseReport.Dialect"/> 에 올린다. MLSD 가 한 줄도 못 풀고
/// UNIX 가 풀었다면 표시는 <c>unix</c> 다.
/// </para>
/// <para>
/// 둘째, 방언은 <strong>한 목록 안에서 한 번만</strong> 정한다. 한 번 맞은 해석기를
/// 나머지 줄에 먼저 시험하되, 그 해석기가 자기 방언의 줄이 아니라고 할 때만
/// 다른 해석기로 넘어간다.
/// </para>
/// </summary>
public sealed class ListingParserRegistry
{
    private readonly IReadOnlyList<IListingParser> _parsers;

    public ListingParserRegistry() : this(new IListingParser[]
    {
        new MlsdListingParser(),
        new UnixListingParser(),
        new DosListingParser(),
    })
    {
    }

    public ListingParserRegistry(IReadOnlyList<IListingParser> parsers) => _parsers = parsers;

    /// <summary>돌릴 수 있는 방언 표시이름 목록.</summary>
    public IEnumerable<string> Dialects
    {
        get { foreach (IListingParser p in _parsers) yield return p.Dialect; }
    }

    /// <summary>
    /// <para>
    /// 누구도 못 푼 <strong>평범한 줄</strong>은 조용히 지나가는 일이 없다.
    /// 평범한 줄이 아무에게도 풀리지 않았다는 것은 구문 분석기의 공백이다.
    /// </para>
    /// </summary>
    public ListingParseReport ParseAll(IReadOnlyList<ListingLine> lines, ListingContext context)
    {
        List<RemoteEntry> entries = new();
        List<Failure> failures = new();
        int chatter = 0;
        IListingParser? locked = null;

        for (int i = 0; i < lines.Count; i++)
        {
            ListingLine line = lines[i];
            // Blank or whitespace-only lines are skipped before any parser sees them, so they
            // never count as chatter or as failures.
            if (string.IsNullOrWhiteSpace(line.Decoded)) continue;

            // locked is passed by ref so the dialect chosen on one line carries over to every
            // later line of this listing.
            ListingOutcome outcome = Resolve(in line, context, ref locked);
            switch (outcome.Kind)
            {
                case ListingOutcomeKind.Entry:
                    entries.Add(outcome.EntryOrNull!);
                    break;
                case ListingOutcomeKind.NotAnEntry:
                    chatter += 1;
                    break;
                // A line no parser claimed and a line its own dialect rejected both land in
                // failures, so no ordinary line is dropped without a trace.
                case ListingOutcomeKind.NotThisDialect:
                case ListingOutcomeKind.Rejected:
                    failures.Add(outcome.Failure ?? new Failure(FailureKind.Protocol,
                        "해석할 방언이 없다", line.Decoded));
                    break;
                default:
                    // 모르는 결과를 Entry 로 착각하지 않는다.
                    failures.Add(new Failure(FailureKind.Protocol,
                        $"목록 해석 결과 '{outcome.Kind}' 를 다루는 코드가 없다", line.Decoded));
                    break;
            }
        }

        // Dialect is null when no line was ever claimed, including an empty listing or one
        // made only of chatter.
        return new ListingParseReport(
            Dialect: locked?.Dialect,
            Entries: entries,
            Unparsed: failures,
            NonEntryLines: chatter);
    }

    private ListingOutcome Resolve(in ListingLine line, ListingContext context, ref IListingParser? locked)
    {
        Failure? lastRejection = null;

        // The locked parser gets the first try, so a line that several dialects could read stays
        // with the dialect already chosen.
        if (locked is not null)
        {
            ListingOutcome outcome = locked.Parse(line, context);
            if (outcome.Kind != ListingOutcomeKind.NotThisDialect) return outcome;
            lastRejection = outcome.Failure;
        }

        foreach (IListingParser candidate in _parsers)
        {
            // The locked parser already answered NotThisDialect above; asking it again would give
            // the same answer.
            if (ReferenceEquals(candidate, locked)) continue;

            ListingOutcome outcome = candidate.Parse(line, context);
            if (outcome.Kind == ListingOutcomeKind.NotThisDialect)
            {
                // Only the first NotThisDialect reason is kept, so the report shows the locked
                // parser's or the highest-priority parser's complaint.
                lastRejection ??= outcome.Failure;
                continue;
            }

            // 풀었거나, 자기 방언의 줄로 보고 거절했다. 어느 쪽이든 확정한다.
            locked ??= candidate;
            return outcome;
        }

        return ListingOutcome.NotThisDialect(lastRejection ?? new Failure(
            FailureKind.Protocol, "해석할 방언이 없다", line.Decoded));
    }
}
