using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

/// <summary>The browser, ePol and number helpers that every tab's jobs run through.</summary>
public partial class MainWindow
{
    /// <summary>The case-id pattern the ePol page scripts use for case links.</summary>
    private static readonly Regex EpolCaseIdRegex = new(@"/(documento|caso|flagranteIpl|flagrante|inquerito|procedimento)/(\d+)", RegexOptions.IgnoreCase);

    /// <summary>
    /// Creates the browser window once and subscribes its three events; a closed window is
    /// dropped so the next call builds a new one.
    /// </summary>
    private Task<BrowserWindow> EnsureBrowserWindowAsync()
    {
        if (_browserWindow is null)
        {
            var browser = new BrowserWindow(_settings, _logger, _automation, _credentialStore);
            browser.EpolCaseLinkSelected += async (url, numero) =>
            {
                try
                {
                    await HandleEpolCaseLinkSelectedAsync(url ?? "", numero ?? "");
                }
                catch (Exception ex)
                {
                    _logger.Error("Não foi possível abrir o caso ePol selecionado: " + ex.Message);
                }
            };
            browser.SyncManifestacaoEpolRequested += HandleSyncManifestacaoEpolRequestedAsync;
            browser.ConsultarStatusEpolRequested += HandleConsultarStatusEpolRequestedAsync;
            browser.Closed += (_, _) => _browserWindow = null;
            _browserWindow = browser;
        }

        _browserWindow.Show();
        return Task.FromResult(_browserWindow);
    }

