/*
 * Hosts the main window: a tab strip of session views, each built by AddSession with its own shell
 * view model over stores under the user's application-data folder, plus a quick-connect bar and
 * menu handlers. Most menu handlers forward a SessionMenuCommand to the selected tab's session,
 * and do nothing when no session tab is selected. Escape minimizes the window and starts a
 * two-second timer; if Escape is down when the timer fires, the window closes. Closing a tab or
 * the window first awaits each affected session's shutdown. Closing the last tab through these
 * handlers opens a fresh one.
 */
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;
using XFtp.App.Diagnostics;
using XFtp.App.Services;
using XFtp.App.ViewModels;
using XFtp.Core.Security;
using XFtp.Core.Sites;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace XFtp.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Virtual-key code for Escape, used to poll the physical key with GetAsyncKeyState.
    /// </summary>
    private const int VkEscape = 0x1B;
    /// <summary>
    /// Per-user data root; every session gets its own store objects, and all of them point at the
    /// same sites, credentials and known_hosts files inside this folder.
    /// </summary>
    private readonly string _dataRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xftp");

    /// <summary>
    /// Armed once per Escape press: Tick is subscribed in OnWindowKeyDown and unsubscribed in
    /// OnEscapeHoldElapsed, so the two seconds count from the first press.
    /// </summary>
    private readonly DispatcherTimer _escapeHoldTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2),
    };

    /// <summary>
    /// Set while the hold timer runs, so auto-repeated Escape key-downs are ignored instead of
    /// adding the Tick handler a second time.
    /// </summary>
    private bool _escapeHoldActive;

    /// <summary>
    /// The protocol list is filled from every SiteProtocol value before Ftp is selected, and the
    /// user field defaults to anonymous; the first session tab is created last, after the controls
    /// it uses exist.
    /// </summary>
    public MainWindow()
    {
        StartupLog.Mark("MainWindow.xaml 읽는 중");
        InitializeComponent();
        InitializeEscapeBehavior();
        StartupLog.Mark("MainWindow.xaml 읽음");
        Title = "xftp";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "xftp.ico"));
        Closed += OnClosed;
        foreach (SiteProtocol protocol in Enum.GetValues<SiteProtocol>())
        {
            QuickProtocol.Items.Add(protocol);
        }
        QuickProtocol.SelectedItem = SiteProtocol.Ftp;
        QuickUser.Text = "anonymous";
        StartupLog.Mark("첫 세션 탭 만드는 중");
        AddSession();
        StartupLog.Mark("첫 세션 탭 만듦");
    }

    private void InitializeEscapeBehavior()
    {
        // Registered with handledEventsToo set to true, so Escape still reaches this handler when
        // a focused child control has already marked the key event handled.
        Root.AddHandler(
            UIElement.KeyDownEvent,
            new KeyEventHandler(OnWindowKeyDown),
            true);
    }

    private void OnWindowKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Escape || _escapeHoldActive)
        {
            return;
        }

        // Marking the event handled keeps controls further up the route from also reacting to this
        // Escape.
        args.Handled = true;
        _escapeHoldActive = true;
        _escapeHoldTimer.Tick += OnEscapeHoldElapsed;
        _escapeHoldTimer.Start();
        // Only an overlapped presenter can minimize; with any other presenter the window stays as
        // it is, but the close timer is still armed.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.Minimize();
        }
    }

    private void OnEscapeHoldElapsed(object? sender, object e)
    {
        _escapeHoldTimer.Stop();
        _escapeHoldTimer.Tick -= OnEscapeHoldElapsed;
        _escapeHoldActive = false;
        // GetAsyncKeyState sets the high bit 0x8000 when the key is down at the moment of the
        // call. A quick tap therefore only minimizes, while Escape still pressed two seconds later
        // closes the window.
        if ((GetAsyncKeyState(VkEscape) & 0x8000) != 0)
        {
            Close();
        }
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);

    private void OnNewTab(object sender, RoutedEventArgs e) => AddSession();

    /// <summary>
    /// The tab is removed only after its session has finished shutting down; if it was the last
    /// tab, a new empty session takes its place.
    /// </summary>
    private async void OnCloseCurrentTab(object sender, RoutedEventArgs e)
    {
        if (Sessions.SelectedItem is not TabViewItem tab) return;
        if (tab.Content is SessionView view) await view.ShutdownAsync();
        Sessions.TabItems.Remove(tab);
        if (Sessions.TabItems.Count == 0) AddSession();
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    private void OnFocusQuickConnect(object sender, RoutedEventArgs e) =>
        QuickHost.Focus(FocusState.Programmatic);

    /// <summary>
    /// Null when no tab is selected or the selected tab holds no SessionView, in which case Invoke
    /// does nothing.
    /// </summary>
    private SessionView? ActiveSession => Sessions.SelectedItem is TabViewItem { Content: SessionView view } ? view : null;
    private void OnShowSiteManager(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.SiteManager);
    private void OnRenameRemote(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.RenameRemote);
    private void OnDeleteRemote(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.DeleteRemote);
    private void OnRefreshSession(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Refresh);
    private void OnToggleDirectoryTrees(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.ToggleTrees);
    private void OnConnectSite(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Connect);
    private void OnDisconnectSite(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Disconnect);
    private void OnUploadSelected(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Upload);
    private void OnDownloadSelected(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Download);
    private void OnFocusRemoteSearch(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.FocusSearch);
    private void OnCompareDirectories(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.Compare);
    private void OnToggleSynchronizedBrowsing(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.ToggleSynchronizedBrowsing);
    private void OnAddCurrentBookmark(object sender, RoutedEventArgs e) => Invoke(SessionMenuCommand.AddBookmark);
    private void Invoke(SessionMenuCommand command) => ActiveSession?.InvokeMenu(command);

    /// <summary>
    /// Reporting is awaited, so the dialog opens only once the app's log and API pair is available;
    /// if the current Application is not App, nothing is shown.
    /// </summary>
    private async Task ShowFeedbackAsync(bool useCriticalLog)
    {
        if (Microsoft.UI.Xaml.Application.Current is not App app)
        {
            return;
        }

        var (log, api) = await app.Reporting;
        var dialog = new FeedbackDialog(api, log, useCriticalLog);
        dialog.XamlRoot = Root.XamlRoot;
        await dialog.ShowAsync();
    }

    private async void OnSendFeedback(object sender, RoutedEventArgs e) => await ShowFeedbackAsync(false);
    private async void OnSendCriticalReport(object sender, RoutedEventArgs e) => await ShowFeedbackAsync(true);

    private async void OnShowVersion(object sender, RoutedEventArgs e)
    {
        var assembly = typeof(MainWindow).Assembly;
        // The informational version is cut at the first '+', so 1.2.3+abc shows as 1.2.3. Without
        // that attribute, the first three parts of the assembly version are used, and a fixed text
        // if neither exists.
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0]
            ?? assembly.GetName().Version?.ToString(3)
            ?? "알 수 없음";
        await ShowInformationAsync(
            "프로그램 버전",
            new TextBlock { Text = $"xftp {version}\n안전하고 빠른 Windows 파일 전송 클라이언트", TextWrapping = TextWrapping.Wrap });
    }

    private async void OnShowChangelog(object sender, RoutedEventArgs e)
    {
        var content = new TextBox
        {
            Text = ReadChangelog(),
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinWidth = 640,
            MaxHeight = 520,
        };
        ScrollViewer.SetVerticalScrollBarVisibility(content, ScrollBarVisibility.Auto);
        await ShowInformationAsync("업데이트 내역", content);
    }

    private async Task ShowInformationAsync(string title, object content)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = title,
            Content = content,
            CloseButtonText = "닫기",
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Reads the changelog embedded as a manifest resource; a missing resource yields a fixed
    /// message instead of an exception.
    /// </summary>
    private static string ReadChangelog()
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("XFtp.App.CHANGELOG.md");
        if (stream is null)
        {
            return "업데이트 내역을 읽을 수 없습니다.";
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void OnAddTab(TabView sender, object args) => AddSession();

    /// <summary>
    /// Same steps as OnCloseCurrentTab, but for the tab whose close button was pressed, which need
    /// not be the selected one.
    /// </summary>
    private async void OnCloseTab(TabView sender, TabViewTabCloseRequestedEventArgs args)
    {
        if (args.Tab.Content is SessionView view) await view.ShutdownAsync();
        sender.TabItems.Remove(args.Tab);
        if (sender.TabItems.Count == 0) AddSession();
    }

    /// <summary>
    /// Builds an ad-hoc profile from the quick-connect fields. A host that is empty after trimming
    /// does nothing, an empty port box (NaN) becomes 21, no selected protocol becomes Ftp, and a
    /// blank user becomes anonymous. The "N"-format GUID gives each quick connect a distinct id.
    /// </summary>
    private async void OnQuickConnect(object sender, RoutedEventArgs e)
    {
        var host = QuickHost.Text.Trim();
        if (host.Length == 0) return;
        var profile = new SiteProfile
        {
            Id = "quick-" + Guid.NewGuid().ToString("N"),
            Name = host,
            Host = host,
            Port = double.IsNaN(QuickPort.Value) ? 21 : (int)QuickPort.Value,
            Protocol = QuickProtocol.SelectedItem is SiteProtocol protocol ? protocol : SiteProtocol.Ftp,
            User = QuickUser.Text.Trim() is { Length: > 0 } user ? user : "anonymous",
        };
        // The password is copied out and the box cleared before any await, so it does not stay in
        // the field while the connection runs.
        var password = QuickPassword.Password;
        QuickPassword.Password = string.Empty;
        var view = AddSession();
        // The new tab's first load of its sites would clear a profile added before it ends.
        await view.SitesLoaded;
        view.Shell.Sites.Add(profile);
        // The session renames its tab after the connect attempt, through TitleChanged.
        await view.ConnectAsync(profile, password);
    }

    /// <summary>
    /// Each call creates a new store trio over the shared files, wires TitleChanged to update this
    /// tab's header, then adds the tab, selects it and returns the view.
    /// </summary>
    private SessionView AddSession()
    {
        var shell = new ShellViewModel(
            new SiteStore(Path.Combine(_dataRoot, "sites.json")),
            new DpapiCredentialStore(Path.Combine(_dataRoot, "credentials")),
            new TofuCertificateTrust(Path.Combine(_dataRoot, "known_hosts")));
        var view = new SessionView(shell);
        view.TitleChanged += (_, _) => RenameTab(view);
        var tab = new TabViewItem { Header = view.TabTitle, Content = view, IsClosable = true };
        Sessions.TabItems.Add(tab);
        Sessions.SelectedItem = tab;
        return view;
    }

    /// <summary>
    /// Locates the tab by reference to the view and stops at the first match; if the tab has
    /// already been removed, nothing changes.
    /// </summary>
    private void RenameTab(SessionView view)
    {
        foreach (var item in Sessions.TabItems)
        {
            if (item is TabViewItem tab && ReferenceEquals(tab.Content, view))
            {
                tab.Header = view.TabTitle;
                return;
            }
        }
    }

    /// <summary>
    /// Sessions shut down one after another in tab order, and reporting is closed only after all of
    /// them have finished.
    /// </summary>
    private async void OnClosed(object sender, WindowEventArgs args)
    {
        foreach (var item in Sessions.TabItems)
        {
            if (item is TabViewItem { Content: SessionView view })
            {
                await view.ShutdownAsync();
            }
        }
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            await app.CloseReportsAsync();
        }
    }
}
