/*
 * Source-generated regular expressions that match credential text: values after ACCT or PASS,
 * user:password pairs in URLs, Authorization header values, Signature parameters and secret key
 * assignments.
 */
using System.Text.RegularExpressions;

namespace XFtp.Core
{
    public static partial class SecretPatterns
    {
        /// <summary>
        /// The lookbehind leaves the keyword and space out of the match, so only the value is
        /// matched.
        /// </summary>
        [GeneratedRegex("(?<=\\bACCT\\s)\\S+", RegexOptions.IgnoreCase)]
        internal static partial Regex AccountKeywordRegex();

        [GeneratedRegex("(?<=\\bPASS\\s)\\S+", RegexOptions.IgnoreCase)]
        internal static partial Regex PassKeywordRegex();

        /// <summary>
        /// Groups 1 and 2 capture scheme and user; the password is matched but not captured.
        /// </summary>
        [GeneratedRegex(@"\b(ftp|ftps|sftp|http|https|webdav)://([^:/\s@]+):[^@/\s]+@")]
        internal static partial Regex UrlCredentialsRegex();

        /// <summary>
        /// Group 1 captures the scheme word, such as Basic.
        /// </summary>
        [GeneratedRegex(@"Authorization:\s*(\w+)\s+\S+", RegexOptions.IgnoreCase)]
        internal static partial Regex AuthorizationHeaderRegex();

        [GeneratedRegex(@"Signature=[A-Za-z0-9/+=]+", RegexOptions.IgnoreCase)]
        internal static partial Regex SignatureParameterRegex();

        [GeneratedRegex(@"\b(password|passwd|pwd|secret|token|api[_-]?key|access[_-]?key|private[_-]?key)\s*[=:]\s*\S+", RegexOptions.IgnoreCase)]
        internal static partial Regex SecretAssignmentRegex();
    }
}
