/*
 * Builds the main window's services and stores, wires their events to the UI, and hosts the shared
 * commands: login, history, settings, update banner, sync badge and log toggle. The constructor
 * creates the settings and services and builds the layout. Window_Loaded then fills the tabs,
 * starts the update service and starts the sync. One AppSettings instance is shared with the
 * services and is edited in place, never replaced. ExecuteOperationAsync runs each automation, and
 * the _cts field it sets is the busy flag that the stop button and the update service's idle test
 * both read.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SolvaLio.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every service built in the constructor; once the layout exists, its MessageLogged
    /// event is routed to the log panel.
    /// </summary>
    private readonly Logger _logger = new();
    private readonly SettingsStore _settingsStore = new();
    /// <summary>
    /// Loaded once in the constructor and never reassigned; ShowSettings_Click copies new values
    /// into this same object, so holders of the reference, and the update service's settings
    /// lambda, see the change.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly HistoryStore _historyStore = new();
    private readonly EpolPrazoManager _prazoManager;
    private readonly IEpolCredentialStore _credentialStore = new EpolCredentialStore();
    private readonly IAppUpdateService _updateService;
    private readonly EpolCrimeMappingStore _mappingStore = new();
    /// <summary>
    /// Loaded from _mappingStore in the constructor; not readonly, so other code can swap the list.
    /// </summary>
    private List<EpolCrimeMappingItem> _crimeMappings;
    private readonly IndiceProcessualStore _indiceProcessualStore = new();
    private readonly EpolVencidosStore _vencidosStore = new();
    private readonly PjeMapeamentoStore _pjeMapeamentoStore = new();
    private readonly CotaMinisterialCheckpointStore _cotaCheckpointStore = new();
    private readonly ArquivamentoCheckpointStore _arquivamentoCheckpointStore = new();
    private readonly EpolMovimentacaoRulesService _epolMovimentacaoRules = new();
    private readonly PJeAutomationService _automation;
    private readonly EpolProcedimentosVencidosService _vencidosService;
    private readonly PjeMapeamentoService _pjeMapeamentoService;
    private readonly EpolExtracaoDelegadoService _epolExtrator;
    private readonly EpolPecasDownloadService _epolPecasDownloadService;
    private readonly CertidaoMovimentacaoService _certidaoMovimentacaoService;
    private readonly PJeMovimentacaoDelegadoService _pjeMovimentador;
    private readonly AutomacaoEndToEndOrchestrator _automacaoEndToEndOrchestrator;
    private BrowserWindow? _browserWindow;
    private ChromeCdpAutomationService? _chromeCdp;
    /// <summary>Set only by ExecuteOperationAsync: non-null while an automation runs.</summary>
    private CancellationTokenSource? _cts;
    private int _programmaticEpolCaseNavigationDepth;
    /// <summary>
    /// Placed in the header by the layout; ExecuteOperationAsync moves it between running,
    /// completed, error and interrupted.
    /// </summary>
    private readonly StatusBadgeControl _statusBadge = new();

    // Cadastro
    private string? _currentUnmappedTypification;
    private bool _isUpdatingFavoritesUi;
    private bool _updatingSubjectFilter;
    private PjeProtocoloResult? _cadastroManualDadosPJe;
    private string? _cadastroManualCaminhoComprovante;

    public MainWindow()
    {
        // Settings are loaded first because PJeAutomationService and the update service's lambdas
        // read them.
        _settings = _settingsStore.Load();
        _prazoManager = new EpolPrazoManager(_historyStore);
        _crimeMappings = _mappingStore.Load();
        _automation = new PJeAutomationService(_logger, _settings);
        _vencidosService = new EpolProcedimentosVencidosService(_logger);
        _pjeMapeamentoService = new PjeMapeamentoService(_logger);
        _epolExtrator = new EpolExtracaoDelegadoService(_logger);
        _epolPecasDownloadService = new EpolPecasDownloadService(_logger);
        _certidaoMovimentacaoService = new CertidaoMovimentacaoService(_logger);
        _pjeMovimentador = new PJeMovimentacaoDelegadoService(_logger);
        // The orchestrator receives the same extractor, PJe mover and PJe automation instances the
        // window uses, not new ones.
        _automacaoEndToEndOrchestrator = new AutomacaoEndToEndOrchestrator(_logger, _epolExtrator, _pjeMovimentador, _automation);
        // The update service gets "_cts is null" as its idle test, so it can tell whether an
        // automation is running before it restarts.
        _updateService = new AppUpdateService(_logger, () => _cts is null, () => _settings);

        // InitializeComponent must come before MontarLayout, which arranges the controls it
        // creates; the log hookup follows so that messages have a panel to land in.
        InitializeComponent();
        MontarLayout();
        _logger.MessageLogged += LogPanel.Append;
        // Update status changes are marshalled through the dispatcher before they touch the banner
        // controls.
        _updateService.StatusChanged += status => Dispatcher.BeginInvoke(() => AplicarStatusAtualizacao(status));
        MainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
        // Closed is synchronous, so the browser CDP disposal is started and not awaited.
        Closed += (_, _) =>
        {
            _updateService.Dispose();
            _browserWindow?.Close();
            _ = _chromeCdp?.DisposeAsync().AsTask();
        };
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ConfigureMainTabs();
        // With no informational version attribute the string is empty, and CalVerFormatter
        // receives "".
        var versao = typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
        HeaderVersionTextBlock.Text = "v" + CalVerFormatter.Format(versao);
        CarregarVencidosNaTela();
        ApplyPjeMapeamentoData(_pjeMapeamentoStore.Load());
        AtualizarFilaPrazos();
        PopulateFavPanels();
        LoadCadastroOptions();
        PrepararAbaMovimentacao();
        RefreshUnmappedCrimeFavoritesComboBox();
        AplicarStatusAtualizacao(_updateService.Status);
        // Started before any automation can run: a pending update installs at once.
        _updateService.Start();
        IniciarSincronizacao();
    }

    /// <summary>The log column takes at most a third of the window, so the tabs keep their room.</summary>
    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a 1200-pixel-wide window caps the log column at 400.
        LogPanelColumn.MaxWidth = e.NewSize.Width / 3;
    }

    /// <summary>
    /// Opens the browser on the PJe home (the window clicks the certificate login itself) and on
    /// the ePol, whose Microsoft login is filled from the stored credential.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var browser = await EnsureBrowserWindowAsync();
            browser.Activate();
            await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: true);
            await browser.EnsureEpolHomeLoadedAsync();
            _logger.Info("Navegador aberto para o login no PJe e no ePol.");
        }
        catch (Exception ex)
        {
            _logger.Error("Não foi possível abrir o navegador para o login: " + ex.Message);
        }
    }

    private void ShowHistory_Click(object sender, RoutedEventArgs e)
    {
        new HistoryWindow(_historyStore) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// The dialog edits a copy; its values are copied into the live instance, which the PJe
    /// automation and the browser window hold, then saved.
    /// </summary>
    private void ShowSettings_Click(object sender, RoutedEventArgs e)
    {
        var janela = new SettingsWindow(_settings, _credentialStore, _updateService) { Owner = this };
        // A cancelled dialog leaves the settings untouched and saves nothing.
        if (janela.ShowDialog() != true) return;

        // The old sync address is kept so that the sync is restarted only when the address
        // actually changes.
        var servidorSync = _settings.SyncServerUrl;
        // Copies every public property that can be read and written from the dialog's copy onto
        // the live instance.
        foreach (var propriedade in typeof(AppSettings).GetProperties().Where(p => p.CanRead && p.CanWrite))
            propriedade.SetValue(_settings, propriedade.GetValue(janela.Settings));
        _settingsStore.Save(_settings);
        // The CDP service and the browser window are pushed the updated settings explicitly; when
        // either is not open yet it is skipped.
        _chromeCdp?.UpdateSettings(_settings);
        _browserWindow?.UpdateSettings(_settings);
        if (servidorSync != _settings.SyncServerUrl) IniciarSincronizacao();
        PopulateFavPanels();
        LoadCadastroOptions();
        CarregarOpcoesMovimentacao();
        RefreshUnmappedCrimeFavoritesComboBox();
        _logger.Success("Configurações salvas.");
    }

    private void RestartUpdate_Click(object sender, RoutedEventArgs e)
    {
        // A false return means the restart is deferred; the warning tells the user it waits for
        // the running automation.
        if (_updateService.PrepareUpdateAndRestart())
            Application.Current.Shutdown();
        else
            _logger.Warning("A atualização será aplicada quando a automação em execução terminar.");
    }

    private void DismissUpdate_Click(object sender, RoutedEventArgs e)
    {
        UpdateBannerBorder.Visibility = Visibility.Collapsed;
    }

    /// <summary>The banner shows while an update is on its way or ready; the restart button only when ready.</summary>
    private void AplicarStatusAtualizacao(AppUpdateStatus status)
    {
        // Any other state hides the whole banner, including after a dismissal.
        UpdateBannerBorder.Visibility = status.State is AppUpdateState.Available or AppUpdateState.WaitingForIdle
            or AppUpdateState.Downloading or AppUpdateState.ReadyToRestart ? Visibility.Visible : Visibility.Collapsed;
        UpdateBannerTitleTextBlock.Text = status.State == AppUpdateState.ReadyToRestart
            ? $"Atualização {status.Version} pronta para instalar"
            : $"Nova versão {status.Version} disponível";
        UpdateBannerMessageTextBlock.Text = status.Message;
        UpdateProgressBar.Value = status.Progress;
        UpdateProgressBar.Visibility = status.State == AppUpdateState.Downloading ? Visibility.Visible : Visibility.Collapsed;
        RestartUpdateButton.Visibility = status.State == AppUpdateState.ReadyToRestart ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Starts the sync with the configured server (none when blank) and feeds the header badge.</summary>
    private void IniciarSincronizacao()
    {
        // A null result means no sync: either the address is blank or it failed validation, and
        // only the latter is warned about.
        var sync = DataSyncService.Configurar(_settings.SyncServerUrl);
        // Disconnected falls to the default arm of AplicarEstadoSync, so the badge reads "Offline"
        // until the sync reports a state.
        AplicarEstadoSync(SyncConnectionState.Disconnected);
        if (sync is null && !string.IsNullOrWhiteSpace(_settings.SyncServerUrl))
            _logger.Warning($"Endereço do servidor de sincronização inválido: '{_settings.SyncServerUrl}' (use http:// ou https://). A sincronização fica desligada.");
        if (sync is null) return;
        sync.StateChanged += estado => Dispatcher.BeginInvoke(() => AplicarEstadoSync(estado));
        sync.Iniciar();
    }

    private void AplicarEstadoSync(SyncConnectionState estado)
    {
        // Any state not listed, Disconnected included, shows "Offline" in the silver brush.
        var (texto, pincel) = estado switch
        {
            SyncConnectionState.Connecting => ("Conectando…", "WarningBrush"),
            SyncConnectionState.Connected => ("Sincronizado", "SuccessBrush"),
            SyncConnectionState.Synchronizing => ("Sincronizando…", "InfoBlueBrush"),
            SyncConnectionState.Error => ("Erro de sincronização", "ErrorBrush"),
            _ => ("Offline", "SilverBrush")
        };
        SyncStatusTextBlock.Text = texto;
        SyncStatusDot.Fill = (Brush)FindResource(pincel);
    }

    private void ToggleLog_Click(object sender, RoutedEventArgs e)
    {
        // A width of 0 hides the log column; 360 restores the width the layout starts with.
        var mostrar = LogPanel.Visibility != Visibility.Visible;
        LogPanel.Visibility = mostrar ? Visibility.Visible : Visibility.Collapsed;
        LogPanelColumn.Width = new GridLength(mostrar ? 360 : 0);
    }

    /// <summary>
    /// Runs one automation: a second one is refused while another runs, the stop button is enabled
    /// for its length, and its result lands in the history. Never rethrows, because the
    /// async void handlers await it.
    /// </summary>
    private async Task ExecuteOperationAsync(RobotState state, Button stopButton, OperationHistoryRecord history, Func<CancellationToken, Task<AutomationPlaceholderResult>> operation)
    {
        // A refused run still returns normally and writes no history record.
        if (_cts != null)
        {
            _logger.Warning("Já existe uma automação em execução. Aguarde o término ou interrompa.");
            return;
        }

        // The source is disposed when the method returns, after the finally block has already
        // cleared _cts.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        stopButton.IsEnabled = true;
        _statusBadge.SetState(state);
        _logger.System($"Iniciando: {history.OperationType}.");
        try
        {
            var resultado = await operation(cts.Token);
            history.Result = resultado.Result;
            history.Observation = resultado.Observation;
            // A result such as "Falha ao protocolar" or "falha" counts as failed, whatever its
            // case, and any other text counts as success.
            var falhou = resultado.Result.StartsWith("Falha", StringComparison.OrdinalIgnoreCase);
            _statusBadge.SetState(falhou ? RobotState.Error : RobotState.Completed);
            var linha = $"{history.OperationType}: {resultado.Result}. {resultado.Observation}";
            if (falhou) _logger.Error(linha); else _logger.Success(linha);
        }
        catch (OperationCanceledException)
        {
            history.Result = "Interrompido";
            history.Observation = "Interrompido pelo usuário.";
            _statusBadge.SetState(RobotState.Interrupted);
            _logger.Warning($"{history.OperationType}: interrompido pelo usuário.");
        }
        catch (Exception ex)
        {
            history.Result = "Falha";
            history.Observation = ex.Message;
            _statusBadge.SetState(RobotState.Error);
            _logger.Error($"{history.OperationType}: falha inesperada: {ex.Message}");
        }
        finally
        {
            // _cts is cleared first, so new automations and the update service's idle test are
            // free again even if saving the history fails.
            _cts = null;
            stopButton.IsEnabled = false;
            // Saving the history is guarded so no exception escapes into the awaiting async void
            // handler.
            try
            {
                _historyStore.Append(history);
            }
            catch (Exception ex)
            {
                _logger.Warning("Não foi possível gravar o histórico: " + ex.Message);
            }
            // The deadline queue is refreshed after every run, whatever its outcome.
            AtualizarFilaPrazos();
        }
    }

    private void StopAutomation_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is running, so there is nothing to cancel.
        if (_cts is null) return;
        _cts.Cancel();
        // The token only stops the waiting: the page scripts of the PJe tabs stop on this flag.
        foreach (var aba in new[] { _browserWindow?.PjeAutomationService, _browserWindow?.ProcessoPjeAutomationService })
            _ = aba?.ExecuteScriptAsync("window.__solvalioAbortAutomation = true;");
        _logger.Warning("Interrupção solicitada pelo usuário.");
    }
}
