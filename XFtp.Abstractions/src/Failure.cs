/*
 * Describes a backend failure as a value with its kind, message, optional server response and
 * cause, and derives its flags from the kind alone.
 */
namespace XFtp.Abstractions;

/// <summary>백엔드가 낸 실패. 예외가 아니라 값이다 — 실패는 수집되고 합쳐진다.</summary>
public sealed record Failure(FailureKind Kind, string Message, string? ServerResponse = null, Exception? Cause = null)
{
    public bool IsTransient => Kind == FailureKind.Transient;

    /// <summary>
    /// Only Security and Rejected ask for a user decision; every other kind, Transient included,
    /// gives false.
    /// </summary>
    public bool NeedsUserDecision => Kind is FailureKind.Security or FailureKind.Rejected;

    public override string ToString() =>
        ServerResponse is null ? $"{Kind}: {Message}" : $"{Kind}: {Message} [{ServerResponse}]";
}

// 실패 분류
public enum FailureKind
{
    NotFound,
    AccessDenied,
    AlreadyExists,
    Unsupported,
    Transient,
    Security,
    Protocol,
    Local,
    Rejected,
    Cancelled
}
