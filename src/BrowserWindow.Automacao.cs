using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

/// <summary>What MainWindow drives on the browser: logins, opening processes and cases, downloads and the PJe popups.</summary>
public partial class BrowserWindow
{
    private TaskCompletionSource<bool>? _loginCompletion;
    private TaskCompletionSource<bool>? _epolLoginCompletion;
    private TaskCompletionSource<bool>? _processoPjeActivationCompletion;
    private bool _aguardandoLogin;
    private bool _loginAttempted;
    private bool _aguardandoEpolLogin;
    private bool _microsoftEmailSubmitted;
    private bool _microsoftPasswordSubmitted;
    private bool _epolHomeNeedsReloadAfterLogin;
    private DateTime _lastEpolHomeReloadTime;

    private readonly object _downloadsLock = new();
    private readonly List<CoreWebView2DownloadOperation> _activeDownloads = new();
    private TaskCompletionSource<string>? _nextAutomaticDownloadCompletion;
    private string? _nextAutomaticDownloadPath;
    private bool _nextAutomaticDownloadUseCleanup;
    private string? _nextAutomaticDownloadTargetDirectory;
    private string? _automaticDownloadDuplicateGuardPath;
    private string? _automaticDownloadDuplicateGuardUri;
    private DateTime _automaticDownloadDuplicateGuardUntil;
    private bool _manualSaveDialogActive;

    private bool _pjeWebViewReady;
    private bool _popupProtocoloAtivo;
    private bool _printPreviewSaveClicked;
    private Window? _popupProtocoloWindow;
    private WebView2? _popupProtocoloWebView;
    private WebViewAutomationService? _processoPjeAutomation;
    private WebViewAutomationService? _epolAutomation;
    private WebViewAutomationService? _epolCaseAutomation;

    /// <summary>Arguments: case URL (null when only the number is known) and ePol number.</summary>
    public event Action<string?, string?>? EpolCaseLinkSelected;
    public event Func<SyncManifestacaoEpolRequest, Task<SyncManifestacaoEpolResult>>? SyncManifestacaoEpolRequested;
    public event Func<ConsultarStatusEpolRequest, Task<ConsultarStatusEpolResult>>? ConsultarStatusEpolRequested;

    /// <summary>Bulk capture: every download goes to CaptureTargetDirectory (Downloads when empty) without a dialog.</summary>
    public bool IsCapturingDownloads { get; set; }
    public string? CaptureTargetDirectory { get; set; }
    public int ActiveCapturedDownloads { get { lock (_downloadsLock) return _activeDownloads.Count; } }

    /// <summary>The PJe tab, or the protocol popup while it is open.</summary>
    public WebViewAutomationService? PjeAutomationService { get; private set; }
    public WebViewAutomationService? ProcessoPjeAutomationService => ProcessoPjeWebView.CoreWebView2 is null ? null : _processoPjeAutomation ??= new WebViewAutomationService(ProcessoPjeWebView);
    /// <summary>The ePol home tab (Meus Casos, Tarefas).</summary>
    public WebViewAutomationService? EpolAutomationService => EpolWebView.CoreWebView2 is null ? null : _epolAutomation ??= new WebViewAutomationService(EpolWebView);
    public WebViewAutomationService? EpolCaseAutomationService => EpolCaseWebView.CoreWebView2 is null ? null : _epolCaseAutomation ??= new WebViewAutomationService(EpolCaseWebView);
    public bool PopupProtocoloAtivo => _popupProtocoloAtivo;
    public string CurrentUrl => GetWebView(_activeBrowserTab).Source?.ToString() ?? AddressTextBox.Text;
    public string PjeCurrentUrl => PjeWebView.Source?.ToString() ?? "";
    public string ProcessoPjeCurrentUrl => ProcessoPjeWebView.Source?.ToString() ?? "";
    public string EpolCaseCurrentUrl => EpolCaseWebView.Source?.ToString() ?? "";

