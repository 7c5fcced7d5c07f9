namespace XFtp.Core.Diag;

/// <summary>로그에 나가기 전에 비밀(PASS·ACCT 인자, URL 자격증명, Authorization 값, 서명, 비밀 대입)을 가린다.
/// 나머지 글은 그대로 둔다.</summary>
public static class SecretScrubber
{
    const string Mask = "***";

    public static string? Scrub(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        text = SecretPatterns.PassKeywordRegex().Replace(text, Mask);
        text = SecretPatterns.AccountKeywordRegex().Replace(text, Mask);
        text = SecretPatterns.UrlCredentialsRegex().Replace(text, "$1://$2:" + Mask + "@");
        text = SecretPatterns.AuthorizationHeaderRegex().Replace(text, "Authorization: $1 " + Mask);
        text = SecretPatterns.SignatureParameterRegex().Replace(text, "Signature=" + Mask);
        return SecretPatterns.SecretAssignmentRegex().Replace(text, "$1=" + Mask);
    }
}
