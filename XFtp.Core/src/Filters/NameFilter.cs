using System.IO.Enumeration;
using XFtp.Abstractions;

namespace XFtp.Core.Filters;

/// <summary>규칙이 이름을 보는 방식.</summary>
public enum FilterKind
{
    /// <summary>이름 전체에 맞추는 와일드카드 패턴(* 와 ?).</summary>
    Name,
    /// <summary>이름에 들어 있는 글자.</summary>
    Contains
}

/// <summary>이름 규칙 하나.</summary>
public sealed record FilterRule(FilterKind Kind, string Pattern)
{
    public bool Matches(string name) => Kind == FilterKind.Contains
        ? name.Contains(Pattern, StringComparison.OrdinalIgnoreCase)
        : FileSystemName.MatchesSimpleExpression(Pattern, name, ignoreCase: true);
}

/// <summary>
/// 목록·계획·검색이 함께 쓰는 이름 필터. 포함 규칙은 파일을 고르고 폴더는 늘 통과시킨다 —
/// 그래야 목록에 폴더가 보이고 계획과 검색이 내려간다. 제외 규칙은 파일과 폴더 모두에 걸린다.
/// 대소문자를 가리지 않는다.
/// </summary>
public sealed class NameFilter
{
    readonly IReadOnlyList<FilterRule> _include;
    readonly IReadOnlyList<FilterRule> _exclude;

    NameFilter(IReadOnlyList<FilterRule> include, IReadOnlyList<FilterRule> exclude)
    {
        _include = include;
        _exclude = exclude;
    }

    /// <summary>모두 통과시키는 필터.</summary>
    public static NameFilter PassAll { get; } = new([], []);

    public static Result<NameFilter> TryCreate(IReadOnlyList<FilterRule> include, IReadOnlyList<FilterRule>? exclude = null)
    {
        exclude ??= [];
        foreach (var rule in include.Concat(exclude))
        {
            if (string.IsNullOrWhiteSpace(rule.Pattern))
                return Result<NameFilter>.Fail(FailureKind.Rejected, "필터 패턴이 비어 있다");
        }
        return Result<NameFilter>.Ok(new NameFilter(include, exclude));
    }

    public bool Allows(string name, bool isDirectory)
    {
        if (_exclude.Any(rule => rule.Matches(name))) return false;
        return isDirectory || _include.Count == 0 || _include.Any(rule => rule.Matches(name));
    }
}
