namespace XFtp.Core.Sync;

using System.Globalization;
using XFtp.Abstractions;

/// <summary>
/// 로컬 트리와 원격 트리를 대조해 각 이름의 판정을 만든다. <para>
/// 판정 규칙은 한 곳에 모여 있다. UI 는 이 결과를 그대로 보여 주기만 하면 '이유를 보여 주는'
/// 화면이 된다.
/// </para> <para>
/// 서버 정밀도가 분 단위일 수 있으므로 같다고 보는 오차를 넓히고(<see cref="ComparisonOptions.TimeTolerance"/>),
/// 시간대를 모르면 방향을 단정하지 않는다.
/// </para>
/// </summary>
public sealed class ComparisonEngine
{
    private readonly ComparisonOptions _options;

    public ComparisonEngine(ComparisonOptions? options = null)
    {
        _options = options ?? new ComparisonOptions();
    }

    /// <summary>로컬과 원격을 이름 단위로 대조한 행들을 만든다. 한쪽에만 있어도 행을 만든다.</summary>
    public IReadOnlyList<ComparisonRow> Compare(
        IReadOnlyList<LocalEntry> local, IReadOnlyList<RemoteEntry> remote)
    {
        var comparer = _options.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
        var localByName = new Dictionary<string, LocalEntry>(comparer);
        var remoteByName = new Dictionary<string, RemoteEntry>(comparer);
        // With case sensitivity on, names differing only in case become separate rows and are
        // flagged here, since a case-insensitive target would merge them into one file.
        var localCollisions = FindCaseCollisions(local, static e => e.Name);
        var remoteCollisions = FindCaseCollisions(remote, static e => e.Path.Name);
        // A duplicate name (under the chosen comparer) keeps the last entry for lookup, while the
        // row loop below keeps the first; rows for duplicates use that first local entry against
        // the last remote one.
        foreach (var entry in local) { localByName[entry.Name] = entry; }
        foreach (var entry in remote) { remoteByName[entry.Path.Name] = entry; }

        var rows = new List<ComparisonRow>();
        var seen = new HashSet<string>(comparer);

        // 로컬이 기준이다. 로컬에 있는 이름을 먼저 돌고, 남은 원격 전용 이름을 뒤에 붙인다.
        foreach (var entry in local)
        {
            if (!seen.Add(entry.Name)) { continue; } // 이미 본 이름의 중복은 건너뛴다
            remoteByName.TryGetValue(entry.Name, out var counterpart);
            rows.Add(Judge(entry.Name, entry, counterpart, localCollisions, remoteCollisions));
        }
        foreach (var entry in remote)
        {
            // Names already matched from the local side are skipped, so each name yields exactly
            // one row, with local order first and remote-only names after.
            if (!seen.Add(entry.Path.Name)) { continue; }
            rows.Add(Judge(entry.Path.Name, null, entry, localCollisions, remoteCollisions));
        }
        return rows;
    }

    private ComparisonRow Judge(
        string name, LocalEntry? local, RemoteEntry? remote,
        HashSet<string> localCollisions, HashSet<string> remoteCollisions)
    {
        // The collision sets compare ignoring case, so a row is flagged when any spelling of its
        // name collides on either side.
        var collision = localCollisions.Contains(name) || remoteCollisions.Contains(name);
        ComparisonRow Row(ComparisonVerdict verdict, string reason) => new()
        {
            Name = name, Local = local, Remote = remote, Verdict = verdict, Reason = reason, CaseCollision = collision,
        };

        if (local is null) { return Row(ComparisonVerdict.RemoteOnly, "로컬에 없다"); }
        if (remote is null) { return Row(ComparisonVerdict.LocalOnly, "원격에 없다"); }

        var remoteIsDirectory = remote.Kind == EntryKind.Directory;
        if (local.IsDirectory != remoteIsDirectory)
        {
            return Row(
                ComparisonVerdict.TypeConflict,
                $"한쪽은 {(local.IsDirectory ? "디렉터리" : "파일")}, 다른 쪽은 {(remoteIsDirectory ? "디렉터리" : "파일")}");
        }
        // Two directories always count as Same; their contents are not compared here.
        if (local.IsDirectory) { return Row(ComparisonVerdict.Same, "양쪽 다 디렉터리"); }

        return JudgeFile(local, remote, Row);
    }

