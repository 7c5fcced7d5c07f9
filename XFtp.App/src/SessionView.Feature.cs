/*
 * Event handlers for the session tab's features: site editing, bookmarks, remote edit,
 * permissions, new folder, delete and rename, drag-and-drop transfers, sorting, search, keyboard
 * shortcuts and folder trees. Most remote operations follow one path: read the selected row of
 * RemoteList, ask the user through the cached prompts, rent a connection from Shell.Pool, call the
 * backend, log any failure as a warning, and on success re-navigate to Shell.RemotePathText so the
 * list shows the change. Every awaited call gets _lifetime.Token, so closing the tab cancels
 * pending work. A drag carries only a text tag naming the source panel; the drop handler then
 * reads the source list's current selection, not the data package.
 */
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using XFtp.Abstractions;
using XFtp.App.ViewModels;
using XFtp.Core.Filters;
using XFtp.Core.Listing;
using XFtp.Core.Sites;
using XFtp.Core.Transfer;

namespace XFtp.App;

/// <summary>
/// 세션 탭의 나머지 면: 즐겨찾기, 사이트 관리자, 원격 파일 작업, 끌어 놓기, 정렬, 찾기, 바로가기 키, 폴더 트리.
/// </summary>
public sealed partial class SessionView : UserControl
{
    /// <summary>
    /// Built on first use from Root.XamlRoot and kept in _prompts, so every later question in this
    /// tab reuses the same instance.
    /// </summary>
    private UserPrompts Ask => _prompts ??= new UserPrompts(Root.XamlRoot);

    // 사이트 관리창
    private async void OnEditSite(object sender, RoutedEventArgs e)
    {
        // May be null when no site is selected; the dialog gets it as-is and ApplyAsync gets its
        // Id or null.
        var existing = SiteBox.SelectedItem as SiteProfile;

        var dialog = new SiteManagerDialog(Shell.Sites, existing);
        var result = await dialog.ShowAsync(Root.XamlRoot);
        // A null result returns before anything is saved, so sites, selection and bookmarks stay
        // as they were.
        if (result is null)
        {
            return;
        }

        var selected = await result.ApplyAsync(Shell, existing?.Id, _lifetime.Token);

        // The site box is set to the site ApplyAsync returned before the bookmarks are refreshed,
        // so the bookmarks box shows that site's bookmarks.
        SiteBox.SelectedItem = selected;
        RefreshBookmarks();
        Shell.Log.Info($"사이트 {Shell.Sites.Count}개를 저장했다");

        // Connects only when the dialog asked for it and ApplyAsync returned a site; a site with
        // no entry in Passwords connects with a null password, because TryGetValue leaves the out
        // value null.
        if (selected is not null && result.ConnectSiteId is not null)
        {
            result.Passwords.TryGetValue(selected.Id, out var password);
            await Shell.ConnectAsync(selected, password, _lifetime.Token);
        }
    }

    // 즐겨찾기
    private async void OnBookmarkChosen(object sender, SelectionChangedEventArgs e)
    {
        // Null or empty selections, such as when the box is cleared, start no navigation.
        if (BookmarkBox.SelectedItem is string path && path.Length > 0)
        {
            await Shell.NavigateRemoteAsync(path, _lifetime.Token);
        }
    }

    private async void OnAddBookmark(object sender, RoutedEventArgs e)
    {
        if (SiteBox.SelectedItem is not SiteProfile site)
        {
            return;
        }
        var added = await Shell.AddBookmarkAsync(site, _lifetime.Token);
        // A null result means nothing was added, and the site box keeps its selection.
        if (added is not null)
        {
            SiteBox.SelectedItem = added;
        }
    }

    // The bookmarks box shows the bookmarks of the site chosen in the site box.
    private void OnSiteChosen(object sender, SelectionChangedEventArgs e) => RefreshBookmarks();

    private void RefreshBookmarks()
    {
        Shell.Bookmarks.Show(SiteBox.SelectedItem as SiteProfile);
    }

    // 원격 파일을 편집하려고 연다
    private async void OnRemoteEdit(object sender, RoutedEventArgs e)
    {
        // Directories and rows with no remote path are ignored; Pool is assumed non-null here,
        // unlike the handlers that check it.
        if (RemoteList.SelectedItem is FileRowViewModel { IsDirectory: false, RemotePath: { } path })
        {
            await Shell.Actions.OpenForEditAsync(Shell.Pool!, path, _lifetime.Token);
        }
    }

