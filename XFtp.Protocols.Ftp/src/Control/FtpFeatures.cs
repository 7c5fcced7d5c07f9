namespace XFtp.Protocols.Ftp.Control;

/// <summary>FEAT 응답이 광고한 기능들. 줄의 첫 낱말로 찾고 대소문자를 가리지 않는다 —
/// "REST STREAM" 은 REST, "MLST type*;size*;" 는 MLST 로 찾는다.</summary>
public sealed class FtpFeatures
{
    readonly HashSet<string> _names;

    FtpFeatures(HashSet<string> names) => _names = names;

    /// <summary>FEAT 를 읽기 전, 또는 서버가 211 로 답하지 않았을 때.</summary>
    public static FtpFeatures None { get; } = new(new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The first and last lines are the 211 frame; every line between names one feature.
    /// </summary>
    public static FtpFeatures Parse(string text)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var lines = text.Split('\n');
        for (var i = 1; i < lines.Length - 1; i++)
        {
            var line = lines[i].Trim();
            if (line.Length == 0) continue;
            var space = line.IndexOf(' ');
            names.Add(space < 0 ? line : line[..space]);
        }
        // RFC 3659 §7.8: the MLST feature line announces both MLST and MLSD.
        if (names.Contains("MLST")) names.Add("MLSD");
        return new FtpFeatures(names);
    }

    public bool Has(string name) => _names.Contains(name);
}
