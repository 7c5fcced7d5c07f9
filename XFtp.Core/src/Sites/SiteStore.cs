namespace XFtp.Core.Sites;

using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using XFtp.Abstractions;

/// <summary>
/// <see cref="SiteProfile"/> 의 JSON 파일 입출력.
///
/// 저장과 불러오기가 같은 옵션(<see cref="Options"/>)을 쓰므로 포맷을 바꿀 때 양쪽이 어긋나지 않는다.
///
/// 사이트 이름은 개인정보다. 여기는 이름을 로그에 쓰지 않는다.
/// </summary>
public sealed class SiteStore
{
    /// <summary>
    /// 열거형 값 이름을 그대로 쓴다 — 숫자로 바꾸면 나중에 값이 늘거나 순서가 바뀔 때 파일이
    /// 손상된다.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path;

    public SiteStore(string path)
    {
        _path = path;
    }

    /// <summary>없는 파일은 오류가 아니라 빈 목록이다 — 첫 실행의 정상 상태다.</summary>
    public async ValueTask<Result<IReadOnlyList<SiteProfile>>> LoadAsync(CancellationToken ct)
    {
        if (!File.Exists(_path))
        {
            // Returned as Ok rather than Fail, so a first run can save without a prior file.
            return Result<IReadOnlyList<SiteProfile>>.Ok([]);
        }
        try
        {
            var json = await File.ReadAllTextAsync(_path, Encoding.UTF8, ct).ConfigureAwait(false);
            var sites = JsonSerializer.Deserialize<SiteProfile[]>(json, Options);
            // A JSON "null" document deserializes to null and is treated as an empty list.
            return Result<IReadOnlyList<SiteProfile>>.Ok(sites ?? []);
        }
        catch (JsonException ex)
        {
            // 손상된 파일을 빈 목록으로 돌려주면 다음 저장이 사용자의 사이트 목록을 지운다. 그래서 실패로 돌려준다.
            return Result<IReadOnlyList<SiteProfile>>.Fail(
                FailureKind.Local, $"사이트 파일을 읽을 수 없다(형식 오류): {ex.Message}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result<IReadOnlyList<SiteProfile>>.Fail(
                FailureKind.Local, $"사이트 파일을 읽지 못했다: {ex.Message}");
        }
    }

    /// <summary>
    /// 원자적 저장: 임시 파일에 쓴 뒤 이름을 바꾼다.
    /// 도중에 끊겨도 원래 파일은 남는다.
    /// </summary>
    public async ValueTask<Result> SaveAsync(IReadOnlyList<SiteProfile> sites, CancellationToken ct)
    {
        try
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(directory))
            {
                // Creates missing parent folders so the first save on a fresh install succeeds.
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(sites, Options);
            // The temp file sits next to the target so the move stays on the same volume and
            // replaces the file in one step.
            var temp = _path + ".tmp";
            // Written without a BOM; LoadAsync reads UTF-8 and would accept either.
            await File.WriteAllTextAsync(temp, json, new UTF8Encoding(false), ct).ConfigureAwait(false);
            File.Move(temp, _path, overwrite: true);
            return Result.Ok();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Result.Fail(
                FailureKind.Local, $"사이트 파일을 쓰지 못했다: {ex.Message}");
        }
    }
}
