/*
 * Keeps an installed copy current through Velopack, using the web feed with a downloader that is
 * aware of the proxy settings. The constructor picks up any update that an earlier run downloaded.
 * Start either applies that update and exits, or launches a loop that checks once at start and
 * then every six hours. Every check goes through CheckAndDownloadAsync, which a semaphore limits
 * to one at a time. It publishes each step through Status and StatusChanged and stores the
 * downloaded release in _pendingAsset for PrepareUpdateAndRestart. Dispose cancels the shared
 * lifetime token, which ends the loop and any wait or download.
 */
using SolvaLio.Models;
using Velopack;
using Velopack.Sources;

namespace SolvaLio.Services;

public sealed class AppUpdateService : IAppUpdateService, IDisposable
{
    public const string FeedUrl = "https://solvalio.updates.example/releases/win-x64/stable";
    public const string Channel = "win-x64-stable";

    private readonly Logger _logger;
    private readonly Func<bool> _isApplicationIdle;
    private readonly UpdateManager _manager;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private VelopackAsset? _pendingAsset;
    private Task? _periodicTask;

    public event Action<AppUpdateStatus>? StatusChanged;
    public AppUpdateStatus Status { get; private set; }
    public bool IsInstalled { get; }

    public AppUpdateService(Logger logger, Func<bool> isApplicationIdle, Func<AppSettings> settingsProvider)
    {
        _logger = logger;
        _isApplicationIdle = isApplicationIdle;
        // When more than ten delta packages would be needed, Velopack downloads the full package
        // instead. The downloader gets the settings Func itself, so it can read the settings at
        // download time.
        _manager = new UpdateManager(new SimpleWebSource(FeedUrl, new ProxyAwareFileDownloader(settingsProvider)), new UpdateOptions { ExplicitChannel = Channel, MaximumDeltasBeforeFallback = 10 });
        IsInstalled = _manager.IsInstalled;
        // Non-null when a previous session downloaded an update without applying it; the initial
        // status then reports it ready at 100 percent.
        _pendingAsset = _manager.UpdatePendingRestart;
        Status = _pendingAsset == null
            ? new AppUpdateStatus(IsInstalled ? AppUpdateState.Idle : AppUpdateState.Unsupported, IsInstalled ? "" : "Atualizações disponíveis somente na versão instalada.")
            : new AppUpdateStatus(AppUpdateState.ReadyToRestart, "Atualização pronta para instalar.", CalVerFormatter.Format(_pendingAsset.Version.ToString()), 100);
    }

    /// <summary>
    /// Runs at most once: repeat calls, and every call on a copy that is not installed, return at
    /// once. A pending update from an earlier session is applied here, which ends the process.
    /// </summary>
    public void Start()
    {
        if (!IsInstalled || _periodicTask != null) return;
        if (_pendingAsset != null)
        {
            ApplyImmediatelyAndRestart();
            return;
        }
        _periodicTask = RunPeriodicChecksAsync(_lifetime.Token);
    }

    public Task CheckNowAsync() => CheckAndDownloadAsync(isManual: true, _lifetime.Token, installImmediately: false);

    /// <summary>
    /// Returns false while automation is busy or nothing has been downloaded. On true, Velopack
    /// applies the update silently and relaunches after this process exits, but unlike
    /// ApplyImmediatelyAndRestart this method does not exit, so the caller must close the app.
    /// </summary>
    public bool PrepareUpdateAndRestart()
    {
        if (!_isApplicationIdle() || _pendingAsset is null) return false;
        _manager.WaitExitThenApplyUpdates(_pendingAsset, silent: true, restart: true);
        return true;
    }

