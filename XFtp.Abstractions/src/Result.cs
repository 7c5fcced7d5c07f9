/*
 * Represents outcomes as values. A Result or Result<T> succeeds exactly when its Failure is null,
 * so a default instance counts as success. Ok and Fail are the only ways to build one, and the
 * Fail overload that takes a kind and message builds the Failure itself.
 */
using System.Diagnostics.CodeAnalysis;

namespace XFtp.Abstractions;

// 값이 없는 성공/실패 결과
public readonly struct Result
{
    Result(Failure? failure) => Failure = failure;

    public static Result Ok() => new(null);

    public static Result Fail(Failure failure) => new(failure);

    // 실패를 만든다.
    public static Result Fail(FailureKind kind, string message, string? serverResponse = null)
        => new(new Failure(kind, message, serverResponse));

    public Failure? Failure { get; }

    public bool IsSuccess => Failure is null;

    /// <summary>
    /// Lets the compiler treat Failure as non-null after IsFailure returns true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Failure))]
    public bool IsFailure => Failure is not null;

    public override string ToString() => Failure?.ToString() ?? "OK";
}

// 값이 있는 성공/실패 결과. 예외 대신 결과 값으로 실패를 돌려준다
public readonly struct Result<T>
{
	readonly T? _value;

    Result(T? value, Failure? failure)
    {
		_value = value; 
		Failure = failure;
	}

    public static Result<T> Ok(T value) => new(value, null);

    public static Result<T> Fail(Failure failure) => new(default, failure);

    // 실패를 만든다.
    public static Result<T> Fail(FailureKind kind, string message, string? serverResponse = null)
        => new(default, new Failure(kind, message, serverResponse));

    public Failure? Failure { get; }

    public bool IsSuccess => Failure is null;

    [MemberNotNullWhen(true, nameof(Failure))]
    public bool IsFailure => Failure is not null;

    /// <summary>
    /// Reading Value on a failed result throws; TryGetValue is the route that does not throw.
    /// </summary>
    public T Value => Failure is not null
        ? throw new InvalidOperationException($"실패한 결과의 값을 읽었다: {Failure}")
        : _value!;

    /// <summary>
    /// On failure the out value is whatever was stored, which Fail sets to default.
    /// </summary>
    public bool TryGetValue([MaybeNullWhen(false)] out T value)
    {
        value = _value;
        return Failure is null;
    }

    // 실패를 다른 값 형식의 결과로 옮긴다. 성공한 결과면 예외를 던진다
    public Result<TOther> ToFailure<TOther>()
        => Failure is not null
            ? Result<TOther>.Fail(Failure)
            : throw new InvalidOperationException("성공한 결과를 실패로 옮길 수 없다");

    public override string ToString()
        => Failure?.ToString() ?? $"OK({_value})";
}
