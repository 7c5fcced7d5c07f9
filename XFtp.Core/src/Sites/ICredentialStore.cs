using XFtp.Abstractions;

namespace XFtp.Core.Sites;

/// <summary>사이트 식별자마다 비밀번호 하나를 두는 저장소. 실패는 결과 값으로 돌려준다.</summary>
public interface ICredentialStore
{
    ValueTask<Result> SaveAsync(string siteId, string password, CancellationToken ct);

    ValueTask<Result<string>> LoadAsync(string siteId, CancellationToken ct);

    /// <summary>
    /// Deleting a credential that is not there succeeds.
    /// </summary>
    ValueTask<Result> DeleteAsync(string siteId, CancellationToken ct);
}
