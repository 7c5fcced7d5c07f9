using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using XFtp.Core.Sites;

namespace XFtp.App;

/// <summary>
/// 사이트 관리자: 사이트를 더하고 고치고 지우며, 고른 사이트로 접속을 청할 수 있다. 바뀐 것은 닫을 때
/// <see cref="SiteManagerChanges"/> 로 한꺼번에 돌려주고, 취소하면 null 이다.
/// </summary>
internal sealed class SiteManagerDialog
{
    private readonly List<SiteProfile> _sites;
    private readonly Dictionary<string, string> _passwords = new(StringComparer.Ordinal);
    private readonly List<string> _deleted = new();
    private SiteProfile? _selected;

    public SiteManagerDialog(IEnumerable<SiteProfile> sites, SiteProfile? selected)
    {
        _sites = sites.ToList();
        _selected = selected;
    }

    public async Task<SiteManagerChanges?> ShowAsync(XamlRoot root)
    {
        var prompts = new UserPrompts(root);
        while (true)
        {
            // Only one ContentDialog can be open at a time, so the list closes while a site is
            // edited and opens again afterwards.
            string? action = null;
            var list = new ListView { ItemsSource = _sites.Select(site => site.Name).ToList(), Height = 240 };
            list.SelectedIndex = _selected is null ? -1 : _sites.IndexOf(_selected);
            var dialog = new ContentDialog
            {
                XamlRoot = root,
                Title = "사이트 관리자",
                PrimaryButtonText = "연결",
                SecondaryButtonText = "저장",
                CloseButtonText = "취소",
                DefaultButton = ContentDialogButton.Secondary,
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var (text, name) in new[] { ("추가", "add"), ("편집", "edit"), ("삭제", "delete") })
            {
                var button = new Button { Content = text };
                button.Click += (_, _) => { action = name; dialog.Hide(); };
                buttons.Children.Add(button);
            }
            var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
            panel.Children.Add(list);
            panel.Children.Add(buttons);
            dialog.Content = panel;

            var result = await dialog.ShowAsync();
            _selected = list.SelectedIndex >= 0 ? _sites[list.SelectedIndex] : null;
            switch (action)
            {
                case "add":
                    await EditAsync(prompts, null);
                    continue;
                case "edit":
                    if (_selected is not null) await EditAsync(prompts, _selected);
                    continue;
                case "delete":
                    if (_selected is not null)
                    {
                        _sites.Remove(_selected);
                        _passwords.Remove(_selected.Id);
                        _deleted.Add(_selected.Id);
                        _selected = null;
                    }
                    continue;
            }

            return result switch
            {
                ContentDialogResult.Primary when _selected is not null => new(_sites, _passwords, _deleted, _selected.Id),
                ContentDialogResult.Secondary => new(_sites, _passwords, _deleted, null),
                _ => null,
            };
        }
    }

    private async Task EditAsync(UserPrompts prompts, SiteProfile? existing)
    {
        if (await prompts.AskSiteAsync(existing) is not { } edited) return;
        var index = existing is null ? -1 : _sites.IndexOf(existing);
        if (index >= 0) _sites[index] = edited.Profile;
        else _sites.Add(edited.Profile);
        // A blank password box keeps whatever is stored for the site.
        if (edited.Password.Length > 0) _passwords[edited.Profile.Id] = edited.Password;
        _selected = edited.Profile;
    }
}