    private ComparisonRow JudgeFile(
        LocalEntry local, RemoteEntry remote, Func<ComparisonVerdict, string, ComparisonRow> row)
    {
        // A missing remote size makes the file undecidable even in size-only mode, because no
        // check below can run without it.
        if (remote.Size is not { } remoteSize) { return row(ComparisonVerdict.DiffersUndecidable, "서버가 크기를 알려 주지 않아 비교할 수 없다"); }
        var sizeMatches = local.Size == remoteSize;

        if (_options.SizeOnly)
        {
            return sizeMatches
                ? row(ComparisonVerdict.Same, $"크기가 같다({remoteSize}바이트), 시각은 보지 않음")
                : row(ComparisonVerdict.DiffersUndecidable, string.Create(CultureInfo.InvariantCulture, $"크기가 다르다(로컬 {local.Size}, 원격 {remoteSize}), 시각은 보지 않음"));
        }

        // 원격이 시각을 주지 않으면 크기만으로 판단한다.
        if (remote.ModifiedUtc is not { } remoteModifiedUtcRaw || remote.ModifiedPrecision == TimestampPrecision.Unknown)
        {
            return sizeMatches
                ? row(ComparisonVerdict.Same, $"크기가 같고({remoteSize}바이트) 서버가 시각을 알려 주지 않는다")
                : row(ComparisonVerdict.DiffersUndecidable, string.Create(CultureInfo.InvariantCulture, $"크기가 다르지만(로컬 {local.Size}, 원격 {remoteSize}) 서버가 시각을 알려 주지 않아 어느 쪽이 새것인지 모른다"));
        }
        // 서버 시간대 오프셋이 정해져 있으면 시간대를 모르는 원격 시각만 그만큼 보정한다.
        var remoteModifiedUtc = _options.ServerTimeZoneOffset is { } serverOffset && !remote.ModifiedTimeZoneKnown
            ? remoteModifiedUtcRaw - serverOffset
            : remoteModifiedUtcRaw;

        // Example: a 2 s base tolerance on a minute-precision server gives 62 s, so local 10:00:59
        // against remote 10:00:00 still counts as agreeing.
        var tolerance = ToleranceFor(remote, out var note);
        var difference = local.ModifiedUtc - remoteModifiedUtc;
        // Comparing absolute seconds makes the tolerance symmetric; the sign of the difference is
        // only used for direction further down.
        var timestampsAgree = Math.Abs(difference.TotalSeconds) <= tolerance.TotalSeconds;

        if (sizeMatches && timestampsAgree)
        {
            return row(
                ComparisonVerdict.Same,
                $"크기가 같고({remoteSize}바이트) 시각 차이가 허용 오차 안({tolerance.TotalSeconds:F0}초){note}");
        }

        // 서버 시간대를 모르면 어느 쪽이 새것인지 방향을 말하지 않는다.
        if (!remote.ModifiedTimeZoneKnown && _options.ServerTimeZoneOffset is null)
        {
            return row(
                ComparisonVerdict.DiffersUndecidable,
                sizeMatches
                    ? "크기는 같지만 서버 시간대를 몰라 어느 쪽이 새것인지 정할 수 없다" + note
                    : string.Create(CultureInfo.InvariantCulture, $"크기가 다르고(로컬 {local.Size}, 원격 {remote.Size}) 서버 시간대를 몰라 방향을 정할 수 없다"));
        }

        // Times agree but sizes differ, so neither side can be called newer.
        if (timestampsAgree)
        {
            return row(ComparisonVerdict.DiffersUndecidable,
                string.Create(CultureInfo.InvariantCulture, $"시각은 같은데 크기가 다르다(로컬 {local.Size}, 원격 {remote.Size}) — 한쪽이 손상됐을 수 있다"));
        }
        // A positive difference means the local time is later; an exact zero cannot reach here
        // because it would fall within tolerance.
        return difference > TimeSpan.Zero
            ? row(ComparisonVerdict.LocalNewer, $"로컬이 {difference.TotalSeconds:F0}초 새것이다")
            : row(ComparisonVerdict.RemoteNewer, $"원격이 {(-difference).TotalSeconds:F0}초 새것이다");
    }

    /// <summary>
    /// 이 비교에서 같다고 볼 시각 오차와 보고서에 덧붙일 설명.
    /// </summary>
    private TimeSpan ToleranceFor(RemoteEntry remote, out string note)
    {
        var tolerance = _options.TimeTolerance;
        note = string.Empty;

        // 원격 시각이 분 단위면 그 오차만큼 '같다' 기준을 넓히고 보고서에 이유를 남긴다.
        if (remote.ModifiedPrecision == TimestampPrecision.Minute)
        {
            // A minute-precision stamp can sit up to 60 s away from the real time, so that much is
            // added on top of the configured tolerance.
            tolerance += TimeSpan.FromSeconds(60);
            note = ", 서버 시각이 분 단위";
        }
        if (!remote.ModifiedTimeZoneKnown && _options.ServerTimeZoneOffset is null)
        {
            note += ", 서버 시간대 모름";
        }
        return tolerance;
    }

    /// <summary>같은 폴더 안에서 대소문자만 다른 이름이 둘 이상인 이름을 모은다.</summary>
    private HashSet<string> FindCaseCollisions<T>(IReadOnlyList<T> entries, Func<T, string> nameOf)
    {
        var collisions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // With case-insensitive matching these names already merge into one row, so an empty set
        // is returned.
        if (!_options.CaseSensitive) { return collisions; } // 대소문자를 가리지 않으면 애초에 충돌이 없다
        var firstSpelling = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in entries)
        {
            var name = nameOf(entry);
            if (firstSpelling.TryGetValue(name, out var first))
            {
                // Exact repeats of the same spelling are not counted as collisions; only a
                // different spelling marks both the first spelling and the new one.
                if (!string.Equals(first, name, StringComparison.Ordinal))
                {
                    collisions.Add(first);
                    collisions.Add(name);
                }
            }
            else
            {
                firstSpelling[name] = name;
            }
        }
        return collisions;
    }
}