    /// <summary>Same shape as ChromeCdpAutomationService.OpenPjeForGradeAsync; only the first grade is configured.</summary>
    public async Task OpenPjeForGradeAsync(string grade, bool forceHome = false)
    {
        _roboAtivo = true;
        if (!forceHome && IsCurrentPjePageForGrade(grade))
        {
            ActivateBrowserTab(BrowserTabKind.Pje);
            await EnsureWebViewAsync(BrowserTabKind.Pje);
            return;
        }

        await NavigateAsync(_settings.PjeFirstGradeUrl, BrowserTabKind.Pje, force: forceHome);
    }

    public async Task OpenPjeProcessUrlAsync(string url)
    {
        _roboAtivo = true;
        ActivateBrowserTab(BrowserTabKind.ProcessoPje);
        await SincronizarSessaoPjeParaAbaProcessoAsync();
        await NavigateAsync(url, BrowserTabKind.ProcessoPje, force: true);
        Activate();
    }

    public async Task EnsureProcessoPjeTabAsync()
    {
        ActivateBrowserTab(BrowserTabKind.ProcessoPje);
        await EnsureWebViewAsync(BrowserTabKind.ProcessoPje);
        Activate();
    }

    /// <summary>Loads (or with force reloads) the ePol home, first taking a login made in the Caso ePol tab.</summary>
    public async Task EnsureEpolHomeLoadedAsync(bool force = false)
    {
        _roboAtivo = true;
        await EnsureWebViewAsync(BrowserTabKind.Epol, focusInput: false);
        await SincronizarSessaoEpolCaseParaAbaHomeAsync();
        await EnsureEpolLoadedInBackgroundAsync(force);
    }

    public async Task EnsureEpolCaseTabAsync()
    {
        ActivateBrowserTab(BrowserTabKind.EpolCase);
        await EnsureWebViewAsync(BrowserTabKind.EpolCase);
        Activate();
    }

    /// <summary>
    /// Opens the case in the Caso ePol tab with the home tab's session. delegateEpolCaseToWindow and
    /// saveSetting change nothing here; the case is never handed back to EpolCaseLinkSelected.
    /// </summary>
    public async Task OpenEpolCaseAsync(string url, bool delegateEpolCaseToWindow = false, bool saveSetting = false, bool selectPecasTab = true)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        _roboAtivo = true;
        await EnsureWebViewAsync(BrowserTabKind.Epol, focusInput: false);
        await EnsureWebViewAsync(BrowserTabKind.EpolCase, focusInput: false);
        await SincronizarSessaoEpolParaAbaCasoAsync();
        await NavigateAsync(url, BrowserTabKind.EpolCase, force: true);
        if (selectPecasTab && IsEpolAuthenticatedUrl(EpolCaseCurrentUrl) && EpolCaseAutomationService is { } automation)
        {
            try
            {
                var aberta = await automation.ExecuteScriptAwaitingPromiseAsync($$"""
                    (async () => {
                    {{EpolPecasDownloadService.CommonScript()}}
                      return await abrirListaPecasSePossivel();
                    })()
                    """);
                if (aberta != "true") _logger.Warning("A aba Peças do Caso ePol não foi encontrada.");
            }
            catch (Exception ex)
            {
                _logger.Warning("Nao foi possivel abrir a aba Peças do Caso ePol: " + ex.Message);
            }
        }

