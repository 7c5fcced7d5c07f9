/*
 * Holds a remote path in normalized form: a leading '/', '/' separators, no empty, '.' or '..'
 * segments and no trailing '/', with the root as plain '/'. External text enters through TryParse
 * or Parse, which reject empty input, backslashes and NUL and then normalize it. Children are
 * built with TryCombine, which accepts only a single plain name. Name, Parent, IsRoot and IsUnder
 * do string arithmetic that depends on that normal form. Equality and hashing compare only the
 * string, ordinally, while the optional raw bytes ride along to mark a lossy decode.
 */
using System.Diagnostics.CodeAnalysis;

namespace XFtp.Abstractions;

// 원격 경로 — 항상 `/` 구분, 정규화된 형태만 담는다.
public readonly partial struct RemotePath : IEquatable<RemotePath>
{
	// 루트 경로 `/`.
	public static RemotePath Root => new("/", default);

    readonly string? _value;

    // 손실 있게 디코딩한 경로면 원래 바이트를 담는다.
    readonly ReadOnlyMemory<byte> _rawBytes;

    /// <summary>
    /// Private, so values come only from Root, Parent, TryParse and TryCombine. A
    /// default(RemotePath) leaves _value null, which Value reads as '/', so default equals Root.
    /// </summary>
    RemotePath(string value, ReadOnlyMemory<byte> rawBytes)
    {
        _value = value;
		_rawBytes = rawBytes;
	}
    public string Value => _value ?? "/";
    public ReadOnlyMemory<byte> RawBytes => _rawBytes;
    public bool IsLossyDecoded => !_rawBytes.IsEmpty;

    /// <summary>
    /// Normalized values start with '/', so a length of 1 means exactly '/'.
    /// </summary>
    public bool IsRoot => Value.Length == 1;

    // 마지막 구성 요소. 루트는 빈 문자열.
    public string Name
    {
        get
        {
            var value = Value;
            var slash = value.LastIndexOf('/');
            // For "/a/b" the last slash is at index 2 and "b" is returned; for "/" the slash is
            // the final character, which gives the empty string.
            return slash == value.Length - 1 ? string.Empty : value[(slash + 1)..];
        }
    }

	// 부모 경로. 루트는 자기 자신
	public RemotePath Parent
    {
		get
        {
			var value = Value;
			var slash = value.LastIndexOf('/');
			// For "/a/b" this gives "/a"; for "/a" the slash is at index 0, so Root is returned.
			// The parent never carries raw bytes.
			return slash > 0 ? new(value[..slash], default) : Root;
		}
	}

    /// <summary>
    /// 외부 입력(원격 목록 줄, 사용자 입력)을 정규화.
    /// </summary>
    public static bool TryParse(string? text, ReadOnlyMemory<byte> rawBytes, out RemotePath path, [NotNullWhen(false)] out string? error)	
	{
		path = default;
		if (string.IsNullOrEmpty(text))
		{
			error = "빈 경로";
			return false;
		}
		if (text.IndexOf('\\') >= 0)
		{
			error = "원격 경로에 로컬 구분자 '\\' 가 들어 있다: " + text;
			return false;
		}
		if (text.IndexOf('\0') >= 0)
		{
			error = "경로에 NUL 이 들어 있다";
			return false;
		}
		var normalized = Normalize(text, out var failure);
		if (failure is not null)
		{
			error = failure;
			return false;
		}
		// Raw bytes are stored as given, so any non-empty bytes make the path count as lossy
		// decoded.
		path = new(normalized, rawBytes);
		error = null;
		return true;
	}

    /// <summary>
    /// 원본 바이트 없이 외부 입력을 정규화.
    /// </summary>
    public static bool TryParse(string? text, out RemotePath path, [NotNullWhen(false)] out string? error)
        => TryParse(text, default, out path, out error);

    /// <summary>
    /// 문자열로부터 정규화된 경로를 만든다. 유효하지 않은 입력이면 예외를 던진다.
    /// </summary>
    public static RemotePath Parse(string? text)
    => TryParse(text, default, out var path, out var error) ? path : throw new ArgumentException(error, nameof(text));

    // 이 경로 아래에 이름을 붙인 경로. 이름에 구분자나 상대 구간 `.` `..` 이 들어 있으면 거절한다
    public bool TryCombine(string? name, ReadOnlyMemory<byte> rawBytes, out RemotePath child, [NotNullWhen(false)] out string? error)
    {
        child = default;
        if (string.IsNullOrEmpty(name))
        {
            error = "빈 이름";
            return false;
        }

        if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0)
        {
            error = "이름에 경로 구분자가 들어 있다: " + name;
            return false;
        }

        if (name is "." or "..")
        {
            error = "상대 구간은 이름이 될 수 없다: " + name;
            return false;
        }

        // At the root the prefix is empty, so the result is "/name" rather than "//name".
        var value = IsRoot ? string.Empty : Value;
        child = new(value + "/" + name, rawBytes);
        error = null;
        return true;
    }

    // 원본 바이트 없이 이름을 붙인 경로.
    public bool TryCombine(string? name, out RemotePath child, [NotNullWhen(false)] out string? error)
        => TryCombine(name, default, out child, out error);

	// 이 경로가 주어진 조상 아래에 있는지
	public bool IsUnder(RemotePath root)
    {
        // Root counts every path as under it, itself included. Any other ancestor needs a '/'
        // right after its prefix, so "/ab" is not under "/a" and a path is not under itself.
        if (root.IsRoot) return true;
        var value = Value;
        var ancestor = root.Value;
        return value.Length > ancestor.Length
            && value[ancestor.Length] == '/'
            && value.AsSpan(0, ancestor.Length).SequenceEqual(ancestor.AsSpan());
    }

    // 앞에서부터 구성 요소를 차례로 낸다. 루트는 구성 요소가 없다.
    public SegmentEnumerator Segments => new(Value);
    /// <summary>
    /// 구분자 연속을 합치고 끝의 '/' 를 떼며 '.' 과 '..' 을 푼다. '/' 로 시작하지 않으면 루트에서 읽는다.
    /// 실패하면 failure 에 사유가 담기고 반환값은 쓰지 않는다.
    /// </summary>
    static string Normalize(string text, out string? failure)
    {
        failure = null;
        if (IsAlreadyNormal(text)) return text;
        var segments = new List<string>();
        // Splitting with RemoveEmptyEntries merges repeated slashes and drops a trailing one. For
        // "a//b/../c/" the segments left are a and c, giving "/a/c".
        foreach (var segment in text.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == ".") continue;
            if (segment != "..")
            {
                segments.Add(segment);
                continue;
            }
            // A '..' with nothing left to pop fails instead of staying at the root.
            if (segments.Count == 0)
            {
                failure = "루트 위로 올라가는 경로: " + text;
                return string.Empty;
            }
            segments.RemoveAt(segments.Count - 1);
        }
        return "/" + string.Join('/', segments);
    }

	[HotPath]
    static bool IsAlreadyNormal(string text)
    {
		if (text.Length == 0 || text[0] != '/') return false;
		if (text.Length == 1) return true;
		if (text[^1] == '/') return false;
		var span = text.AsSpan();
		for (int i = 1; i < span.Length; i++)
		{
			if (span[i] == '/' && span[i - 1] == '/') return false;
		}
		// The segment scan runs only when a '.' occurs somewhere. A name like "a.txt" still
		// passes, since only whole "." or ".." segments count.
		return !span.Contains('.') || !HasRelativeSegment(span);
	}

	static bool HasRelativeSegment(ReadOnlySpan<char> span)
    {
		int start = 0;
		while (start < span.Length)
        {
			while (start < span.Length && span[start] == '/') start++;
			if (start >= span.Length) return false;
			var slash = span[start..].IndexOf('/');
			int end = slash < 0 ? span.Length : start + slash;
			var segment = span[start..end];
			if (segment.SequenceEqual(".") || segment.SequenceEqual("..")) return true;
			start = end;
		}
		return false;
	}

	/// <summary>
	/// Only the string is compared, so paths with different raw bytes but the same text are equal.
	/// GetHashCode uses the same ordinal string so the two stay consistent.
	/// </summary>
	public bool Equals(RemotePath other) =>
		string.Equals(Value, other.Value, StringComparison.Ordinal);

	public override bool Equals(object? obj) => obj is RemotePath p && Equals(p);

	public override int GetHashCode() => Value.GetHashCode(StringComparison.Ordinal);

	public override string ToString() => Value;

	public static bool operator ==(RemotePath left, RemotePath right) => left.Equals(right);

	public static bool operator !=(RemotePath left, RemotePath right) => !left.Equals(right);
	public ref struct SegmentEnumerator
    {
        readonly string _path;
        int _start;

        internal SegmentEnumerator(string path) { _path = path; _start = 0; Current = default; }
        public ReadOnlySpan<char> Current { get; private set; }

        public readonly SegmentEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            var span = _path.AsSpan();
            // Leading slashes are skipped, so "/a/b" yields "a" then "b", and "/" yields nothing.
            while (_start < span.Length && span[_start] == '/')
                _start++;
            if (_start >= span.Length)
                return false;
            var next = span[_start..].IndexOf('/');
            var end = next < 0 ? span.Length : _start + next;
            Current = span[_start..end];
            _start = end;
            return true;
        }
    }
}
