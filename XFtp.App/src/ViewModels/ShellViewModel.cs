using System.Collections.ObjectModel;
using XFtp.Abstractions;
using XFtp.Core.Filters;
using XFtp.Core.Listing;
using XFtp.Core.Sites;
using XFtp.Core.Sync;
using XFtp.Protocols.Ftp;
using XFtp.Protocols.Ftp.Listing;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.App.ViewModels;

/// <summary>
/// 화면의 중심이다 — 사이트 목록, 접속 상태, 그리고 나중에 붙는 탐색기와 전송 큐가 여기에 매인다.
///
/// 비밀번호를 여기 두지 않는다는 점이 중요하다. 화면에 보여 주거나 실수로 로그에 찍히면
/// 끝이다. 자격증명은 저장소에 두고 접속할 때만 꺼낸다.
/// </summary>
public sealed class ShellViewModel : ObservableBase
{
    private readonly SiteStore _siteStore;
    private readonly ICredentialStore _credentials;
    private readonly ICertificateTrust _trust;
    private FtpBackendPool? _pool;
    private SiteProfile? _connectedSite;
    /// <summary>The identity the trust judged Unknown during the current connect attempt.</summary>
    private ServerIdentity? _unknownIdentity;
    private bool _isBusy;
    private string _statusText = "연결되지 않음";
    private string _connectionSummary = string.Empty;

    /// <summary>저장된 사이트들이다.</summary>
    public ObservableCollection<SiteProfile> Sites { get; } = new();

    /// <summary>문제가 밖으로 드러나는 유일한 통로다.</summary>
    public MessageLogViewModel Log { get; } = new();

    /// <summary>현재 원격 경로에 붙인 이름을 모아 두는 창이다.</summary>
    public BookmarksViewModel Bookmarks { get; } = new();

    /// <summary>양쪽을 이름으로 맞춰 보는 창이다.</summary>
    public DirectoryComparisonViewModel Compare { get; } = new();

    /// <summary>로컬 쪽이 디렉터리를 기억하는 방식이다 — 캐시하지 않고 매번 다시 읽는다.</summary>
    public LocalDirectoryTree LocalTree { get; } = new();

    /// <summary>원격 쪽은 접속해 있지 않으면 디렉터리를 읽을 수 없다.</summary>
    public RemoteDirectoryTree RemoteTree { get; } = new();

    /// <summary>전송 큐를 저장해 두는 파일 경로다.</summary>
    public string QueueStorePath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xftp", "queue.json");

    /// <summary>보낼 파일을 담아 두는 창이다 — 비우지 않는 한 끊겨도 남는다.</summary>
    public TransferQueueViewModel Queue { get; }

    /// <summary>서버에서 이름을 바꾸거나 새 폴더를 만드는 일이다.</summary>
    public RemoteActionsViewModel Actions { get; }

    /// <summary>연결 때마다 새로 만든다 — 종료도 Queue가 아니라 여기서 멈춘다.</summary>
    public IBackendPool? Pool => _pool;

    /// <summary>사용자에게 예·아니오를 묻는다(제목, 본문) — 화면이 UserPrompts로 채운다. 비어 있으면 묻지 않는다.</summary>
    public Func<string, string, Task<bool>>? Confirm { get; set; }

    /// <summary>비우기를 수행할 사이트다.</summary>
    public string? ConnectedSiteId => _connectedSite?.Id;

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    /// <summary>어떤 사이트에 어떤 연결로 붙어 있는지다 — 평문 FTP는 눈에 띄어야 한다.</summary>
    public string ConnectionSummary
    {
        get => _connectionSummary;
        private set => Set(ref _connectionSummary, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (Set(ref _isBusy, value))
            {
                // CanConnect and CanDisconnect depend on IsBusy, so they are raised only when the
                // value actually changed.
                Raise(nameof(CanConnect));
                Raise(nameof(CanDisconnect));
            }
        }
    }

    public bool IsConnected => _pool is not null;
    public bool CanConnect => !IsBusy && !IsConnected;
    public bool CanDisconnect => !IsBusy && IsConnected;

