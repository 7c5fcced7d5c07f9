/*
 * Shows modal WinUI dialogs on one window root and turns the user's answers into values: a yes/no
 * flag, trimmed text, Unix permission bits, a transfer-conflict rule, or an edited site profile
 * plus its password. Every dialog starts from Shell, which sets only the root, title and content,
 * and each method then adds its own buttons. Cancelling gives null, or false for a confirmation.
 * The one piece of state kept across calls is the remembered conflict rule, which lives as long as
 * this instance.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XFtp.Core.Sites;
using XFtp.Core.Transfer;

namespace XFtp.App;

/// <summary>
/// 창이 필요한 대화상자들.
/// </summary>
public sealed class UserPrompts
{
    /// <summary>
    /// Every dialog is attached to this root through Shell, because a ContentDialog needs a
    /// XamlRoot before it can be shown.
    /// </summary>
    private readonly XamlRoot _root;

    /// <summary>"이 세션 동안 다시 묻지 않기" 를 고르면 채워지는 전송 충돌 규칙.</summary>
    private OverwriteRule? _rememberedRule;
    /// <summary>
    /// Stays null until the user confirms a conflict rule with the remember box checked, and
    /// nothing shown here clears it afterwards.
    /// </summary>
    public OverwriteRule? RememberedRule => _rememberedRule;

    public UserPrompts(XamlRoot root)
    {
        _root = root;
    }

    public async Task<bool> ConfirmAsync(string title, string message)
    {
        var d = Shell(title, new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        d.PrimaryButtonText = "예";
        d.CloseButtonText = "아니오";
        // 파괴적 동작(삭제·덮어쓰기의 예)이 강조되지 않도록 — 기본 버튼은 닫기 쪽.
        d.DefaultButton = ContentDialogButton.Close;
        // Only the primary button counts as yes, so the close button or Escape both return false.
        return await d.ShowAsync() == ContentDialogResult.Primary;
    }

    public async Task<string?> AskTextAsync(string title, string placeholder, string initial = "")
    {
        var box = new TextBox { PlaceholderText = placeholder, Text = initial };
        var d = Shell(title, box);
        d.PrimaryButtonText = "확인";
        d.CloseButtonText = "취소";
        d.DefaultButton = ContentDialogButton.Primary;
        if (await d.ShowAsync() != ContentDialogResult.Primary) return null;
        // Surrounding whitespace is removed, so "  a.txt " becomes "a.txt". Input that is only
        // spaces becomes null, which callers cannot tell apart from a cancel.
        var result = box.Text.Trim();
        return result.Length == 0 ? null : result;
    }

    /// <summary>SITE CHMOD 에 쓸 권한 비트를 체크박스로 받는다. 취소하면 null.</summary>
    public async Task<UnixFileMode?> AskPermissionsAsync()
    {
        var all = new[]
        {
            "소유자 읽기", "소유자 쓰기", "소유자 실행",
            "그룹 읽기", "그룹 쓰기", "그룹 실행",
            "기타 읽기", "기타 쓰기", "기타 실행",
        };
        // Box i is paired with modes[i] below, so the labels and the flags must stay in the same
        // order.
        var boxes = new CheckBox[all.Length];
        var panel = new StackPanel { Spacing = 2 };
        for (var i = 0; i < boxes.Length; ++i)
        {
            boxes[i] = new CheckBox { Content = all[i] };
            panel.Children.Add(boxes[i]);
        }

        var d = Shell("권한 변경 (SITE CHMOD)", new ScrollViewer { Content = panel });
        d.PrimaryButtonText = "적용";
        d.CloseButtonText = "취소";
        d.DefaultButton = ContentDialogButton.Close;
        if (await d.ShowAsync() != ContentDialogResult.Primary) return null;

        UnixFileMode[] modes =
        {
            UnixFileMode.UserRead, UnixFileMode.UserWrite, UnixFileMode.UserExecute,
            UnixFileMode.GroupRead, UnixFileMode.GroupWrite, UnixFileMode.GroupExecute,
            UnixFileMode.OtherRead, UnixFileMode.OtherWrite, UnixFileMode.OtherExecute,
        };
        // Checking the first and fourth boxes gives UserRead | GroupRead. Pressing apply with
        // nothing checked returns None, not null.
        var result = UnixFileMode.None;
        for (var i = 0; i < boxes.Length; ++i)
            if (boxes[i].IsChecked == true) result |= modes[i];
        return result;
    }

    /// <summary>전송 충돌 규칙을 고른다 — 한 번 고르면 "이 세션 동안 다시 묻지 않기" 가 켜져 있는 한 다시 묻지 않는다.</summary>
    public async Task<OverwriteRule?> AskOverwriteRuleAsync(int count)
    {
        // Once a rule is remembered, no dialog is shown and count is ignored.
        if (_rememberedRule is { } rule) return rule;

        var resume = new RadioButton { Content = "이어받기 (권장) — 남은 부분만 받는다", IsChecked = true };
        var overwrite = new RadioButton { Content = "덮어쓰기 — 처음부터 다시 받아 목적지를 바꾼다" };
        var skip = new RadioButton { Content = "건너뛰기 — 목적지에 이미 있으면 두고 지나간다" };
        var fail = new RadioButton { Content = "실패로 두기 — 이미 있으면 옮기지 않고 실패로 표시" };
        var remember = new CheckBox { Content = "이 세션 동안 다시 묻지 않기" };

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = $"{count}개를 옮긴다. 목적지에 같은 이름이 있으면 어떻게 할까?",
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var radio in new RadioButton[] { resume, overwrite, skip, fail }) panel.Children.Add(radio);
        panel.Children.Add(remember);

        var d = Shell("전송 규칙", panel);
        d.PrimaryButtonText = "확인";
        d.CloseButtonText = "취소";
        d.DefaultButton = ContentDialogButton.Primary;
        if (await d.ShowAsync() != ContentDialogResult.Primary) return null;

        // The checks run in order and fall back to Resume, so if no radio button is checked the
        // result is Resume.
        var chosen = overwrite.IsChecked == true ? OverwriteRule.Overwrite
            : skip.IsChecked == true ? OverwriteRule.Skip
            : fail.IsChecked == true ? OverwriteRule.Fail
            : OverwriteRule.Resume;
        // The rule is stored only on confirmation, so cancelling never changes the remembered
        // rule.
        if (remember.IsChecked == true) _rememberedRule = chosen;
        return chosen;
    }

    /// <summary>
    /// 사이트 하나를 편집한다 (null 이면 새로 만든다). 비밀번호는 따로 돌려준다.
    /// 취소하면 null.
    /// </summary>
    public async Task<(SiteProfile Profile, string Password)?> AskSiteAsync(SiteProfile? existing)
    {
        var name = new TextBox { Header = "이름", Text = existing?.Name ?? "새 사이트" };
        var host = new TextBox { Header = "호스트", Text = existing?.Host ?? string.Empty };
        // A new site opens with port 21, and the box accepts values from 1 to 65535.
        var port = new NumberBox { Header = "포트", Value = existing?.Port ?? 21, Minimum = 1, Maximum = 65535 };
        var user = new TextBox { Header = "사용자", Text = existing?.User ?? "anonymous" };
        var password = new PasswordBox { Header = "비밀번호 (저장하면 DPAPI 로 암호화)" };
        var protocol = new ComboBox { Header = "프로토콜" };
        foreach (var p in Enum.GetValues<SiteProtocol>()) protocol.Items.Add(p);
        // A new site starts with FtpsExplicit selected.
        protocol.SelectedItem = existing?.Protocol ?? SiteProtocol.FtpsExplicit;
        var encoding = new TextBox
        {
            Header = "경로 인코딩 (비우면 자동, cp949 는 949)",
            Text = existing?.EncodingName ?? string.Empty,
        };
        var concurrent = new NumberBox
        {
            Header = "동시 업·다운로드",
            Value = Math.Clamp(existing?.MaxConcurrentTransfers ?? 2, 1, 10),
            Minimum = 1,
            Maximum = 10,
        };

        var stack = new StackPanel { Spacing = 6 };
        foreach (var element in new FrameworkElement[] { name, host, port, protocol, user, password, encoding, concurrent })
            stack.Children.Add(element);

        var d = Shell(existing is null ? "사이트 추가" : "사이트 편집",
            new ScrollViewer { Content = stack, MaxHeight = 480 });
        d.PrimaryButtonText = "저장";
        d.CloseButtonText = "취소";
        d.DefaultButton = ContentDialogButton.Primary;
        if (await d.ShowAsync() != ContentDialogResult.Primary) return null;

        // Editing keeps the existing Id, while a new site gets a GUID written as 32 hex digits.
        // Fields the form does not show are carried over from the existing profile. Bookmarks
        // keeps the same dictionary object rather than a copy.
        var saved = new SiteProfile
        {
            Id = existing?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name.Text.Trim(),
            Host = host.Text.Trim(),
            // A cleared box reports NaN; the port the form opened with stays.
            Port = double.IsNaN(port.Value) ? existing?.Port ?? 21 : (int)port.Value,
            Protocol = protocol.SelectedItem is SiteProtocol picked ? picked : SiteProtocol.FtpsExplicit,
            User = user.Text.Trim(),
            EncodingName = encoding.Text.Trim() is { Length: > 0 } enc ? enc : null,
            MaxConcurrentTransfers = Math.Clamp((int)concurrent.Value, 1, 10),
            DefaultRemotePath = existing?.DefaultRemotePath,
            DefaultLocalPath = existing?.DefaultLocalPath,
            ServerTimeZoneOffset = existing?.ServerTimeZoneOffset,
            AccentColor = existing?.AccentColor,
            Bookmarks = existing?.Bookmarks ?? new Dictionary<string, string>(StringComparer.Ordinal),
        };
        // The password is returned next to the profile rather than inside it, and it may be empty
        // if the box was left blank.
        return (saved, password.Password);
    }

    private ContentDialog Shell(string title, object content) => new()
    {
        XamlRoot = _root,
        Title = title,
        Content = content,
    };
}
