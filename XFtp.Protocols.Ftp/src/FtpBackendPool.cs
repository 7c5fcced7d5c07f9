using XFtp.Abstractions;
using XFtp.Protocols.Ftp.Control;
using XFtp.Protocols.Ftp.Transport;

namespace XFtp.Protocols.Ftp;

/// <summary>
/// 한 사이트에 여는 FTP 연결들. 노는 연결을 먼저 빌려 주고, <see cref="MaxConcurrency"/> 보다 적게 열려
/// 있으면 새로 열고, 그렇지 않으면 하나가 돌아올 때까지 기다린다.
/// </summary>
public sealed class FtpBackendPool : IBackendPool
{
    readonly FtpConnectionSettings _settings;
    readonly IFtpTransportFactory _factory;
    readonly Func<ITimeline> _timeline;
    readonly SemaphoreSlim _slots;
    readonly Lock _gate = new();
    readonly Stack<FtpBackend> _idle = new();
    bool _disposed;

    public FtpBackendPool(FtpConnectionSettings settings, IFtpTransportFactory factory, int maxConcurrency,
        Func<ITimeline> timeline)
    {
        _settings = settings;
        _factory = factory;
        _timeline = timeline;
        MaxConcurrency = Math.Max(1, maxConcurrency);
        _slots = new SemaphoreSlim(MaxConcurrency, MaxConcurrency);
    }

    public int MaxConcurrency { get; }

    /// <summary>첫 연결을 연다. 돌려받은 lease 로 서버의 능력을 볼 수 있다.</summary>
    public async ValueTask<Result<Lease>> OpenAsync(CancellationToken ct)
    {
        await _slots.WaitAsync(ct).ConfigureAwait(false);
        FtpBackend? backend;
        using (_gate.EnterScope()) _idle.TryPop(out backend);
        if (backend is not null)
            return Result<Lease>.Ok(new Lease(this, backend));

        Result<FtpBackend> opened;
        try
        {
            opened = await ConnectAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            _slots.Release();
            throw;
        }
        if (opened.IsFailure)
        {
            _slots.Release();
            return opened.ToFailure<Lease>();
        }
        return Result<Lease>.Ok(new Lease(this, opened.Value));
    }

    public async ValueTask<Result<IBackendLease>> RentAsync(CancellationToken ct)
    {
        var rented = await OpenAsync(ct).ConfigureAwait(false);
        return rented.IsFailure ? rented.ToFailure<IBackendLease>() : Result<IBackendLease>.Ok(rented.Value);
    }

    async ValueTask<Result<FtpBackend>> ConnectAsync(CancellationToken ct)
    {
        var opened = await FtpControlChannel.OpenAsync(_factory, _settings.Endpoint, _timeline(), ct).ConfigureAwait(false);
        if (opened.IsFailure) return opened.ToFailure<FtpBackend>();
        var control = opened.Value;
        try
        {
            var step = _settings.Tls.Mode == FtpTlsMode.Explicit
                ? await control.AuthenticateTlsAsync(ct).ConfigureAwait(false)
                : Result.Ok();
            if (step.IsSuccess) step = await control.NegotiateAsync(_settings.SiteEncoding, ct).ConfigureAwait(false);
            if (step.IsSuccess) step = await control.LoginAsync(_settings.User, _settings.Password, _settings.Account, ct).ConfigureAwait(false);
            if (step.IsSuccess && control.IsSecure) step = await control.ProtectDataChannelAsync(ct).ConfigureAwait(false);
            if (step.IsSuccess) return Result<FtpBackend>.Ok(FtpBackend.Wrap(control, MaxConcurrency));
            await control.DisposeAsync().ConfigureAwait(false);
            return Result<FtpBackend>.Fail(step.Failure!);
        }
        catch
        {
            await control.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    async ValueTask ReturnAsync(FtpBackend backend)
    {
        // A cancelled transfer closes its connection, and a failed read or write leaves it dead:
        // such a connection is dropped, so the next rent opens a new one. A disposed pool closes
        // each connection as its lease comes back.
        bool keep;
        using (_gate.EnterScope())
        {
            keep = backend.IsConnected && !_disposed;
            if (keep) _idle.Push(backend);
        }
        if (!keep) await backend.DisposeAsync().ConfigureAwait(false);
        _slots.Release();
    }

    /// <summary>노는 연결은 바로 닫고, 빌려 준 연결은 돌아올 때 닫는다 — 돌고 있는 명령 밑에서 닫지 않는다.</summary>
    public async ValueTask DisposeAsync()
    {
        FtpBackend[] idle;
        using (_gate.EnterScope())
        {
            _disposed = true;
            idle = _idle.ToArray();
            _idle.Clear();
        }
        foreach (var backend in idle)
            await backend.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>빌린 연결 하나. 해제하면 한 번만 풀로 돌아간다.</summary>
    public sealed class Lease : IBackendLease
    {
        readonly FtpBackendPool _pool;
        int _returned;

        internal Lease(FtpBackendPool pool, FtpBackend backend)
        {
            _pool = pool;
            Backend = backend;
        }

        public IFileSystemBackend Backend { get; }

        public BackendCapabilities Capabilities => Backend.Capabilities;

        public ValueTask DisposeAsync() =>
            Interlocked.Exchange(ref _returned, 1) == 0 ? _pool.ReturnAsync((FtpBackend)Backend) : ValueTask.CompletedTask;
    }
}