    private bool UseChromeCdp() =>
        string.Equals(_settings.BrowserMode?.Trim(), ChromeCdpAutomationService.BrowserModeName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Opens the PJe of the grade in the configured browser and points the PJe automation at it;
    /// keepAtCurrentPage leaves a page of that grade where it is.
    /// </summary>
    private async Task OpenPjeForGradeAsync(string grade, bool keepAtCurrentPage = false, bool preferProcessoWindow = false)
    {
        if (UseChromeCdp())
        {
            _chromeCdp ??= new ChromeCdpAutomationService(_settings, _logger);
            await _chromeCdp.OpenPjeForGradeAsync(grade, forceHome: !keepAtCurrentPage);
            _automation.SetBrowserAutomation(_chromeCdp);
            return;
        }

        var browser = await EnsureBrowserWindowAsync();
        // While a mapping holds the PJe tab's page, the PJe work that prefers the Processo PJe tab is
        // pointed there, on the PJe home. The PJe tab is opened (and shown) in either case;
        // keepAtCurrentPage keeps the PJe page it already shows.
        var abaProcesso = preferProcessoWindow && _mapeamentoPjeEmCurso;
        if (abaProcesso)
            await browser.OpenPjeProcessUrlAsync(_settings.PjeFirstGradeUrl);
        await browser.OpenPjeForGradeAsync(grade, forceHome: !keepAtCurrentPage);
        _automation.SetWebViewAutomation((abaProcesso ? browser.ProcessoPjeAutomationService : browser.PjeAutomationService)
            ?? throw new InvalidOperationException("A aba PJe do navegador não está pronta para automação."));
    }

    private void ShowValidationError(string message)
    {
        _logger.Warning(message);
        MessageBox.Show(this, message, "Validação", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void AddLog(string message) => _logger.Info(message);

    /// <summary>Opens the case in the Caso ePol tab unless it already shows it, then waits for the login.</summary>
    private async Task<WebViewAutomationService> EnsureEpolCaseAutomationAsync(
        BrowserWindow browser,
        string? caseLink,
        CancellationToken token,
        bool requestOnDemandIfBlocked = true,
        bool preservarFluxoFinalAposCadastro = false)
    {
        var link = CanonicalizarEpolCaseInfoUrl(caseLink) ?? caseLink?.Trim();
        var atual = CanonicalizarEpolCaseInfoUrl(browser.EpolCaseCurrentUrl) ?? browser.EpolCaseCurrentUrl;
        if (!string.IsNullOrWhiteSpace(link) && !string.Equals(link, atual, StringComparison.OrdinalIgnoreCase))
        {
            Interlocked.Increment(ref _programmaticEpolCaseNavigationDepth);
            try
            {
                await browser.OpenEpolCaseAsync(link, selectPecasTab: false);
            }
            finally
            {
                Interlocked.Decrement(ref _programmaticEpolCaseNavigationDepth);
            }
        }

        await browser.WaitForEpolLoginCompletionAsync(token);
        return browser.EpolCaseAutomationService
            ?? throw new InvalidOperationException("A aba Caso ePol não está pronta para automação.");
    }

    /// <summary>The home ePol tab ("Meus Casos" and the ePol2 task panel), loaded and logged in.</summary>
    private async Task<IBrowserAutomationService> EnsureEpolTarefasAutomationAsync(BrowserWindow browser, CancellationToken token)
    {
        await browser.EnsureEpolHomeLoadedAsync();
        await browser.WaitForEpolLoginCompletionAsync(token);
        var automation = browser.EpolAutomationService
            ?? throw new InvalidOperationException("A aba ePol não está pronta para automação.");
        _automation.SetBrowserAutomation(automation);
        return automation;
    }

    /// <summary>
    /// Finds the case URL (index, then vencidos, then a scan of "Meus Casos" merged into the
    /// index), opens and reads the case, and hands it to onCaseResolved. The link goes to
    /// EpolCaseLinkTextBox and the state to history.Observation, which callers read next.
    /// </summary>
    private async Task<AutomationPlaceholderResult> SearchAndSyncEpolCaseAsync(
        string numeroEpol,
        OperationHistoryRecord history,
        CancellationToken token,
        Action<EpolCaseInfo, string> onCaseResolved,
        bool sendRemittance = false,
        bool promptOnMissingCase = false,
        bool isFinalClosureAttempt = false,
        bool collapseLeftPanel = false,
        bool refreshVencidos = false,
        bool persistVencidosWebViewSession = false,
        bool autoSyncManifestacoesFeitas = false,
        bool autoIdentificarTerminoMinisterial = false,
        bool autoResolverCotaMinisterialPendente = false,
        bool allowDelegadoInputUpdate = true)
    {
        var numero = NormalizarNumeroEpol(numeroEpol);
        var browser = await EnsureBrowserWindowAsync();
        var url = LocalizarUrlCasoEpol(numero);
        if (url is null)
        {
            _logger.Info($"ePol {numeroEpol} fora do índice: varrendo Meus Casos no ePol.");
            var indice = await new IndiceProcessualService().IndexarEpolAsync(await EnsureEpolTarefasAutomationAsync(browser, token), token);
            if (indice.Ok)
                _indiceProcessualStore.MergeAndSave(indice.Itens, IndiceProcessualStore.FonteMerge.Epol);
            else
                _logger.Warning("Varredura de Meus Casos falhou: " + indice.Erro);
            url = LocalizarUrlCasoEpol(numero);
        }

        if (url is null)
        {
            var mensagem = $"Caso ePol {numeroEpol} não localizado no índice nem em Meus Casos.";
            if (promptOnMissingCase)
                MessageBox.Show(this, mensagem, "Caso ePol", MessageBoxButton.OK, MessageBoxImage.Warning);
            return new AutomationPlaceholderResult("Falha", mensagem);
        }

        var automation = await EnsureEpolCaseAutomationAsync(browser, url, token);
        await WaitForStableEpolCasePageAsync(automation, token, selectPecasTab: false);
        _automation.SetWebViewAutomation(automation);
        var info = await _automation.CapturarDadosCasoEpolAsync(token, numeroEpol);
        if (!EpolCaseInfoMatchesNumber(info, numeroEpol))
            return new AutomationPlaceholderResult("Falha", $"A página aberta não confirmou o caso ePol {numeroEpol}. Caso capturado: {info.NumeroEpol}.");

        EpolCaseLinkTextBox.Text = url;
        history.EpolNumber = string.IsNullOrWhiteSpace(info.NumeroEpol) ? numeroEpol : info.NumeroEpol;
        history.ProcessNumber = info.Processo;
        history.Observation = info.Estado;
        onCaseResolved(info, url);
        if (refreshVencidos)
        {
            var vencidos = _vencidosStore.Load(paraGravar: true);
            foreach (var item in vencidos.Items.Where(v => NormalizarNumeroEpol(v.NumeroEpol) == numero))
                item.EstadoCaso = info.Estado;
            _vencidosStore.Save(vencidos);
            CarregarVencidosNaTela();
        }

        await AtualizarIndiceComCasoEpolCapturadoAsync(browser, automation, url, info);
        _logger.Success($"Caso ePol {history.EpolNumber} sincronizado ({info.Estado}).");
        return new AutomationPlaceholderResult("Sucesso", info.Estado);
    }

    /// <summary>The indexed URL of the number, else the link of a stored vencido item; null when neither knows it.</summary>
    private string? LocalizarUrlCasoEpol(string numero)
    {
        var url = TryGetIndexedEpolCaseUrlForSelection(numero, null);
        if (url is not null || string.IsNullOrWhiteSpace(numero)) return url;
        var vencido = _vencidosStore.Load().Items.FirstOrDefault(v => NormalizarNumeroEpol(v.NumeroEpol) == numero
            && (!string.IsNullOrWhiteSpace(v.LinkCompleto) || !string.IsNullOrWhiteSpace(v.CaseId)));
        if (vencido is null) return null;
        return string.IsNullOrWhiteSpace(vencido.LinkCompleto) ? BuildEpolDocumentoCaseUrl(vencido.CaseId!) : vencido.LinkCompleto;
    }

    /// <summary>Waits until the case page's Angular requests settle, then opens the Peças or Movimentação tab.</summary>
    private static async Task WaitForStableEpolCasePageAsync(IBrowserAutomationService automation, CancellationToken token, bool selectPecasTab = true, bool ensureMovimentacaoTab = false)
    {
        token.ThrowIfCancellationRequested();
        var aba = ensureMovimentacaoTab ? "movimentacao" : selectPecasTab ? "pecas" : "";
        await automation.ExecuteScriptAwaitingPromiseAsync(BuildAguardarCasoEpolScript(aba));
        token.ThrowIfCancellationRequested();
    }

    private static string BuildAguardarCasoEpolScript(string aba) => $$"""
(async function aguardarCasoEpol() {
  const esperar = (ms) => new Promise(resolve => setTimeout(resolve, ms));
  const normalizar = (texto) => (texto || '').normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/\s+/g, ' ').trim().toLowerCase();
  const logs = [];
  async function esperarAngularQuieto(timeout) {
    const inicio = Date.now();
    while (Date.now() - inicio < timeout) {
      try {
        const injector = window.angular && angular.element(document.body).injector && angular.element(document.body).injector();
        const $http = injector && injector.get('$http');
        const pendentes = ($http && $http.pendingRequests || []).filter(req => !/notificacoes|mensagens|socket|polling|tarefa\/resumo/i.test(req.url || ''));
        if (document.readyState === 'complete' && pendentes.length === 0) { await esperar(300); return true; }
      } catch { await esperar(300); return true; }
      await esperar(400);
    }
    return false;
  }
  if (!await esperarAngularQuieto(20000)) logs.push('Página do caso ePol ainda carregando após 20 s.');
  const aba = {{JsonSerializer.Serialize(aba)}};
  if (aba) {
    const alvo = [...document.querySelectorAll('a, button, [role="tab"], li')]
      .find(el => el.offsetParent !== null && normalizar(el.innerText) === aba);
    if (alvo) {
      alvo.click();
      await esperar(800);
      await esperarAngularQuieto(10000);
      logs.push('Aba ' + aba + ' aberta.');
    } else {
      logs.push('Aba ' + aba + ' não encontrada no caso ePol.');
    }
  }
  return JSON.stringify({ status: 'success', message: '', logs, data: null });
})()
""";

    /// <summary>The case type (IPL, NCV, RE…) written before the number in the open case's reference, e.g. "IPL 2023.0012345 - DPF/PCA/SP".</summary>
    private static async Task<string?> CapturarTipoCasoEpolAbertoAsync(IBrowserAutomationService automation, string? numeroEpol = null, int timeoutMs = 15000)
    {
        var numero = NormalizarNumeroEpol(numeroEpol);
        var script = $$"""
(async function capturarTipoCasoEpol() {
  const numero = {{JsonSerializer.Serialize(numero)}};
  const limite = Date.now() + {{timeoutMs}};
  while (true) {
    const texto = (document.body && document.body.innerText) || '';
    for (const m of texto.matchAll(/\b([A-Z]{2,7})\s+(20\d{2}\.\d{7})\s*-\s*DPF\//g)) {
      if (!numero || m[2] === numero) return m[1];
    }
    if (Date.now() > limite) return '';
    await new Promise(resolve => setTimeout(resolve, 500));
  }
})()
""";
        var tipo = LerTextoDoScript(await automation.ExecuteScriptAwaitingPromiseAsync(script));
        return string.IsNullOrWhiteSpace(tipo) ? null : tipo;
    }

    /// <summary>The due date ("dd/MM/yyyy") shown next to "Vencimento" in the open case.</summary>
    private static async Task<string?> CapturarVencimentoCasoEpolAbertoAsync(IBrowserAutomationService automation)
    {
        const string script = """
(function capturarVencimentoCasoEpol() {
  const texto = (document.body && document.body.innerText) || '';
  const m = texto.match(/vencimento[^0-9]{0,40}(\d{2}\/\d{2}\/\d{4})/i);
  return m ? m[1] : '';
})()
""";
        var vencimento = LerTextoDoScript(await automation.ExecuteScriptAsync(script));
        return string.IsNullOrWhiteSpace(vencimento) ? null : vencimento;
    }

    private static async Task<string?> TryGetBrowserLocationHrefAsync(IBrowserAutomationService automation, string? fallback)
    {
        try
        {
            var href = LerTextoDoScript(await automation.ExecuteScriptAsync("location.href"));
            return string.IsNullOrWhiteSpace(href) ? fallback : href;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>Script results arrive JSON-encoded ("\"IPL\""); anything else is taken as it is.</summary>
    private static string LerTextoDoScript(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw) || raw == "null") return "";
        try
        {
            return JsonSerializer.Deserialize<string>(raw) ?? "";
        }
        catch (JsonException)
        {
            return raw;
        }
    }

    private static string NormalizarNumeroEpol(string? numero) => IndiceProcessualStore.NormalizarEpol(numero);

    private static string NormalizeProcessoNumber(string? processo) => IndiceProcessualStore.NormalizarProcesso(processo);

    private static string? ExtractCaseIdFromLink(string? url)
    {
        var match = EpolCaseIdRegex.Match(url ?? "");
        return match.Success ? match.Groups[2].Value : null;
    }

    /// <summary>
    /// Any /epol/app case or document link becomes the case-info form the index uses; ePol2
    /// (/epol2/) links and other text give null, so callers keep them as they are.
    /// </summary>
    private static string? CanonicalizarEpolCaseInfoUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.Contains("/epol/app/", StringComparison.OrdinalIgnoreCase)) return null;
        var caseId = ExtractCaseIdFromLink(url);
        return caseId is null ? null : $"https://epol.pf.gov.br/epol/app/caso/{caseId}/info";
    }

    private static string BuildEpolDocumentoCaseUrl(string caseId) => "https://epol.pf.gov.br/epol/app/documento/" + caseId;

    private static bool IsEpolCaseOrDocumentUrl(string? url) => BrowserWindow.IsEpolCaseUrl(url ?? "");

    private string? TryGetIndexedEpolCaseUrlForSelection(string? numeroEpolNormalizado, string? urlAtual)
    {
        if (string.IsNullOrWhiteSpace(numeroEpolNormalizado)) return null;
        var item = _indiceProcessualStore.Load().Items.FirstOrDefault(i =>
            NormalizarNumeroEpol(i.NumeroEpol) == numeroEpolNormalizado &&
            (!string.IsNullOrWhiteSpace(i.EpolUrl) || !string.IsNullOrWhiteSpace(i.EpolCaseId)));
        if (item is null) return null;
        return !string.IsNullOrWhiteSpace(item.EpolUrl) ? item.EpolUrl : BuildEpolDocumentoCaseUrl(item.EpolCaseId!);
    }

    /// <summary>Any state except a definitive remittance keeps the case active.</summary>
    private bool EstadoEpolIndicaCasoAtivo(string? estado) =>
        !string.IsNullOrWhiteSpace(estado) && !_epolMovimentacaoRules.EstadoRemessaDefinitiva(estado);
}