        Activate();
    }

    /// <summary>Returns at once when the PJe tab is authenticated; otherwise starts the certificate login and waits for it.</summary>
    public async Task WaitForPjeLoginCompletionAsync(CancellationToken token)
    {
        await EnsureWebViewAsync(BrowserTabKind.Pje, focusInput: false);
        var url = PjeCurrentUrl;
        if (IsPjeAuthenticatedUrl(url)) return;
        _roboAtivo = true;
        _aguardandoLogin = true;
        var completion = _loginCompletion ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StatusTextBlock.Text = "Aguardando login/certificado digital no PJe...";
        // NavigationCompleted already ran for the login page on screen, so the click is made here.
        if (IsPjeLoginUrl(url) && !_loginAttempted)
        {
            _loginAttempted = true;
            await ClicarBotaoCertificadoComRetryAsync(BrowserTabKind.Pje);
        }

        await completion.Task.WaitAsync(token);
    }

    /// <summary>Returns at once when the Caso ePol (else ePol) tab is authenticated; otherwise fills the Microsoft login and waits (2FA is manual).</summary>
    public async Task WaitForEpolLoginCompletionAsync(CancellationToken token)
    {
        var tab = EpolCaseWebView.Source is { Scheme: "https" or "http" } ? BrowserTabKind.EpolCase : BrowserTabKind.Epol;
        await EnsureWebViewAsync(tab, focusInput: false);
        var url = GetWebView(tab).Source?.ToString();
        if (IsEpolAuthenticatedUrl(url)) return;
        _roboAtivo = true;
        _aguardandoEpolLogin = true;
        var completion = _epolLoginCompletion ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StatusTextBlock.Text = "Aguardando login no ePol (Microsoft)...";
        if (IsMicrosoftLoginUrl(url))
        {
            await PreencherLoginMicrosoftComRetryAsync(tab);
        }

        await completion.Task.WaitAsync(token);
    }

    /// <summary>
    /// Fills Microsoft's login with the stored ePol credential (e-mail from the settings first) and
    /// returns the JSON-quoted step: email_submitted, password_page, mfa_page, no_credential or not_ready.
    /// The password is only typed into Microsoft's own login page.
    /// </summary>
    private async Task<string?> PreencherLoginMicrosoftComRetryAsync(BrowserTabKind tab)
    {
        var webView = GetWebView(tab);
        if (webView.CoreWebView2 == null) return "\"not_ready\"";
        var credential = _credentialStore.Read();
        var email = !string.IsNullOrWhiteSpace(_settings.EpolLoginEmail) ? _settings.EpolLoginEmail.Trim() : credential?.Email ?? "";
        var emailEnviado = false;
        string? resultado = "\"not_ready\"";
        await Task.Delay(1500);
        // The e-mail and password steps are one page, so the loop goes on after the e-mail.
        for (var attempt = 1; attempt <= 20 && IsMicrosoftLoginUrl(webView.Source?.ToString()); attempt++)
        {
            resultado = await webView.ExecuteScriptAsync($$"""
                (function() {
                  const email = {{JsonSerializer.Serialize(email)}};
                  const senha = {{JsonSerializer.Serialize(credential?.Password ?? "")}};
                  const visivel = el => !!el && el.offsetParent !== null;
                  const preencher = (campo, valor) => {
                    Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set.call(campo, valor);
                    campo.dispatchEvent(new Event('input', { bubbles: true }));
                    campo.dispatchEvent(new Event('change', { bubbles: true }));
                  };
                  const avancar = () => document.querySelector('#idSIButton9, input[type="submit"], button[type="submit"]')?.click();
                  if (document.querySelector('#idRichContext_DisplaySign, #idDiv_SAOTCAS_Title, #idDiv_SAOTCC_Title')) return 'mfa_page';
                  if (visivel(document.querySelector('#KmsiCheckboxField'))) { avancar(); return 'kmsi_confirmed'; }
                  const campoSenha = document.querySelector('input[name="passwd"], input[type="password"]');
                  if (visivel(campoSenha)) {
                    if (!senha) return 'no_credential';
                    if (!{{JsonSerializer.Serialize(_microsoftPasswordSubmitted)}}) { preencher(campoSenha, senha); avancar(); }
                    return 'password_page';
                  }
                  const campoEmail = document.querySelector('input[name="loginfmt"], input[type="email"]');
                  if (!visivel(campoEmail) || {{JsonSerializer.Serialize(_microsoftEmailSubmitted)}}) return 'not_ready';
                  if (!email) return 'no_credential';
                  preencher(campoEmail, email);
                  avancar();
                  return 'email_submitted';
                })();
                """);
            if (resultado == "\"email_submitted\"")
            {
                _microsoftEmailSubmitted = emailEnviado = true;
            }
            else if (resultado is "\"password_page\"" or "\"mfa_page\"" or "\"no_credential\"")
            {
                _microsoftPasswordSubmitted |= resultado == "\"password_page\"";
                if (resultado == "\"no_credential\"") _logger.Warning("Login do ePol: cadastre o e-mail e a senha do ePol nas Configurações para o preenchimento automático.");
                return resultado;
            }

            await Task.Delay(500);
        }

        return emailEnviado ? "\"email_submitted\"" : resultado;
    }

    /// <summary>Armed before the Protocolar click: a popup or a Processo PJe load after this counts as the transition.</summary>
    public void PrepararEsperaPosProtocolo()
    {
        _roboAtivo = true;
        _processoPjeActivationCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    public void CancelarEsperaPosProtocolo()
    {
        _processoPjeActivationCompletion?.TrySetResult(false);
        _processoPjeActivationCompletion = null;
    }

    public Task<bool> AguardarTransicaoPosProtocoloAsync(TimeSpan timeout, CancellationToken token)
    {
        StatusTextBlock.Text = "Aguardando a tela pós-protocolo do PJe...";
        return AguardarCondicaoAsync(() => _popupProtocoloAtivo || _processoPjeActivationCompletion?.Task is { IsCompletedSuccessfully: true, Result: true }, timeout, token);
    }

    public Task<bool> AguardarTrocaParaPopupProtocoloAsync(TimeSpan timeout) =>
        AguardarCondicaoAsync(() => _popupProtocoloAtivo, timeout, CancellationToken.None);

    private static async Task<bool> AguardarCondicaoAsync(Func<bool> condicao, TimeSpan timeout, CancellationToken token)
    {
        var limite = DateTime.UtcNow + timeout;
        while (!condicao())
        {
            if (DateTime.UtcNow >= limite) return false;
            await Task.Delay(250, token);
        }

        return true;
    }

    /// <summary>Prints the protocol popup's page to a PDF through WebView2, without any Windows dialog.</summary>
    public async Task<bool> SalvarPopupProtocoloComoPdfAsync(string outputPath, CancellationToken token)
    {
        var popup = _popupProtocoloWebView;
        if (popup?.CoreWebView2 is null) return false;
        try
        {
            for (var attempt = 0; attempt < 60 && await popup.ExecuteScriptAsync("document.readyState") != "\"complete\""; attempt++)
            {
                await Task.Delay(500, token);
            }

            await Task.Delay(1000, token);
            if (File.Exists(outputPath)) File.Delete(outputPath);
            var printSettings = popup.CoreWebView2.Environment.CreatePrintSettings();
            printSettings.ShouldPrintBackgrounds = true;
            var ok = await popup.CoreWebView2.PrintToPdfAsync(outputPath, printSettings);
            _logger.Info((ok ? "PDF do pop-up do PJe salvo em: " : "Falha ao gerar o PDF do pop-up do PJe: ") + outputPath);
            return ok && File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning("Nao foi possivel salvar o pop-up do PJe como PDF: " + ex.Message);
            return false;
        }
    }

    /// <summary>Opens the document URL in the auxiliary popup and prints it to outputPath; the caller closes the popup.</summary>
    public async Task<bool> OpenAndSaveDirectPdfPopupAsync(string url, string outputPath, CancellationToken token)
    {
        await OpenPjeProtocolResultPopupDirectlyAsync(url);
        var popup = _popupProtocoloWebView;
        if (popup?.CoreWebView2 is null) return false;
        var carregado = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        popup.CoreWebView2.NavigationCompleted += (_, e) => carregado.TrySetResult(e.IsSuccess);
        // A document that did not load (or turned into a download) would print as a blank page.
        if (await Task.WhenAny(carregado.Task, Task.Delay(TimeSpan.FromSeconds(60), token)) != carregado.Task || !carregado.Task.Result)
        {
            _logger.Warning("O documento do PJe não carregou no pop-up para impressão: " + url);
            return false;
        }

        return await SalvarPopupProtocoloComoPdfAsync(outputPath, token);
    }

    public void FecharPopupProtocoloSeAtivo()
    {
        _popupProtocoloWindow?.Close();
    }

    /// <summary>
    /// The next download goes to targetDirectory\fileName (Downloads when the folder is empty) with
    /// no dialog; with an empty fileName the server's name is kept, less its -yyyy.MM.dd suffix. The
    /// fields are set before this returns, because the click that starts the download comes right after.
    /// </summary>
    public Task<string> PrepareNextAutomaticDownloadAsync(string fileName, string targetDirectory, CancellationToken token)
    {
        ClearPreparedAutomaticDownload();
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _nextAutomaticDownloadUseCleanup = string.IsNullOrWhiteSpace(fileName);
        _nextAutomaticDownloadTargetDirectory = targetDirectory;
        if (!_nextAutomaticDownloadUseCleanup)
        {
            var path = Path.Combine(string.IsNullOrWhiteSpace(targetDirectory) ? AppPaths.DownloadsDirectory : AppPaths.Ensure(targetDirectory), fileName);
            if (File.Exists(path)) File.Delete(path);
            _nextAutomaticDownloadPath = path;
        }

        _nextAutomaticDownloadCompletion = completion;
        token.Register(() => completion.TrySetCanceled(token));
        return completion.Task;
    }

    public void ClearPreparedAutomaticDownload()
    {
        _nextAutomaticDownloadCompletion?.TrySetCanceled();
        _nextAutomaticDownloadCompletion = null;
        _nextAutomaticDownloadPath = null;
        _nextAutomaticDownloadTargetDirectory = null;
        _nextAutomaticDownloadUseCleanup = false;
    }

    /// <summary>For 15 s after an automatic download, the PDF viewer's second save of the same file is dropped.</summary>
    private void ArmAutomaticDownloadDuplicateGuard(string path, string? uri)
    {
        _automaticDownloadDuplicateGuardPath = path;
        _automaticDownloadDuplicateGuardUri = uri;
        _automaticDownloadDuplicateGuardUntil = DateTime.UtcNow.AddSeconds(15);
    }

    /// <summary>
    /// Ends the wait of an armed download: the path once the file is complete, an error when it is
    /// interrupted for good. A resumable interruption may resume by itself, so the caller's timeout
    /// still covers it.
    /// </summary>
    private static void CompleteAutomaticDownload(CoreWebView2DownloadOperation download, TaskCompletionSource<string> completion, string path)
    {
        if (download.State == CoreWebView2DownloadState.Completed) completion.TrySetResult(path);
        else if (download.State == CoreWebView2DownloadState.Interrupted && !download.CanResume)
            completion.TrySetException(new IOException($"O download de {Path.GetFileName(path)} foi interrompido ({download.InterruptReason})."));
    }

    private bool ShouldCancelAutomaticDownloadDuplicate(CoreWebView2DownloadStartingEventArgs e)
    {
        var uri = e.DownloadOperation?.Uri ?? "";
        return DateTime.UtcNow < _automaticDownloadDuplicateGuardUntil &&
               (string.Equals(uri, _automaticDownloadDuplicateGuardUri, StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) ||
                uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(Path.GetFileName(e.DownloadOperation?.ResultFilePath), Path.GetFileName(_automaticDownloadDuplicateGuardPath), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>PJe automation (this window's property and MainWindow's PJeAutomationService) follows the popup while it is open.</summary>
    private void SetPjeAutomationService(WebViewAutomationService service)
    {
        PjeAutomationService = service;
        _pjeAutomation.SetWebViewAutomation(service);
    }

    /// <summary>
    /// The popup's window.print() (the receipt's print preview) is answered by the app: with an armed
    /// automatic download the page is printed to that file once; otherwise the normal print dialog opens.
    /// </summary>
    private void RegisterPrintPreviewAutoSaver(WebView2 webView)
    {
        var core = webView.CoreWebView2;
        _ = core.AddScriptToExecuteOnDocumentCreatedAsync("window.print = () => window.chrome.webview.postMessage({ type: 'solvalio-print-preview' });");
        core.WebMessageReceived += async (_, e) =>
        {
            if (!e.WebMessageAsJson.Contains("solvalio-print-preview", StringComparison.Ordinal)) return;
            var path = _nextAutomaticDownloadPath;
            var completion = _nextAutomaticDownloadCompletion;
            if (_printPreviewSaveClicked || path is null || completion is null)
            {
                core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                return;
            }

            _printPreviewSaveClicked = true;
            _nextAutomaticDownloadPath = null;
            _nextAutomaticDownloadCompletion = null;
            if (await core.PrintToPdfAsync(path))
            {
                _logger.Info("Visualização de impressão salva automaticamente em: " + path);
                completion.TrySetResult(path);
            }
            else
            {
                completion.TrySetException(new IOException("O WebView2 não gerou o PDF da visualização de impressão."));
            }
        };
    }
}
