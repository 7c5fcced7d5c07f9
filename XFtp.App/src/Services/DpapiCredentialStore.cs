using System.Security.Cryptography;
using System.Text;
using XFtp.Abstractions;
using XFtp.Core.Sites;

namespace XFtp.App.Services;

/// <summary>
/// 자격증명 저장소의 Windows 쪽 — DPAPI (ProtectedData, 현재 사용자 범위).
///
/// 사이트 식별자마다 파일 하나 (.cred) 에 암호화해 둔다.
/// 같은 Windows 계정·같은 머신에서만 풀린다.
/// </summary>
public sealed class DpapiCredentialStore : ICredentialStore
{
    /// <summary>
    /// Entropy scopes the blob to this purpose. Changing the string makes every saved credential
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("xftp/site-credential/v1");
    private string _directory;

    /// <summary>자격증명 파일을 둘 디렉터리를 받는다.</summary>
    public DpapiCredentialStore(string directory)
    {
        _directory = directory;
    }

    /// <summary>식별자별 파일에 암호화해 저장한다. 오류는 <see cref="XFtp.Abstractions.Result" /> 로 돌려준다.</summary>
    public async ValueTask<Result> SaveAsync(string siteId, string password, CancellationToken ct)
    {
        Result<string> path = PathFor(siteId);
        if (path.IsFailure)
        {
            return Result.Fail(path.Failure);
        }

        try
        {
            Directory.CreateDirectory(_directory);

            // DPAPI는 바이트만 다룬다. 평문 바이트는 암호화한 뒤 지운다.
            byte[] plain = Encoding.UTF8.GetBytes(password);
            byte[] protectedBytes = ProtectedData.Protect(
                plain, Entropy, DataProtectionScope.CurrentUser);
            // Only the byte copy is cleared; the password string itself stays in managed memory.
            CryptographicOperations.ZeroMemory(plain);

            // The file holds the DPAPI blob alone, with no header, so any other format would be
            // rejected at Unprotect.
            await File.WriteAllBytesAsync(path.Value, protectedBytes, ct)
                .ConfigureAwait(false);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail(FailureKind.Local,
                "자격증명을 저장하지 못했다: " + ex.GetType().Name);
        }
    }

    /// <summary>식별자의 위치에서 자격증명을 읽는다 — 풀 수 없으면(다른 사용자·손상) 실패로 돌린다.</summary>
    public async ValueTask<Result<string>> LoadAsync(string siteId, CancellationToken ct)
    {
        Result<string> path = PathFor(siteId);
        if (path.IsFailure)
        {
            return path;
        }

        if (!File.Exists(path.Value))
        {
            return Result<string>.Fail(FailureKind.NotFound,
                "저장된 자격증명이 없다");
        }

        try
        {
            byte[] protectedBytes = await File.ReadAllBytesAsync(path.Value, ct)
                .ConfigureAwait(false);
            byte[] plain = ProtectedData.Unprotect(
                protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            string password = Encoding.UTF8.GetString(plain);
            CryptographicOperations.ZeroMemory(plain);
            return Result<string>.Ok(password);
        }
        catch (CryptographicException)
        {
            return Result<string>.Fail(FailureKind.Local,
                "자격증명을 풀 수 없다 — 다른 Windows 계정에서 저장했거나 파일이 손상됐다");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<string>.Fail(FailureKind.Local,
                "자격증명을 읽지 못했다: " + ex.GetType().Name);
        }
    }

    /// <summary>식별자의 자격증명을 지운다 (없어도 성공으로 여긴다).</summary>
    public ValueTask<Result> DeleteAsync(string siteId, CancellationToken ct)
    {
        Result<string> path = PathFor(siteId);
        if (path.IsFailure)
        {
            return ValueTask.FromResult<Result>(Result.Fail(path.Failure));
        }

        try
        {
            // A missing file counts as success, so deleting twice is harmless.
            if (File.Exists(path.Value))
            {
                File.Delete(path.Value);
            }

            return ValueTask.FromResult<Result>(Result.Ok());
        }
        catch (Exception ex)
        {
            return ValueTask.FromResult<Result>(Result.Fail(FailureKind.Local,
                "자격증명을 지우지 못했다: " + ex.GetType().Name));
        }
    }

    private Result<string> PathFor(string siteId)
    {
        // 식별자가 그대로 파일 이름이 되므로 빈 값, 파일 이름에 쓸 수 없는 문자,
        // "." 과 ".." 를 거른다 — 디렉터리 밖의 파일을 건드리지 않게.
        bool looksBad = string.IsNullOrWhiteSpace(siteId)
            || siteId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || siteId is "." or "..";
        if (looksBad)
        {
            return Result<string>.Fail(FailureKind.Rejected,
                "사이트 식별자를 파일 이름으로 쓸 수 없다: " + siteId);
        }

        // For example, siteId "home" maps to <directory>/home.cred.
        return Result<string>.Ok(Path.Combine(_directory, siteId + ".cred"));
    }
}
