namespace XFtp.Core.Security;

using System.Globalization;
using System.Text;
using XFtp.Abstractions;

/// <summary>
/// Trust On First Use 인증서 저장소 — 첫 접속에서 지문을 기억하고, 두 번째부터는
/// 지문이 바뀌었는지로 판정한다.
///
/// 형식은 줄바꿈으로 이어진 글(UTF-8, BOM 없음) — 저장 파일을 손으로 들여다볼 수 있다.
///
/// <code>
/// # 주석
/// &lt;호스트&gt;:&lt;포트&gt; &lt;서버 지문(hex)&gt;
/// </code>
///
/// 호스트 이름은 대소문자를 가리지 않는다. 키와 지문 사이는 공백 하나다.
/// </summary>
public sealed class TofuCertificateTrust : ICertificateTrust
{
    private readonly string _storePath;
    /// <summary>
    /// Keys are "host:port", compared ignoring case, matching host names that differ only in case.
    /// </summary>
    private readonly Dictionary<string, string> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;

    public TofuCertificateTrust(string storePath)
    {
        _storePath = storePath;
    }

    /// <summary>기억하지 않은 서버라도 체인이 문제없으면 신뢰한다. 지문이 바뀌었을 때의
    /// 판정은 이 값과 무관하다(<see cref="EvaluateAsync"/>).</summary>
    public bool TrustValidChains { get; init; } = true;

    public async ValueTask<TrustVerdict> EvaluateAsync(ServerIdentity identity, CancellationToken ct)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        var key = KeyOf(identity);
        // The load completes before the gate is taken here, since EnsureLoadedAsync takes the same
        // non-reentrant semaphore.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _known.TryGetValue(key, out var remembered);
            if (remembered is not null)
            {
                // Fingerprint text is compared ignoring case, so upper- and lower-case hex match.
                return string.Equals(remembered, identity.Sha256Fingerprint, StringComparison.OrdinalIgnoreCase)
                    ? TrustVerdict.Trusted
                    : TrustVerdict.Changed;
            }
        }
        finally
        {
            _gate.Release();
        }
        // 체인이 문제없는 서버(공인 인증서)는 묻지 않고도 신뢰한다.
        return identity.ChainIsValid && TrustValidChains ? TrustVerdict.Trusted : TrustVerdict.Unknown;
    }

    public async ValueTask RememberAsync(ServerIdentity identity, CancellationToken ct)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _known[KeyOf(identity)] = identity.Sha256Fingerprint;
            // Saving happens while the gate is held, so two concurrent writes cannot interleave
            // their temp files.
            await SaveAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// 기억한 지문을 지운다. 다음 접속에서 다시 묻는다.
    /// </summary>
    public async ValueTask ForgetAsync(string host, int port, CancellationToken ct)
    {
        await EnsureLoadedAsync(ct).ConfigureAwait(false);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _known.Remove(KeyOf(host, port));
            await SaveAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string KeyOf(ServerIdentity identity) => KeyOf(identity.Host, identity.Port);

    private static string KeyOf(string host, int port) =>
        // 키는 호스트 이름을 대소문자 구분 없이 모은다(OrdinalIgnoreCase 비교자)
        string.Create(CultureInfo.InvariantCulture, $"{host}:{port}");

    private async ValueTask EnsureLoadedAsync(CancellationToken ct)
    {
        // Unlocked fast path; the second check after the wait prevents a double load.
        if (_loaded)
        {
            return;
        }
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_loaded)
            {
                return;
            }
            if (!File.Exists(_storePath))
            {
                _loaded = true;
                return;
            }
            var lines = await File.ReadAllLinesAsync(_storePath, Encoding.UTF8, ct).ConfigureAwait(false);
            // Set only once the file is read, so a cancelled or failed read is tried again rather
            // than leaving an empty store for the next save to write over the file.
            _loaded = true;
            foreach (var line in lines)
            {
                var span = line.AsSpan().Trim();
                if (span.IsEmpty || span[0] == '#')
                {
                    continue;
                }
                // 한 줄에 있는 첫 한 칸만 사이를 가른다. 지문 뒤에 덧붙은 정보는 읽지 않는다.
                var split = span.IndexOf(' ');
                // A line with no space or one starting with a space carries no key and is skipped.
                if (split <= 0)
                {
                    continue;
                }
                var rest = span[(split + 1)..].Trim();
                var space = rest.IndexOf(' ');
                var hex = space < 0 ? rest : rest[..space];
                // A later line for the same key overwrites an earlier one.
                _known[span[..split].ToString()] = hex.ToString();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async ValueTask SaveAsync(CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_storePath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }
        var builder = new StringBuilder();
        builder.AppendLine("# xftp 가 기억한 서버 지문. 지워도 되지만, 지우면 다음 접속에서 다시 묻는다.");
        // Rewrites the whole file from memory, so comments and extra fields on loaded lines are
        // lost after the first save.
        foreach (var (key, hex) in _known)
        {
            builder.Append(key).Append(' ').AppendLine(hex);
        }
        var temp = _storePath + ".tmp";
        await File.WriteAllTextAsync(temp, builder.ToString(), new UTF8Encoding(false), ct).ConfigureAwait(false);
        File.Move(temp, _storePath, overwrite: true);
    }
}
