/*
 * Builds the session tab around a ShellViewModel, owns the tab's cancellation lifetime, and
 * handles connecting, disconnecting, local and remote navigation, upload, download and selection
 * totals. The constructor loads the XAML, attaches the results panel, sends Shell's confirmation
 * questions to this tab's prompts, hides the folder trees and starts InitializeAsync without
 * awaiting it. InvokeMenu lets the window's menu reuse the button handlers by passing null event
 * arguments, which works because none of those handlers reads its arguments. ShutdownAsync cancels
 * the lifetime first, then disconnects, then disposes the token source.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using XFtp.App.Diagnostics;
using XFtp.App.ViewModels;
using XFtp.Core.Filters;
using XFtp.Core.Listing;
using XFtp.Core.Sites;
using XFtp.Core.Transfer;

namespace XFtp.App;

public sealed partial class SessionView : UserControl
{
    /// <summary>끌어 놓을 때 원본 판을 Text에 적는 머리말.</summary>
    private const string PanelDragFormat = "xftp/panel";

    /// <summary>
    /// Every async call in the tab takes this token; ShutdownAsync cancels and then disposes it,
    /// after which the view must not start new work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private UserPrompts? _prompts;

    public SessionView(ShellViewModel shell)
    {
        Shell = shell;
        StartupLog.Mark("SessionView.xaml 읽는 중");
        InitializeComponent();
        StartupLog.Mark("SessionView.xaml 읽음");
        // The results panel gets the same lifetime token, so it stops with the tab.
        Results.Attach(Shell, _lifetime.Token);
        // A first-seen server certificate is asked about through this tab's prompts.
        Shell.Confirm = (title, message) => Ask.ConfirmAsync(title, message);
        StartupLog.Mark("아래쪽 판 붙임");

        ShowTreesByDefault();

        // Not awaited, since a constructor cannot await; InitializeAsync runs up to its first
        // await at once, so SitesLoaded already points at the site load when the constructor
        // returns.
        _ = InitializeAsync();
    }

    public event EventHandler? TitleChanged;

    public string TabTitle { get; private set; } = "새 연결";

    /// <summary>The tab's first load of its sites; a caller that adds a site waits for it first.</summary>
    public Task SitesLoaded { get; private set; } = Task.CompletedTask;

    public ShellViewModel Shell { get; }

    /// <summary>창이 닫힐 때 진행 중인 작업을 멈추고 연결을 닫는다.</summary>
    public async Task ShutdownAsync()
    {
        // Cancelling before disconnecting stops in-flight handlers first; disposal comes last,
        // once nothing else needs the token.
        await _lifetime.CancelAsync();
        await Shell.DisconnectAsync();
        _lifetime.Dispose();
    }

    private async Task InitializeAsync()
    {
        // Stored before awaiting, so callers can wait on the same load through SitesLoaded.
        SitesLoaded = Shell.LoadSitesAsync(_lifetime.Token);
        await SitesLoaded;
        // The tree and local listing are built only after sites load, and bookmarks are refreshed
        // last so the site box already has its items.
        await Shell.LocalTree.RebuildAsync(_lifetime.Token);
        await Shell.RefreshLocalAsync(_lifetime.Token);
        RefreshBookmarks();
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (SiteBox.SelectedItem is not SiteProfile site)
        {
            return;
        }

        // An empty box means no password and is passed as null; the box is cleared right away so
        // the typed password does not stay in the control.
        var password = PasswordBox.Password.Length > 0 ? PasswordBox.Password : null;
        PasswordBox.Password = string.Empty;
        await ConnectAsync(site, password);
    }

    /// <summary>사이트에 접속하고 탭 제목을 그 이름으로 바꾼다 — 연결 단추와 빠른 연결이 함께 쓴다.</summary>
    public async Task ConnectAsync(SiteProfile site, string? password)
    {
        await Shell.ConnectAsync(site, password, _lifetime.Token);
        // The title changes only after Shell.ConnectAsync returns without throwing, and
        // TitleChanged tells listeners to re-read TabTitle.
        TabTitle = site.Name;
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    public void InvokeMenu(SessionMenuCommand command)
    {
        switch (command)
        {
            case SessionMenuCommand.SiteManager:
                OnEditSite(this, null!);
                break;
            case SessionMenuCommand.RenameRemote:
                OnRemoteRename(this, null!);
                break;
            case SessionMenuCommand.DeleteRemote:
                OnRemoteDelete(this, null!);
                break;
            case SessionMenuCommand.Refresh:
                OnRefreshLocal(this, null!);
                // Both handlers are async void, so the local and remote refreshes are started one
                // after the other and not awaited here.
                OnRefreshRemote(this, null!);
                break;
            case SessionMenuCommand.ToggleTrees:
                // An unset (null) check state counts as unchecked, so the first toggle turns the
                // trees on.
                ShowTreesBox.IsChecked = !(ShowTreesBox.IsChecked ?? false);
                break;

            case SessionMenuCommand.Connect:
                OnConnect(this, null!);
                break;
            case SessionMenuCommand.Disconnect:
                OnDisconnect(this, null!);
                break;
            case SessionMenuCommand.Upload:
                OnUpload(this, null!);
                break;
            case SessionMenuCommand.Download:
                OnDownload(this, null!);
                break;
            case SessionMenuCommand.FocusSearch:
                SearchBox.Focus(FocusState.Keyboard);
                break;
            case SessionMenuCommand.Compare:
                Shell.CompareDirectories();
                break;
            case SessionMenuCommand.ToggleSynchronizedBrowsing:
                Shell.SynchronizedBrowsing = !Shell.SynchronizedBrowsing;
                break;
            case SessionMenuCommand.AddBookmark:
                OnAddBookmark(this, null!);
                break;
        }
    }

    private async void OnDisconnect(object sender, RoutedEventArgs e)
    {
        await Shell.DisconnectAsync();
    }

    private async void OnSaveSite(object sender, RoutedEventArgs e)
    {
        await Shell.SaveSitesAsync(_lifetime.Token);
    }

    private async void OnRefreshLocal(object sender, RoutedEventArgs e)
    {
        await Shell.RefreshLocalAsync(_lifetime.Token);
    }

    private async void OnLocalUp(object sender, RoutedEventArgs e)
    {
        // GetParent returns null at a drive root, so Up does nothing there.
        var parent = Directory.GetParent(Shell.LocalPath);
        if (parent is not null)
        {
            await Shell.NavigateLocalAsync(parent.FullName, _lifetime.Token);
        }
    }

    private async void OnLocalPathKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            await Shell.NavigateLocalAsync(LocalPathBox.Text, _lifetime.Token);
        }
    }

    private async void OnLocalDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (LocalList.SelectedItem is FileRowViewModel { IsDirectory: true } row)
        {
            await Shell.NavigateLocalAsync(row.FullPath, _lifetime.Token);
        }
    }

    private async void OnRefreshRemote(object sender, RoutedEventArgs e)
    {
        await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
    }

    private async void OnRemoteUp(object sender, RoutedEventArgs e)
    {
        // Text that does not parse as a remote path is ignored, and no navigation happens.
        if (XFtp.Abstractions.RemotePath.TryParse(Shell.RemotePathText, out var current, out _))
        {
            await Shell.NavigateRemoteAsync(current.Parent.Value, _lifetime.Token);
        }
    }

    private async void OnRemotePathKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Enter)
        {
            await Shell.NavigateRemoteAsync(RemotePathBox.Text, _lifetime.Token);
        }
    }

    private async void OnRemoteDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (RemoteList.SelectedItem is FileRowViewModel { IsDirectory: true, RemotePath: { } path })
        {
            await Shell.NavigateRemoteAsync(path.Value, _lifetime.Token);
        }
    }

    private void OnCompare(object sender, RoutedEventArgs e)
    {
        Shell.CompareDirectories();
    }

    private async void OnDownload(object sender, RoutedEventArgs e)
    {
        var rows = FileSelection.Rows(RemoteList);
        // An empty selection returns before the overwrite question is asked.
        if (rows.Count == 0)
        {
            return;
        }
        // The selected row count goes to the prompt; a null answer cancels the download.
        var rule = await ResolveOverwriteRuleAsync(rows.Count);
        if (rule is null)
        {
            return;
        }

        // Downloads need a rented connection from Pool, assumed non-null; uploads below are queued
        // synchronously and take no pool.
        await Shell.Queue.EnqueueRecursiveDownloadAsync(Shell.Pool!, rows,
            Shell.LocalPath, Shell.BuildFilter(), rule.Value, _lifetime.Token);
    }

    private async void OnUpload(object sender, RoutedEventArgs e)
    {
        var rows = FileSelection.Rows(LocalList);
        if (rows.Count == 0)
        {
            return;
        }
        var rule = await ResolveOverwriteRuleAsync(rows.Count);
        if (rule is null)
        {
            return;
        }

        Shell.Queue.EnqueueRecursiveUpload(rows, Shell.RemotePathText, Shell.BuildFilter(), rule.Value);
    }

    private void OnLocalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var rows = FileSelection.Rows(LocalList);
        // The selected row count and byte total are sent to the shell each time the local
        // selection changes.
        Shell.ReportLocalSelection(rows.Count, FileSelection.Bytes(rows));
    }

    private void OnRemoteSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var rows = FileSelection.Rows(RemoteList);
        // Same totals as on the local side, for the remote list.
        Shell.ReportRemoteSelection(rows.Count, FileSelection.Bytes(rows));
    }
}
