using XFtp.Abstractions;
using XFtp.Core.Filters;

namespace XFtp.Core.Transfer;

/// <summary>전송 계획을 만들 때 정하는 옵션. 필터·상한·덮어쓰기·검증이 여기 모인다.</summary>
public sealed record PlanOptions
{
    /// <summary>이름 필터. 기본은 전부 통과(<see cref="NameFilter.PassAll"/>).</summary>
    public NameFilter Filter { get; init; } = NameFilter.PassAll;

    /// <summary>하강 최대 깊이. 무한 재귀·심볼릭 루프를 막는다.</summary>
    public int MaxDepth { get; init; } = 64;

    /// <summary>열거 상한 (항목 수). 거대한 트리를 만났을 때 메모리를 잡아먹지 않게.</summary>
    public int MaxFiles { get; init; } = 200000;

    /// <summary>심볼릭 링크를 따라갈지. 기본은 따라가지 않음 (루프 위험).</summary>
    public bool FollowSymlinks { get; init; }

    /// <summary>기본 덮어쓰기 규칙. 기본은 이어받기(<see cref="OverwriteRule.Resume"/>).</summary>
    public OverwriteRule Overwrite { get; init; } = OverwriteRule.Resume;

    /// <summary>전송 후 무결성 검증 체크섬 선호.</summary>
    public ChecksumAlgorithms VerifyWith { get; init; }

    /// <summary>전송 후 타임스탬프 보존 여부.</summary>
    public bool PreserveTimestamp { get; init; } = true;
}