    private async Task RunPeriodicChecksAsync(CancellationToken token)
    {
        try
        {
            // Only this first check passes installImmediately. An update found at startup
            // therefore skips the idle wait and is applied right after its download, while the
            // six-hourly checks wait for idle and leave the update for a restart.
            await CheckAndDownloadAsync(false, token, installImmediately: true);
            while (!token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromHours(6), token);
                await CheckAndDownloadAsync(false, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    private async Task CheckAndDownloadAsync(bool isManual, CancellationToken token, bool installImmediately = false)
    {
        if (!IsInstalled)
        {
            SetStatus(new AppUpdateStatus(AppUpdateState.Unsupported, "Instale o SolvaLio pelo Setup para habilitar atualizações.", IsManual: isManual));
            return;
        }
        // A zero timeout makes an overlapping check return at once without touching the status.
        // Returning before the try keeps finally from releasing a slot this call never took.
        if (!await _checkLock.WaitAsync(0, token))
        {
            return;
        }
        try
        {
            SetStatus(new AppUpdateStatus(AppUpdateState.Checking, "Verificando atualizações...", IsManual: isManual));
            var update = await _manager.CheckForUpdatesAsync();
            if (update == null) { SetStatus(new AppUpdateStatus(AppUpdateState.UpToDate, "Você já está usando a versão mais recente.", IsManual: isManual)); return; }
            var version = CalVerFormatter.Format(update.TargetFullRelease.Version.ToString());
            SetStatus(new AppUpdateStatus(AppUpdateState.Available, $"Nova versão {version} disponível.", version, IsManual: isManual));
            // Polls every five seconds so that no download starts while automation runs; the delay
            // honors the lifetime token, so Dispose ends the wait.
            while (!installImmediately && !_isApplicationIdle())
            {
                SetStatus(new AppUpdateStatus(AppUpdateState.WaitingForIdle, $"Versão {version} aguardando o término da automação.", version, IsManual: isManual));
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
            SetStatus(new AppUpdateStatus(AppUpdateState.Downloading, $"Baixando a versão {version}...", version, IsManual: isManual));
            await _manager.DownloadUpdatesAsync(update, p => SetStatus(new AppUpdateStatus(AppUpdateState.Downloading, $"Baixando a versão {version}: {p}%", version, p, isManual)), token);
            // Set only once DownloadUpdatesAsync has completed, and it is this value that
            // PrepareUpdateAndRestart later checks.
            _pendingAsset = update.TargetFullRelease;
            SetStatus(new AppUpdateStatus(AppUpdateState.ReadyToRestart, $"Versão {version} pronta. Reinicie para atualizar.", version, 100, isManual));
            _logger.Success($"Atualização {version} baixada e validada.");
            if (installImmediately) ApplyImmediatelyAndRestart();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception ex)
        {
            _logger.Warning($"Não foi possível verificar ou baixar atualizações: {ex.Message}");
            // The full exception text, inner exceptions included, is searched for 407 or proxy
            // authentication so that a proxy refusal gets specific guidance; any other error gets
            // the generic message.
            var message = ex.ToString().Contains("407", StringComparison.OrdinalIgnoreCase) || ex.ToString().Contains("proxy authentication", StringComparison.OrdinalIgnoreCase)
                ? "O proxy recusou a autenticação do Windows (erro 407). Confirme o proxy nas Configurações ou conecte-se à rede/VPN institucional."
                : "Não foi possível verificar atualizações. Tente novamente mais tarde.";
            SetStatus(new AppUpdateStatus(AppUpdateState.Error, message, IsManual: isManual));
        }
        finally { _checkLock.Release(); }
    }

    /// <summary>
    /// WaitExitThenApplyUpdates waits for this process to end, so Environment.Exit follows at once
    /// to let the update install and relaunch the app.
    /// </summary>
    private bool ApplyImmediatelyAndRestart()
    {
        if (_pendingAsset is null) return false;
        _logger.Info("Aplicando imediatamente a atualização encontrada na abertura do aplicativo.");
        _manager.WaitExitThenApplyUpdates(_pendingAsset, silent: true, restart: true);
        Environment.Exit(0);
        return true;
    }

    /// <summary>
    /// Handlers run synchronously on whichever thread calls this, including inside the download
    /// progress callback.
    /// </summary>
    private void SetStatus(AppUpdateStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }
    /// <summary>
    /// Cancels the lifetime token, which stops the loop and any delay, idle wait or download; that
    /// cancellation is swallowed rather than reported as an error.
    /// </summary>
    public void Dispose() => _lifetime.Cancel();
}