    // 권한
    private async void OnRemotePermissions(object sender, RoutedEventArgs e)
    {
        if (RemoteList.SelectedItem is not FileRowViewModel { RemotePath: { } path })
        {
            return;
        }
        // Only a known false Permissions capability stops the request; null capabilities let it go
        // ahead.
        if (Shell.RemoteCapabilities is { Permissions: false } caps)
        {
            Shell.Log.Warn(new Failure(FailureKind.Unsupported, caps.Explain(nameof(BackendCapabilities.Permissions))));
            return;
        }
        var mode = await Ask.AskPermissionsAsync();
        if (mode is not null)
        {
            await Shell.Actions.SetPermissionsAsync(Shell.Pool!, path, mode.Value, _lifetime.Token);
            await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token); // 보이는 것을 새로 받는다
        }
    }

    private async void OnRemoteMakeDirectory(object sender, RoutedEventArgs e)
    {
        var name = await Ask.AskTextAsync("새 폴더", "폴더 이름");
        // A cancelled prompt (null) or a missing pool ends the handler without any message.
        if (name is null || Shell.Pool is null)
        {
            return;
        }
        // The path text can hold anything the user typed, so it is parsed before a child path is
        // built from it.
        if (!RemotePath.TryParse(Shell.RemotePathText, out var parent, out var complaint))
        {
            Shell.Log.Warn(new Failure(FailureKind.Rejected, "현재 원격 경로를 알 수 없다: " + complaint));
            return;
        }
        // TryCombine decides whether the typed name can be joined to the parent; its complaint is
        // logged with the name.
        if (!parent.TryCombine(name, out var target, out complaint))
        {
            Shell.Log.Warn(new Failure(FailureKind.Rejected, $"'{name}' 을 폴더 이름으로 쓸 수 없다: " + complaint));
            return;
        }

        // The rented connection is disposed at the end of the await using block, including on the
        // early return after a backend failure.
        var rented = await Shell.Pool.RentAsync(_lifetime.Token);
        if (rented.IsFailure)
        {
            Shell.Log.Warn(rented.Failure);
            return;
        }
        await using (rented.Value)
        {
            var result = await rented.Value.Backend.CreateDirectoryAsync(target, _lifetime.Token);
            if (result.IsFailure)
            {
                Shell.Log.Warn(result.Failure);
                return;
            }
        }
        // Reached only when creation succeeded; a failure returns inside the block above.
        await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
    }

    // 지우기
    private async void OnRemoteDelete(object sender, RoutedEventArgs e)
    {
        // The pool check comes before the confirmation, so nothing is asked while disconnected.
        if (RemoteList.SelectedItem is not FileRowViewModel { RemotePath: { } path } row || Shell.Pool is null)
        {
            return;
        }
        // Directories get a message saying their contents go too, because the delete below is
        // recursive for them.
        if (!await Ask.ConfirmAsync(
            "삭제",
            row.IsDirectory ? $"'{row.Name}' 폴더와 그 안의 모든 것을 지운다. 되돌릴 수 없다." : $"'{row.Name}' 을 지운다. 되돌릴 수 없다."))
        {
            return;
        }

        var rented = await Shell.Pool.RentAsync(_lifetime.Token);
        if (rented.IsFailure)
        {
            Shell.Log.Warn(rented.Failure);
            return;
        }
        await using (rented.Value)
        {
            // recursive follows the row type, so a file is never deleted recursively and a folder
            // always is.
            var result = await rented.Value.Backend.DeleteAsync(path, recursive: row.IsDirectory, _lifetime.Token);
            if (result.IsFailure)
            {
                Shell.Log.Warn(result.Failure);
                return;
            }
        }
        await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
    }

    // 보내기/가져오기 끌어 놓기. 끈 쪽이 원본 판을 글로 적는다.
    private void OnLocalDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        // The tag says which panel the drag came from; the drop side uses it to reject drops onto
        // the same panel.
        e.Data.SetText(PanelDragFormat + ":local");
    }

    private void OnRemoteDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        e.Data.SetText(PanelDragFormat + ":remote");
    }

    private void OnPanelDragOver(object sender, DragEventArgs e)
    {
        // Copy is accepted for every drag over the panel, including drags from outside; filtering
        // happens in the drop handlers.
        e.AcceptedOperation = DataPackageOperation.Copy;
    }

    private async void OnLocalDrop(object sender, DragEventArgs e)
    {
        // Only drags tagged "remote" count; the files come from RemoteList's current selection,
        // and unlike the download button they overwrite without asking.
        if (await ReadPanelAsync(e) != "remote")
        {
            return;
        }
        await Shell.Queue.EnqueueRecursiveDownloadAsync(Shell.Pool!, FileSelection.Rows(RemoteList),
            Shell.LocalPath, Shell.BuildFilter(), OverwriteRule.Overwrite, _lifetime.Token);
    }

    private async void OnRemoteDrop(object sender, DragEventArgs e)
    {
        // Only drags tagged "local" count; LocalList's selection is queued for upload into the
        // current remote path, overwriting existing files.
        if (await ReadPanelAsync(e) != "local")
        {
            return;
        }
        Shell.Queue.EnqueueRecursiveUpload(FileSelection.Rows(LocalList),
            Shell.RemotePathText, Shell.BuildFilter(), OverwriteRule.Overwrite);
    }

    private static async Task<string?> ReadPanelAsync(DragEventArgs e)
    {
        if (!e.DataView.Contains(StandardDataFormats.Text))
        {
            return null;
        }
        var packed = await e.DataView.GetTextAsync();
        // For "xftp/panel:remote" the prefix plus colon is 11 characters, so slicing from index 11
        // yields "remote"; text without the prefix yields null.
        return packed.StartsWith(PanelDragFormat + ":", StringComparison.Ordinal) ? packed[(PanelDragFormat.Length + 1)..] : null;
    }

    // 정렬
    private void OnSortLocal(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key })
        {
            Shell.SortLocal(ParseSortKey(key));
        }
    }

    private void OnSortRemote(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string key })
        {
            Shell.SortRemote(ParseSortKey(key));
        }
    }

    /// <summary>
    /// Any tag other than size, type or modified, including a misspelled one, sorts by name.
    /// </summary>
    private static RowSortKey ParseSortKey(string key) => key switch
    {
        "size" => RowSortKey.Size,
        "type" => RowSortKey.Type,
        "modified" => RowSortKey.Modified,
        _ => RowSortKey.Name,
    };

    // 이름 바꾸기
    private async void OnRemoteRename(object sender, RoutedEventArgs e)
    {
        await RenameSelectedAsync();
    }

    /// <summary>
    /// Shared by the rename button, the menu and F2, so all three behave the same.
    /// </summary>
    private async Task RenameSelectedAsync()
    {
        if (RemoteList.SelectedItem is not FileRowViewModel { RemotePath: { } path } row || Shell.Pool is null)
        {
            return;
        }
        // The prompt starts with the current name, so the user edits it rather than retyping.
        var name = await Ask.AskTextAsync($"'{row.Name}' 의 새 이름", "새 이름", row.Name);
        if (name is null)
        {
            return;
        }
        // The new path is built in the same parent folder, so this renames in place and does not
        // move the item.
        var parent = path.Parent;
        if (!parent.TryCombine(name, out var target, out var complaint))
        {
            Shell.Log.Warn(new Failure(FailureKind.Rejected, $"'{name}' 을 이름으로 쓸 수 없다: " + complaint));
            return;
        }

        var rented = await Shell.Pool.RentAsync(_lifetime.Token);
        if (rented.IsFailure)
        {
            Shell.Log.Warn(rented.Failure);
            return;
        }
        await using (rented.Value)
        {
            var result = await rented.Value.Backend.RenameAsync(path, target, _lifetime.Token);
            if (result.IsFailure)
            {
                Shell.Log.Warn(result.Failure);
                return;
            }
        }
        // Logged only after a successful rename, since failures return inside the block.
        Shell.Log.Info($"이름을 바꿨다: {row.Name} → {name}");
        await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
    }

    // 찾기
    private async void OnSearch(object sender, RoutedEventArgs e)
    {
        // Trimmed first, so whitespace-only text counts as empty and starts no search.
        var text = SearchBox.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }
        // The search term becomes a single Contains rule; TryCreate may still reject it, and that
        // failure is logged.
        var filter = NameFilter.TryCreate([new FilterRule(FilterKind.Contains, text)]);
        if (filter.IsFailure)
        {
            Shell.Log.Warn(filter.Failure);
            return;
        }
        if (!RemotePath.TryParse(Shell.RemotePathText, out var from, out var complaint))
        {
            Shell.Log.Warn(new Failure(FailureKind.Rejected, "검색 시작 경로를 알 수 없다: " + complaint));
            return;
        }
        // Searches below the current remote folder and stops after 2000 matches.
        await Shell.Actions.SearchAsync(Shell.Pool!, from, filter.Value, maxResults: 2000, _lifetime.Token);
    }

    /// <summary>
    /// Shortcuts: F5 refreshes both sides, F3 focuses search, F2 renames, Delete deletes, Ctrl+O
    /// compares folders and Ctrl+Y toggles synchronized browsing; other keys stay unhandled.
    /// </summary>
    private async void OnRootKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // 글을 칠 때는 단축키를 쓰지 않는다
        if (IsTyping())
        {
            return;
        }
        // KeyRoutedEventArgs gives only the pressed key, so Ctrl is read from the thread's
        // keyboard state.
        var ctrl = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(CoreVirtualKeyStates.Down);

        switch (e.Key)
        {
            case VirtualKey.F5:
                e.Handled = true;
                await Shell.RefreshLocalAsync(_lifetime.Token);
                if (Shell.IsConnected)
                {
                    // The remote side reloads only when connected, so F5 while disconnected
                    // refreshes only the local list.
                    await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
                }
                break;
            case VirtualKey.F3:
                e.Handled = true;
                SearchBox.Focus(FocusState.Programmatic);
                break;
            case VirtualKey.F2:
                e.Handled = true;
                await RenameSelectedAsync();
                break;
            case VirtualKey.Delete:
                e.Handled = true;
                // Delete always acts on RemoteList's selection, even when the local list has
                // focus.
                OnRemoteDelete(sender, new RoutedEventArgs());
                break;
            case VirtualKey.O when ctrl:
                e.Handled = true;
                Shell.CompareDirectories();
                break;
            case VirtualKey.Y when ctrl:
                e.Handled = true;
                Shell.SynchronizedBrowsing = !Shell.SynchronizedBrowsing;
                break;
        }
    }

    private bool IsTyping()
    {
        var focused = FocusManager.GetFocusedElement(Root.XamlRoot);
        // PasswordBox is written out in full because this class also has an element named
        // PasswordBox.
        return focused is TextBox or Microsoft.UI.Xaml.Controls.PasswordBox or AutoSuggestBox;
    }

    // 폴더 트리
    private async void OnTreeExpanding(TreeView sender, TreeViewExpandingEventArgs args)
    {
        if (args.Item is DirectoryNodeViewModel node)
        {
            // Children are loaded when a node is first expanded, not when the tree is built.
            await node.EnsureChildrenAsync(_lifetime.Token);
        }
    }

    private async void OnLocalTreeInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        // Placeholder nodes are skipped, so invoking one does not navigate.
        if (args.InvokedItem is DirectoryNodeViewModel { IsPlaceholder: false } node)
        {
            await Shell.NavigateLocalAsync(node.FullPath, _lifetime.Token);
        }
    }

    private async void OnRemoteTreeInvoked(TreeView sender, TreeViewItemInvokedEventArgs args)
    {
        // Remote navigation also needs a live connection; without one the click does nothing.
        if (args.InvokedItem is DirectoryNodeViewModel { IsPlaceholder: false } node && Shell.IsConnected)
        {
            await Shell.NavigateRemoteAsync(node.FullPath, _lifetime.Token);
        }
    }

    /// <summary>처음에는 폴더 트리를 숨기고 그 줄을 접는다.</summary>
    private void ShowTreesByDefault()
    {
        ShowTreesBox.IsChecked = false;
        LocalTree.Visibility = Visibility.Collapsed;
        RemoteTree.Visibility = Visibility.Collapsed;
        // Auto height lets the row shrink to its collapsed content, giving the space to the file
        // lists.
        LocalTreeRow.Height = GridLength.Auto;
        RemoteTreeRow.Height = GridLength.Auto;
    }

    private void OnToggleTrees(object sender, RoutedEventArgs e)
    {
        var shown = ShowTreesBox.IsChecked == true;
        LocalTree.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The remote tree copies the local tree's visibility, so both are always shown or hidden
        // together.
        RemoteTree.Visibility = LocalTree.Visibility;
        // 트리를 숨기면 줄의 자리를 접는다. 정렬표가 비는 자리를 먹지 않고 파일 목록을 올려 보낸다
        var height = shown ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        LocalTreeRow.Height = height;
        RemoteTreeRow.Height = height;
    }

    private async void OnApplyFilter(object sender, RoutedEventArgs e)
    {
        await ReapplyFilterAsync();
    }

    private async void OnFilterKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Enter)
        {
            await ReapplyFilterAsync();
        }
    }

    /// <summary>
    /// Reloads the local listing and, only when connected, the remote listing at its current path.
    /// </summary>
    private async Task ReapplyFilterAsync()
    {
        await Shell.RefreshLocalAsync(_lifetime.Token);
        if (Shell.IsConnected)
        {
            await Shell.NavigateRemoteAsync(Shell.RemotePathText, _lifetime.Token);
        }
    }

    /// <summary>덮어쓸 것이 있으면 묻는다.</summary>
    private async Task<OverwriteRule?> ResolveOverwriteRuleAsync(int count)
        => await Ask.AskOverwriteRuleAsync(count);
}