    public ShellViewModel(
        SiteStore siteStore, ICredentialStore credentials, ICertificateTrust trust)
    {
        _siteStore = siteStore;
        _credentials = credentials;
        _trust = trust;

        Queue = new TransferQueueViewModel(Log);
        Actions = new RemoteActionsViewModel(Log);
        LocalPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    // ---------------------------------------------------------------- 사이트

    public async Task LoadSitesAsync(CancellationToken ct)
    {
        var loaded = await _siteStore.LoadAsync(ct);
        if (loaded.IsFailure)
        {
            Warn(loaded.Failure);
            return;
        }

        // The list is cleared only after a successful load, so a failed read keeps the sites
        // already shown.
        Sites.Clear();
        foreach (var site in loaded.Value)
        {
            Sites.Add(site);
        }
        Info($"사이트 {Sites.Count}개를 읽었다");
    }

    public async Task SaveSitesAsync(CancellationToken ct)
    {
        var saved = await _siteStore.SaveAsync(Sites.ToArray(), ct);
        if (saved.IsFailure)
        {
            Warn(saved.Failure);
        }
    }

    public async Task SaveCredentialAsync(string siteId, string password, CancellationToken ct)
    {
        var saved = await _credentials.SaveAsync(siteId, password, ct);
        if (saved.IsFailure)
        {
            Warn(saved.Failure);
            return;
        }
        Info("자격증명을 저장했다 (이 Windows 계정에서만 풀린다)");
    }

    public async Task DeleteCredentialAsync(string siteId, CancellationToken ct)
    {
        var deleted = await _credentials.DeleteAsync(siteId, ct);
        if (deleted.IsFailure)
        {
            Warn(deleted.Failure);
        }
    }

    /// <summary>현재 원격 경로에 붙인 이름을 저장한다.</summary>
    public async Task<SiteProfile?> AddBookmarkAsync(SiteProfile site, CancellationToken ct)
    {
        // An empty remote path means nothing has been listed yet, so there is nothing to bookmark.
        if (RemotePathText.Length == 0)
        {
            return null;
        }

        // A profile that is no longer in Sites is not saved, and null is returned.
        var index = Sites.IndexOf(site);
        if (index < 0)
        {
            return null;
        }

        var updated = BookmarksViewModel.With(site, RemotePathText);
        // Profiles are replaced rather than changed in place, so the new profile is written back
        // at the same index before saving.
        Sites[index] = updated;
        await SaveSitesAsync(ct);
        Bookmarks.Show(updated);
        return updated;
    }

    // ------------------------------------------------------------------ 연결

    /// <summary>
    /// 접속만 한다 — 목록 읽기나 전송을 여기서 시작하지 않는다.
    /// 실패는 던지지 않고 로그로 알려 화면 계층까지 밖으로 새지 않게 한다.
    /// </summary>
    public async Task ConnectAsync(SiteProfile site, string? passwordOverride, CancellationToken ct)
    {
        // Reconnecting while connected first tears down the old pool, so at most one pool is alive
        // at a time.
        if (IsConnected)
        {
            await DisconnectAsync();
        }

        IsBusy = true;
        StatusText = $"{site.Name} 에 접속 중…";
        FtpBackendPool? pool = null;

        try
        {
            // 비밀번호는 여기서만 잠깐 산다 — 바인딩하지 않고, 로그에 찍지 않는다.
            string? password;
            // A supplied override is used as is and the credential store is not consulted; an
            // empty string counts as a supplied password.
            if (passwordOverride is not null)
            {
                password = passwordOverride;
            }
            else
            {
                var loaded = await _credentials.LoadAsync(site.Id, ct);
                if (loaded.IsFailure)
                {
                    Warn(loaded.Failure);
                    StatusText = "접속 실패 — 비밀번호가 없다";
                    return;
                }
                password = loaded.Value;
            }

            var settings = BuildSettings(site, password);

            // The factory is built from the site's TLS options, so the choice between plain,
            // implicit and explicit TLS is fixed here for every connection the pool later opens.
            var factory = new SocketFtpTransportFactory(settings.Tls);

            var timeline = XFtp.Core.Diag.TransferTimeline.Start($"{site.Name} 접속");

            // 접속만 해 두면 나중에 연결 하나로만 전송해, 동시 연결 수를 정한 의미가 사라진다.
            pool = new FtpBackendPool(
                settings, factory, site.MaxConcurrentTransfers, () => timeline);

            // 목록 읽기나 전송을 여기서 시작하지 않는다 — 임대해 보는 것도 능력을 묻기 위해서일 뿐이다.
            _unknownIdentity = null;
            var opened = await pool.OpenAsync(ct);
            // A first-seen certificate fails inside the handshake on a pool thread; the user is
            // asked here, on the caller's thread, and a yes remembers it and tries once more.
            if (opened.IsFailure && _unknownIdentity is { } identity && Confirm is { } confirm
                && await confirm("처음 보는 서버 인증서",
                    $"{identity.Host}:{identity.Port} 의 인증서를 처음 본다.\nSHA-256 지문: {identity.Sha256Fingerprint}\n\n이 인증서를 믿고 기억할까?"))
            {
                await _trust.RememberAsync(identity, ct);
                opened = await pool.OpenAsync(ct);
            }
            if (opened.IsFailure)
            {
                Warn(opened.Failure);
                StatusText = "접속 실패";
                return;
            }
            var capabilities = opened.Value.Capabilities;
            await opened.Value.DisposeAsync();

            // Publishing the pool and site only after the lease is returned means IsConnected
            // never reports true for a half-opened connection.
            _pool = pool;
            _connectedSite = site;
            RemoteTree.Attach(pool);
            RemoteCapabilities = capabilities;
            ConnectionSummary = DescribeConnection(site, capabilities);
            StatusText = $"{site.Name} 에 연결됨";

            Info(timeline.Format());
            Info($"능력: {DescribeCapabilities(capabilities)}");
            // IsConnected, CanConnect and CanDisconnect are computed from _pool, so changing the
            // field raises nothing by itself; each change has to be announced by hand.
            Raise(nameof(IsConnected));
            Raise(nameof(CanConnect));
            Raise(nameof(CanDisconnect));

            // 연결이 곧 사이트 관리자 설정의 시작 경로로 이어진다.
            var remote = site.DefaultRemotePath;
            // An empty or missing default remote path falls back to the root "/".
            await NavigateRemoteAsync(remote is { Length: > 0 } ? remote : "/", ct);

            var local = site.DefaultLocalPath;
            if (local is { Length: > 0 })
            {
                LocalPath = local;
                await RefreshLocalAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as its own status rather than as a failure; IsBusy is still
            // reset in finally.
            StatusText = "접속 취소됨";
        }
        catch (Exception ex)
        {
            // 화면까지 예외가 올라가지 않게 한다.
            Warn(new Failure(FailureKind.Local,
                $"접속 중 예상 못 한 오류: {ex.GetType().Name}: {ex.Message}"));
            StatusText = "접속 실패";
        }
        finally
        {
            // The pool is not stored in _pool until the open succeeds, so a failed, cancelled or
            // thrown attempt disposes it here or its resources would outlive the call.
            if (pool is not null && pool != _pool)
            {
                await pool.DisposeAsync();
            }
            IsBusy = false;
        }
    }

    public async Task DisconnectAsync()
    {
        if (_pool is null)
        {
            return;
        }

        // The pool is disposed before the fields are cleared; the tree, comparison and remote
        // listing are emptied so no stale server data stays visible after disconnecting.
        await _pool.DisposeAsync();
        _pool = null;
        _connectedSite = null;
        RemoteCapabilities = null;
        RemoteTree.Detach();
        Compare.Clear();

        RemoteEntries.Clear();
        RemotePathText = string.Empty;
        RemoteSummary = string.Empty;

        ConnectionSummary = string.Empty;
        StatusText = "연결되지 않음";
        Raise(nameof(IsConnected));
        Raise(nameof(CanConnect));
        Raise(nameof(CanDisconnect));
        Info("연결을 끊었다");
    }

    /// <summary>마지막으로 알아낸 서버의 능력이다 — 연결되어 있지 않으면 비어 있다.</summary>
    public BackendCapabilities? RemoteCapabilities { get; private set; }

    public void StartQueue()
    {
        Queue.Start(_pool);
    }

    /// <summary>필터 문자열을 규칙으로 바꾼다.</summary>
    public NameFilter BuildFilter()
    {
        // Blank or whitespace-only text means no filter; text that fails to build a rule is logged
        // and also lets everything through, so a typo never hides the whole listing.
        if (string.IsNullOrWhiteSpace(FilterText))
        {
            return NameFilter.PassAll;
        }

        var built = NameFilter.TryCreate(
            new[] { new FilterRule(FilterKind.Name, FilterText.Trim()) },
            Array.Empty<FilterRule>());
        if (built.IsFailure)
        {
            Warn(built.Failure);
            return NameFilter.PassAll;
        }
        return built.Value;
    }

    // ---------------------------------------------------------------- 보조

    private FtpConnectionSettings BuildSettings(SiteProfile site, string password)
    {
        // Any protocol value other than Ftp and Ftps, including values added later, maps to
        // explicit TLS; DescribeConnection uses the same fallback so the summary matches.
        var mode = site.Protocol switch
        {
            SiteProtocol.Ftp => FtpTlsMode.None,
            SiteProtocol.Ftps => FtpTlsMode.Implicit,
            _ => FtpTlsMode.Explicit,
        };

        // 사이트 관리자에서 한 번 고르면 그 서버에 맞게 로그인할 때마다 쓴다.
        // 숫자면 Windows 코드 페이지라 그 값의 인코딩을, 이름이면 인터넷 표준 이름으로 찾는다.
        System.Text.Encoding? encoding = null;
        var encodingName = site.EncodingName;
        if (encodingName is { Length: > 0 })
        {
            // NumberStyles.None accepts only plain digits, so "936" is read as code page 936 while
            // a value like "-1" or " 936" is looked up as an encoding name instead.
            encoding = int.TryParse(encodingName, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var codePage)
                ? System.Text.CodePagesEncodingProvider.Instance.GetEncoding(codePage)
                    ?? System.Text.Encoding.GetEncoding(codePage)
                : System.Text.Encoding.GetEncoding(encodingName);
        }

        return new FtpConnectionSettings
        {
            Endpoint = new FtpEndpoint(
                site.Host,
                site.Port,
                implicitTls: mode == FtpTlsMode.Implicit),

            Tls = new FtpTlsOptions
            {
                Mode = mode,
                Trust = new UnknownIdentityCatcher(this),
            },

            User = site.User,
            Password = password,
            Account = site.Account,

            SiteEncoding = encoding,
        };
    }

    private string DescribeConnection(SiteProfile site, BackendCapabilities capabilities)
    {
        var security = site.Protocol switch
        {
            SiteProtocol.Ftp => "⚠ 평문 FTP — 비밀번호와 파일이 그대로 흐른다",
            SiteProtocol.Ftps => "🔒 FTPS (implicit)",
            _ => "🔒 FTPS (explicit)",
        };
        return $"{site.User}@{site.Host}:{site.Port} · {security} · 동시 연결 {capabilities.MaxConcurrentTransfers}";
    }

    private static string DescribeCapabilities(BackendCapabilities capabilities)
    {
        var parts = new[]
        {
            $"이어받기 {capabilities.Resume}",
            $"시각 {capabilities.TimestampPrecision}",
            capabilities.CanSetTimestamp ? "시각 쓰기 가능" : "시각 쓰기 불가",
            capabilities.ServerChecksums == ChecksumAlgorithms.None
                ? "서버 체크섬 없음"
                : $"서버 체크섬 {capabilities.ServerChecksums}",
        };
        return string.Join(", ", parts);
    }

    // -------------------------------------------------------- 목록의 정렬 상태

    private readonly PanelSort _localSort = new();
    private readonly PanelSort _remoteSort = new();

    /// <summary>로컬 목록에 보이는 항목들이다.</summary>
    public RangeObservableCollection<FileRowViewModel> LocalEntries { get; } = new();

    /// <summary>원격 목록에 보이는 항목들이다.</summary>
    public RangeObservableCollection<FileRowViewModel> RemoteEntries { get; } = new();

    public void SortLocal(RowSortKey key)
    {
        _localSort.Toggle(key);
        _localSort.Apply(LocalEntries);
        NotifyLocalHeaders();
    }

    public void SortRemote(RowSortKey key)
    {
        _remoteSort.Toggle(key);
        _remoteSort.Apply(RemoteEntries);
        NotifyRemoteHeaders();
    }

    public string LocalNameHeader => _localSort.Header(RowSortKey.Name);
    public string LocalSizeHeader => _localSort.Header(RowSortKey.Size);
    public string LocalTypeHeader => _localSort.Header(RowSortKey.Type);
    public string LocalModifiedHeader => _localSort.Header(RowSortKey.Modified);
    public string RemoteNameHeader => _remoteSort.Header(RowSortKey.Name);
    public string RemoteSizeHeader => _remoteSort.Header(RowSortKey.Size);
    public string RemoteTypeHeader => _remoteSort.Header(RowSortKey.Type);
    public string RemoteModifiedHeader => _remoteSort.Header(RowSortKey.Modified);

    private void NotifyLocalHeaders()
    {
        Raise(nameof(LocalNameHeader));
        Raise(nameof(LocalSizeHeader));
        Raise(nameof(LocalTypeHeader));
        Raise(nameof(LocalModifiedHeader));
    }

    private void NotifyRemoteHeaders()
    {
        Raise(nameof(RemoteNameHeader));
        Raise(nameof(RemoteSizeHeader));
        Raise(nameof(RemoteTypeHeader));
        Raise(nameof(RemoteModifiedHeader));
    }

    // ------------------------------------------- 목록 위의 파일 수와 총 크기

    private string _localSummary = string.Empty;
    private string _remoteSummary = string.Empty;

    /// <summary>선택 없이 보듯 파일 수와 총 크기다 — 선택하면 따로 붙인다.</summary>
    public string LocalSummary
    {
        get => _localSummary;
        private set => Set(ref _localSummary, value);
    }

    public string RemoteSummary
    {
        get => _remoteSummary;
        private set => Set(ref _remoteSummary, value);
    }

    public void ReportLocalSelection(int selected, long bytes)
    {
        // A count of zero or less shows only the totals, so a negative count is treated as no
        // selection.
        LocalSummary = selected <= 0
            ? Describe(LocalEntries)
            : $"{Describe(LocalEntries)}  —  {selected}개 선택, {Bytes(bytes)}";
    }

    public void ReportRemoteSelection(int selected, long bytes)
    {
        RemoteSummary = selected <= 0
            ? Describe(RemoteEntries)
            : $"{Describe(RemoteEntries)}  —  {selected}개 선택, {Bytes(bytes)}";
    }

    // ---------------------------------------------------------------- 디렉터리

    private string _localPath = string.Empty;
    private string _remotePathText = string.Empty;
    private string _filterText = string.Empty;
    private bool _synchronizedBrowsing;

    public string LocalPath
    {
        get => _localPath;
        set => Set(ref _localPath, value);
    }

    /// <summary>마지막으로 연 원격 경로다 — 경로 형식은 NavigateRemoteAsync에서 지킨다.</summary>
    public string RemotePathText
    {
        get => _remotePathText;
        private set => Set(ref _remotePathText, value);
    }

    public string FilterText
    {
        get => _filterText;
        set => Set(ref _filterText, value);
    }

    /// <summary>
    /// 로컬 쪽을 옮기면 원격 쪽도 같은 이름으로 옮긴다.
    /// 일부러 양쪽이 같은 이름을 가정하지 않는다: 어느 한쪽에 없으면 그쪽은 멈춘다.
    /// </summary>
    public bool SynchronizedBrowsing
    {
        get => _synchronizedBrowsing;
        set => Set(ref _synchronizedBrowsing, value);
    }

    public async Task RefreshLocalAsync(CancellationToken ct)
    {
        var path = LocalPath;
        var filter = BuildFilter();

        // Reading is moved onto a worker thread; the collection is only touched after the await,
        // back on the caller's context.
        var listed = await Task.Run(() => ReadLocal(path, filter, ct), ct);
        if (listed.IsFailure)
        {
            Warn(listed.Failure);
            return;
        }

        // After replacing the rows the current sort is applied again, so a new listing keeps the
        // column order the user picked.
        LocalEntries.ReplaceWith(listed.Value);
        _localSort.Apply(LocalEntries);
        LocalSummary = Describe(LocalEntries);
    }

    private static Result<IReadOnlyList<FileRowViewModel>> ReadLocal(
        string path, NameFilter filter, CancellationToken ct)
    {
        // A missing directory is reported as NotFound before enumeration starts; access and I/O
        // errors during enumeration become an Io failure, while any other exception propagates.
        if (!Directory.Exists(path))
        {
            return Result<IReadOnlyList<FileRowViewModel>>.Fail(
                FailureKind.NotFound, $"로컬 경로가 없다: {path}");
        }

        var rows = new List<FileRowViewModel>();
        try
        {
            var info = new DirectoryInfo(path);
            // Directories are added before files; the panel sort applied afterwards settles the
            // final order.
            foreach (var dir in info.EnumerateDirectories())
            {
                ct.ThrowIfCancellationRequested();
                if (filter.Allows(dir.Name, isDirectory: true))
                {
                    rows.Add(new FileRowViewModel(new LocalEntry(dir.Name, true, null,
                        dir.LastWriteTimeUtc), dir.FullName));
                }
            }
            foreach (var file in info.EnumerateFiles())
            {
                ct.ThrowIfCancellationRequested();
                if (filter.Allows(file.Name, isDirectory: false))
                {
                    rows.Add(new FileRowViewModel(new LocalEntry(file.Name, false, file.Length,
                        file.LastWriteTimeUtc), file.FullName));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return Result<IReadOnlyList<FileRowViewModel>>.Fail(
                FailureKind.Local, $"로컬 목록을 읽지 못했다: {ex.Message}");
        }

        return Result<IReadOnlyList<FileRowViewModel>>.Ok(rows);
    }

    /// <summary>선택 여부는 여기서 정하지 않는다 — 보여 줄 곳이 창마다 다르다.</summary>
    private static string Describe(IReadOnlyList<FileRowViewModel> rows)
    {
        var files = 0;
        var directories = 0;
        long bytes = 0;
        foreach (var row in rows)
        {
            if (row.IsDirectory)
            {
                directories++;
            }
            else
            {
                files++;
                // A file with no known size counts as zero bytes; directories never add to the
                // total.
                bytes += row.SizeBytes ?? 0;
            }
        }
        return $"{files}개 파일 / {directories}개 디렉터리.  총 크기: {Bytes(bytes)}";
    }

    /// <summary>
    /// N0 formats the value with group separators of the current culture, e.g. 1234567 becomes
    /// "1,234,567 바이트" under an English culture.
    /// </summary>
    private static string Bytes(long value) => $"{value:N0} 바이트";

    /// <summary>
    /// 왼쪽 폴더 관리자에서 옮긴다.
    /// 로컬 쪽은 언제든 다시 읽어도 되는 상태라 캐시를 비우지 않는다.
    /// </summary>
    public async Task NavigateLocalAsync(string path, CancellationToken ct)
    {
        LocalPath = path;
        await RefreshLocalAsync(ct);

        // 같이 보기에서 같은 이름이 없으면 그쪽은 멈춘다.
        if (SynchronizedBrowsing && IsConnected)
        {
            // The trailing separator is trimmed first because GetFileName of "C:\\a\\b\\" returns
            // an empty string; a drive root such as "C:\\" still yields nothing, and then the
            // remote side does not move.
            var name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            // The remote side moves only if the current remote path parses and the local folder
            // name can be joined to it; otherwise the remote side stays where it is.
            if (name.Length > 0 &&
                RemotePath.TryParse(RemotePathText, out var current, out _) &&
                current.TryCombine(name, out var moved, out _))
            {
                await NavigateRemoteAsync(moved.Value, ct);
            }
        }
    }

    public async Task NavigateRemoteAsync(string path, CancellationToken ct)
    {
        if (_pool is null)
        {
            return;
        }

        // 원격 경로로 쓸 수 없는 문자열은 서버에 보내기 전에 여기서 거른다.
        if (!RemotePath.TryParse(path, out var parsed, out var pathFailure))
        {
            Warn(new Failure(FailureKind.Unsupported, $"쓸 수 없는 원격 경로다: {pathFailure}"));
            return;
        }

        IsBusy = true;
        try
        {
            // Each listing rents its own connection from the pool, and await using returns it even
            // if the listing fails or is cancelled.
            var rented = await _pool.RentAsync(ct);
            if (rented.IsFailure)
            {
                Warn(rented.Failure);
                return;
            }

            await using var lease = rented.Value;

            var timeline = XFtp.Core.Diag.TransferTimeline.Start($"목록 {parsed}");
            var listed = await lease.Backend.ListAsync(parsed, ct);
            timeline.Mark("목록 수신");

            if (listed.IsFailure)
            {
                Warn(listed.Failure);
                return;
            }

            // 로컬 목록과 같은 필터를 거친다.
            var filter = BuildFilter();
            // Rows are cleared and added one by one after pre-sorting into directories then names;
            // the panel sort then reapplies the user's chosen column.
            RemoteEntries.Clear();
            foreach (var entry in Sorted(listed.Value))
            {
                if (filter.Allows(entry.Path.Name, entry.Kind == EntryKind.Directory))
                {
                    RemoteEntries.Add(new FileRowViewModel(entry));
                }
            }
            _remoteSort.Apply(RemoteEntries);

            // The path text is updated only after a successful listing, so a failed navigation
            // leaves the previous path and rows in place.
            RemotePathText = parsed.Value;
            RemoteSummary = Describe(RemoteEntries);
            // Capabilities are refreshed from the backend that served this listing, replacing what
            // the connect step recorded.
            RemoteCapabilities = lease.Backend.Capabilities;
            ReportListingTrouble(lease.Backend);
            StatusText = $"{parsed.Value} — 항목 {RemoteEntries.Count}개";
        }
        catch (OperationCanceledException)
        {
            StatusText = "취소됨";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// 불러오기는 통과했는데 일부 줄을 뜻에 맞춰 읽지 못한 상황이다.
    ///
    /// 목록 조회가 실패한 것이 아니라 해당 줄만 목록에서 빠진다는 점이 조용히 넘어갈 문제다.
    /// </summary>
    private void ReportListingTrouble(IFileSystemBackend backend)
    {
        // Only the FTP backend keeps a report of unparsed listing lines; other backends are
        // skipped.
        if (backend is not FtpBackend ftp)
        {
            return;
        }
        var report = ftp.LastListingReport;
        if (report is null || !report.HasUnparsedLines)
        {
            return;
        }

        Warn(new Failure(
            FailureKind.Protocol,
            $"목록 {report.Unparsed.Count}줄을 해석하지 못했다 — 그 항목들은 화면에 없다",
            report.Unparsed[0].ServerResponse));
    }

    /// <summary>원격은 디렉터리가 먼저 오게 하고 각 묶음 안에서 이름순.</summary>
    private static IEnumerable<RemoteEntry> Sorted(
        IReadOnlyList<RemoteEntry> entries)
    {
        var directories = new List<RemoteEntry>();
        var files = new List<RemoteEntry>();
        foreach (var entry in entries)
        {
            if (entry.Kind == EntryKind.Directory)
            {
                directories.Add(entry);
            }
            else
            {
                files.Add(entry);
            }
        }

        // Ordinal comparison is culture-independent and case-sensitive, so "B" sorts before "a".
        directories.Sort((a, b) => string.CompareOrdinal(a.Path.Name, b.Path.Name));
        files.Sort((a, b) => string.CompareOrdinal(a.Path.Name, b.Path.Name));

        return [.. directories, .. files];
    }

    // --------------------------------------------------------------- 비교

    /// <summary>양쪽 목록으로 무엇을 다시 보낼지 정한다.</summary>
    public void CompareDirectories()
    {
        // A null RemoteCapabilities means no connection; comparison needs the server's path case
        // rule from it.
        if (RemoteCapabilities is null)
        {
            Warn(new Failure(FailureKind.Unsupported, "연결되어 있지 않아 비교할 수 없다"));
            return;
        }

        Compare.Run(LocalEntries, RemoteEntries, new ComparisonOptions
        {
            CaseSensitive = RemoteCapabilities.CaseSensitivePaths,
            ServerTimeZoneOffset = _connectedSite?.ServerTimeZoneOffset,
        });

        StatusText = Compare.Summary;
    }

    // ---------------------------------------------------------------- 로그

    private void Info(string text) => Log.Info(text);
    private void Warn(Failure failure) => Log.Warn(failure);

    /// <summary>Passes every verdict of the shell's trust through and keeps the identity it judged Unknown.</summary>
    private sealed class UnknownIdentityCatcher(ShellViewModel shell) : ICertificateTrust
    {
        public async ValueTask<TrustVerdict> EvaluateAsync(ServerIdentity identity, CancellationToken ct)
        {
            var verdict = await shell._trust.EvaluateAsync(identity, ct).ConfigureAwait(false);
            if (verdict == TrustVerdict.Unknown)
            {
                shell._unknownIdentity = identity;
            }
            return verdict;
        }

        public ValueTask RememberAsync(ServerIdentity identity, CancellationToken ct) =>
            shell._trust.RememberAsync(identity, ct);
    }
}
