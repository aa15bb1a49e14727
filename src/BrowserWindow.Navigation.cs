/*
 * Handles the browser window's navigation, session sharing and automation requests from the page
 * script for the PJe and ePol tabs. NavigateAsync normalizes a URL, picks and activates the tab,
 * then navigates or reloads it and waits on a completion source. Cookies and stored sessions are
 * copied between the ePol home and case tabs, and from the PJe tab to the process tab, only when
 * the source tab is on an authenticated page. Two handlers answer the page script's upload and
 * multiselect-click requests through CDP, each dispatching a result event that carries the request
 * id. Window events save the window placement, save sessions before closing and redirect certain
 * navigations to other tabs.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class BrowserWindow : Window
{
    /// <summary>
    /// Handles an upload request from the page script: it validates the tab, page and file, injects
    /// the PDF into the file input, and always answers with an solvalio-arquivamento-upload-result
    /// event unless coreWebView is null.
    /// </summary>
    private async Task HandleArquivamentoUploadCdpAsync(
        CoreWebView2 coreWebView,
        BrowserTabKind tab,
        string requestId,
        string fileName)
    {
        // The ok and error values are declared outside the try so the reply built after the catch
        // reports either success or the first exception's message.
        var ok = false;
        var error = "";

        try
        {
            if (coreWebView is null)
            {
                throw new InvalidOperationException("WebView do ePol não está disponível.");
            }

            if (!IsEpolTab(tab))
            {
                throw new InvalidOperationException(
                    "O upload de arquivamento só é permitido em uma aba ePol.");
            }

            // The page must be on the ePol host, under /epol2/, with itemMenu=ANDAMENTO_PROCESSUAL
            // somewhere in the query; the query check is a substring match, so extra parameters
            // around it are allowed.
            if (!Uri.TryCreate(coreWebView.Source, UriKind.Absolute, out var epolUri) ||
                !string.Equals(
                    epolUri.Host,
                    "epol.pf.gov.br",
                    StringComparison.OrdinalIgnoreCase) ||
                !epolUri.AbsolutePath.StartsWith(
                    "/epol2/",
                    StringComparison.OrdinalIgnoreCase) ||
                !epolUri.Query.Contains(
                    "itemMenu=ANDAMENTO_PROCESSUAL",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "A aba Caso ePol não está no Andamento Processual autenticado.");
            }

            if (string.IsNullOrWhiteSpace(requestId))
            {
                throw new InvalidOperationException(
                    "Identificador da solicitação de upload não informado.");
            }

            // The name must be four digits, a dot, seven digits, then -arquivamento.pdf, compared
            // case-insensitively, for example 2024.1234567-arquivamento.pdf. Path.GetFileName must
            // also return the name unchanged, so any directory part is rejected.
            if (!Regex.IsMatch(
                    fileName,
                    @"^\d{4}\.\d{7}-arquivamento\.pdf$",
                    RegexOptions.IgnoreCase) ||
                !string.Equals(
                    Path.GetFileName(fileName),
                    fileName,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Nome de arquivo de arquivamento inválido.");
            }

            // Both paths go through GetFullPath so that relative segments are resolved before the
            // prefix comparison.
            var downloadsDirectory =
                Path.GetFullPath(AppPaths.DownloadsDirectory);
            var filePath =
                Path.GetFullPath(Path.Combine(downloadsDirectory, fileName));
            // The prefix ends in exactly one separator, so a Downloads2 folder next to Downloads
            // does not pass: with downloads at D:\x\Downloads the prefix is D:\x\Downloads\ and
            // D:\x\Downloads2\a.pdf fails StartsWith.
            var requiredPrefix =
                downloadsDirectory.TrimEnd(
                                      Path.DirectorySeparatorChar,
                                      Path.AltDirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            if (!filePath.StartsWith(
                    requiredPrefix,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "O arquivo solicitado não pertence à pasta Downloads.");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(
                    "Arquivo de arquivamento não encontrado em Downloads.",
                    filePath);
            }

            var webView = GetWebView(tab);
            var automation = new WebViewAutomationService(webView);

            // First tries the file input inside app-form-decisao; only if that fails does the
            // second call below try any input#fileInput on the page.
            ok = await PJeAutomationService.SetFileInputFilesCdpAsync(
                automation,
                "app-form-decisao input#fileInput[type='file']",
                filePath,
                _logger,
                true);

            if (!ok)
            {
                ok = await PJeAutomationService.SetFileInputFilesCdpAsync(
                    automation,
                    "input#fileInput[type='file']",
                    filePath,
                    _logger,
                    true);
            }

            if (!ok)
            {
                throw new InvalidOperationException(
                    "O CDP não conseguiu injetar o PDF no campo Carregar Peças.");
            }

            // Fires bubbling, composed input and change events on the last connected
            // app-form-decisao file input that now holds files. The script's boolean result is not
            // inspected, so ok keeps the value set by the injection.
            await automation.ExecuteScriptAsync(
                """
                (() => {
                    const inputs = [...document.querySelectorAll(
                        "app-form-decisao input#fileInput[type='file']"
                    )].filter(input => input.isConnected);
                    const input = inputs.at(-1);
                    if (!input || !input.files?.length) return false;
                    input.dispatchEvent(new Event('input', { bubbles: true, composed: true }));
                    input.dispatchEvent(new Event('change', { bubbles: true, composed: true }));
                    return true;
                })()
                """);

            _logger.Success(
                "[Arquivamento] PDF carregado no andamento via CDP: " +
                filePath);
        }
        catch (Exception ex)
        {
            // Any failure above, from validation to injection, ends up here, and its message
            // becomes the error field of the reply.
            error = ex.Message;
            _logger.Warning("[Arquivamento] Falha no upload CDP solicitado pelo modal: " + error);
        }

        // Without a WebView there is no page to reply to, so the failure is only logged.
        if (coreWebView is null)
        {
            return;
        }

        // The anonymous object is serialized with its property names as written, so the page
        // receives requestId, ok, fileName and error; error is an empty string on success.
        var detail = JsonSerializer.Serialize(new
        {
            requestId,
            ok,
            fileName,
            error
        });

        try
        {
            // The serialized JSON is placed directly as the detail object literal of the
            // CustomEvent. A failure to deliver it is only logged and is not thrown back to the
            // caller.
            await coreWebView.ExecuteScriptAsync(
                "window.dispatchEvent(new CustomEvent('solvalio-arquivamento-upload-result', {\n    detail: " +
                detail +
                "\n}));");
        }
        catch (Exception ex)
        {
            _logger.Warning(
                "[Arquivamento] Não foi possível devolver o resultado do upload ao script: " +
                ex.Message);
        }
    }

    /// <summary>
    /// Handles a click request from the page script: it finds the visible multiselect option by
    /// normalized text and performs a real mouse click through CDP, then answers with
    /// solvalio-arquivamento-click-multiselect-result.
    /// </summary>
    private async Task HandleArquivamentoMultiselectClickCdpAsync(
        CoreWebView2 coreWebView,
        BrowserTabKind tab,
        string requestId,
        string optionText)
    {
        // Same reply pattern as the upload handler: the outcome is collected in ok and error and
        // always sent back when the WebView exists.
        var ok = false;
        var error = "";

        try
        {
            if (coreWebView is null)
            {
                throw new InvalidOperationException("WebView do ePol não está disponível.");
            }

            if (!IsEpolTab(tab))
            {
                throw new InvalidOperationException(
                    "O clique CDP do arquivamento só é permitido em uma aba ePol.");
            }

            // Same page requirement as the upload: ePol host, /epol2/ path and the Andamento
            // Processual menu item in the query.
            if (!Uri.TryCreate(coreWebView.Source, UriKind.Absolute, out var epolUri) ||
                !string.Equals(
                    epolUri.Host,
                    "epol.pf.gov.br",
                    StringComparison.OrdinalIgnoreCase) ||
                !epolUri.AbsolutePath.StartsWith(
                    "/epol2/",
                    StringComparison.OrdinalIgnoreCase) ||
                !epolUri.Query.Contains(
                    "itemMenu=ANDAMENTO_PROCESSUAL",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "A aba Caso ePol não está no Andamento Processual autenticado.");
            }

            // Both the request id and the option text must be non-blank; either one missing fails
            // the request.
            if (string.IsNullOrWhiteSpace(requestId) ||
                string.IsNullOrWhiteSpace(optionText))
            {
                throw new InvalidOperationException(
                    "Opção do multiselect não informada para o clique CDP.");
            }

            // Serializing the text yields a quoted and escaped JavaScript string literal, so
            // quotes or backslashes in the option cannot break the injected script.
            var optionLiteral = JsonSerializer.Serialize(optionText);
            // The script normalizes both the target and each item's aria-label or text: NBSP
            // becomes a space, whitespace collapses, it is trimmed, lowercased for pt-BR and
            // stripped of accents, so "Ação  Penal" and "acao penal" match. It returns the centre
            // of the first matching visible item in reverse document order, or null.
            var pointJson = await coreWebView.ExecuteScriptAsync(
                "(() => {\n" +
                "    const normalize = value => String(value || '')\n" +
                "        .replace(/\\u00a0/g, ' ')\n" +
                "        .replace(/\\s+/g, ' ')\n" +
                "        .trim()\n" +
                "        .toLocaleLowerCase('pt-BR')\n" +
                "        .normalize('NFD')\n" +
                "        .replace(/[\\u0300-\\u036f]/g, '');\n" +
                "    const visible = element => {\n" +
                "        if (!element || !element.isConnected) return false;\n" +
                "        const style = getComputedStyle(element);\n" +
                "        const rect = element.getBoundingClientRect();\n" +
                "        return style.display !== 'none' && style.visibility !== 'hidden' &&\n" +
                "            Number(style.opacity) !== 0 && rect.width > 0 && rect.height > 0;\n" +
                "    };\n" +
                "    const target = normalize(" + optionLiteral + ");\n" +
                "    // Durante a animação de fechamento pode haver mais de um painel\n" +
                "    // visível. Localizar a opção em todos eles evita clicar no overlay\n" +
                "    // anterior apenas porque ele ainda é o último painel renderizado.\n" +
                "    const item = [...document.querySelectorAll(\n" +
                "        '.pf-multiselect-panel li.pf-multiselect-item'\n" +
                "    )].filter(visible).reverse()\n" +
                "        .find(element => normalize(element.getAttribute('aria-label') || element.textContent) === target);\n" +
                "    if (!item) return null;\n" +
                "    const rect = item.getBoundingClientRect();\n" +
                "    return { x: rect.left + rect.width / 2, y: rect.top + rect.height / 2 };\n" +
                "})()");

            // ExecuteScriptAsync returns the script result as JSON; a null result parses to a Null
            // root, which fails the Object check below.
            using var pointDoc = JsonDocument.Parse(pointJson);
            if (pointDoc.RootElement.ValueKind != JsonValueKind.Object ||
                !pointDoc.RootElement.TryGetProperty("x", out var xElement) ||
                !pointDoc.RootElement.TryGetProperty("y", out var yElement))
            {
                throw new InvalidOperationException(
                    "A opção penal visível não foi localizada para o clique CDP.");
            }

            // These are the item's centre in viewport CSS pixels from getBoundingClientRect, which
            // is the coordinate space Input.dispatchMouseEvent expects.
            var x = xElement.GetDouble();
            var y = yElement.GetDouble();

            // A move, a left press and a left release at the same point, each with clickCount 1
            // where a button is involved, give the page a real pointer click rather than a
            // scripted click() call.
            await coreWebView.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new
                {
                    type = "mouseMoved",
                    x,
                    y
                }));

            await coreWebView.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new
                {
                    type = "mousePressed",
                    x,
                    y,
                    button = "left",
                    clickCount = 1
                }));

            await coreWebView.CallDevToolsProtocolMethodAsync(
                "Input.dispatchMouseEvent",
                JsonSerializer.Serialize(new
                {
                    type = "mouseReleased",
                    x,
                    y,
                    button = "left",
                    clickCount = 1
                }));

            // Success means only that the three mouse events were dispatched; whether the option
            // became selected is not checked here.
            ok = true;
            _logger.Info(
                "[Arquivamento] Clique CDP executado na opção do multiselect: " +
                optionText);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            _logger.Warning("[Arquivamento] Falha no clique CDP do multiselect: " + error);
        }

        if (coreWebView is null)
        {
            return;
        }

        // This reply carries no option text, only requestId, ok and error.
        var detail = JsonSerializer.Serialize(new
        {
            requestId,
            ok,
            error
        });

        try
        {
            await coreWebView.ExecuteScriptAsync(
                "window.dispatchEvent(new CustomEvent('solvalio-arquivamento-click-multiselect-result', {\n    detail: " +
                detail +
                "\n}));");
        }
        catch (Exception ex)
        {
            _logger.Warning(
                "[Arquivamento] Não foi possível devolver o resultado do clique CDP: " +
                ex.Message);
        }
    }

    /// <summary>
    /// Only logs a warning: the response must be an HTTP 400 from the ePol documento API and the
    /// case tab must be showing the app's documento page for the same id.
    /// </summary>
    private void HandleEpolCaseNetworkResponse(int status, string responseUrl)
    {
        // For example status 400 with a response URL ending in /epol-server/api/documento/987
        // gives caseId 987; the case tab then has to be on /epol/app/documento/987.
        if (!TryExtractDocumentoApiFailureCaseId(status, responseUrl, out var caseId))
        {
            return;
        }

        var currentUrl = EpolCaseWebView.Source?.ToString() ?? "";
        if (!IsEpolDocumentoCaseUrlForId(currentUrl, caseId))
        {
            return;
        }

        _logger.Warning(
            $"[EPol/Caso] A rota /documento/{caseId} retornou HTTP 400. O app vai " +
            "usar a busca por numero ePol quando o fluxo tiver o numero do caso disponivel.");
    }

    /// <summary>
    /// Returns false with an empty caseId for any status other than 400 or a URL that does not
    /// match; a null URL is treated as empty.
    /// </summary>
    private static bool TryExtractDocumentoApiFailureCaseId(int status, string responseUrl, out string caseId)
    {
        caseId = "";
        if (status != 400)
        {
            return false;
        }

        // The (?:\D|$) tail requires the digit run to end at a non-digit or at the end of the URL,
        // so /documento/987/anexos and /documento/987?x=1 both yield 987.
        var match = Regex.Match(
            responseUrl ?? "",
            @"https?://epol\.pf\.gov\.br/epol-server/api/documento/(\d+)(?:\D|$)",
            RegexOptions.IgnoreCase);

        if (!match.Success)
        {
            return false;
        }

        caseId = match.Groups[1].Value;
        return true;
    }

    private static bool IsEpolDocumentoCaseUrlForId(string rawUrl, string caseId)
    {
        if (string.IsNullOrWhiteSpace(rawUrl) || !Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
        {
            return false;
        }

        // The trailing slash is removed before comparing, so /epol/app/documento/987/ and
        // /epol/app/documento/987 are treated alike, ignoring case.
        return string.Equals(uri.Host, "epol.pf.gov.br", StringComparison.OrdinalIgnoreCase)
               && string.Equals(uri.AbsolutePath.TrimEnd('/'), "/epol/app/documento/" + caseId, StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Unless force is set, a request for the page already shown does nothing; with force it
    /// reloads instead of navigating.
    /// </summary>
    private async Task NavigateAsync(string rawUrl, BrowserTabKind tab, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            MessageBox.Show(this, "Informe uma URL nas Configuracoes.", "PJe", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!Uri.TryCreate(rawUrl.Contains("://", StringComparison.Ordinal) ? rawUrl.Trim() : "https://" + rawUrl.Trim(), UriKind.Absolute, out var uri))
        {
            MessageBox.Show(this, "URL invalida.", "PJe", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The URL may move the request to another tab, and that inferred tab is the one activated,
        // initialized and navigated.
        tab = InferTabFromUrl(uri.ToString(), tab);
        ActivateBrowserTab(tab);
        await EnsureWebViewAsync(tab);
        var webView = GetWebView(tab);
        if (webView.CoreWebView2 is null)
        {
            return;
        }

        var targetUrl = uri.ToString();

        var currentUrl = webView.Source?.ToString();
        
        // Prepara o sinalizador de conclusão
        _navigationCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        if (string.Equals(currentUrl?.TrimEnd('/'), targetUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            if (!force)
            {
                // On the no-op path the source is cleared and the method returns before
                // WaitForNavigationAsync.
                _navigationCompletion = null; // Cancela o aguardo
                _logger.Info("O navegador já está na página: " + targetUrl);
                return;
            }

            _logger.Info("Recarregando página (Reload): " + targetUrl);
            webView.CoreWebView2.Reload();
        }
        else
        {
            if (string.IsNullOrWhiteSpace(currentUrl))
            {
                // A WebView that has no source yet gets a 300 ms pause before its first Navigate.
                await Task.Delay(300);
            }

            _logger.Info("Navegando para: " + targetUrl);
            webView.CoreWebView2.Navigate(targetUrl);
        }

        // The address box shows the normalized URL with the scheme added, not the raw input.
        AddressTextBox.Text = targetUrl;
        
        await WaitForNavigationAsync();
    }

    /// <summary>
    /// Both WebViews are initialized first, with keyboard focus going to the process tab. The PJe
    /// session is then saved from the main tab and restored into the process tab; failures are
    /// logged, not thrown.
    /// </summary>
    public async Task SincronizarSessaoPjeParaAbaProcessoAsync()
    {
        await EnsureWebViewAsync(BrowserTabKind.Pje, focusInput: false);
        await EnsureWebViewAsync(BrowserTabKind.ProcessoPje, focusInput: true);

        if (PjeWebView.CoreWebView2 is null || ProcessoPjeWebView.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            await _browserSessionStore.SaveAsync(PjeWebView.CoreWebView2);
            await _browserSessionStore.RestoreAsync(ProcessoPjeWebView.CoreWebView2);
            _logger.Info("[Telemetria - Sessão] Sessão do PJe sincronizada com a aba Processo PJe.");
        }
        catch (Exception ex)
        {
            _logger.Warning("Nao foi possivel sincronizar a sessao do PJe com a aba Processo PJe: " + ex.Message);
        }
    }

    /// <summary>
    /// Cookies are copied first, then the stored session is saved from the home tab and restored
    /// into the case tab. Nothing happens unless both WebViews already exist.
    /// </summary>
    private async Task SincronizarSessaoEpolParaAbaCasoAsync()
    {
        if (EpolWebView.CoreWebView2 is null || EpolCaseWebView.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            await SincronizarCookiesEpolAsync(BrowserTabKind.Epol, BrowserTabKind.EpolCase, showLog: true);
            await _browserSessionStore.SaveAsync(EpolWebView.CoreWebView2);
            await _browserSessionStore.RestoreAsync(EpolCaseWebView.CoreWebView2);
            _logger.Info("[Telemetria - Sessão] Cookies e Sessão do ePol sincronizados com a aba Caso ePol.");
        }
        catch (Exception ex)
        {
            _logger.Warning("Nao foi possivel sincronizar a sessao do ePol com a aba Caso ePol: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirror of the previous method in the other direction: the case tab is the source and the
    /// ePol home tab the target.
    /// </summary>
    private async Task SincronizarSessaoEpolCaseParaAbaHomeAsync()
    {
        if (EpolWebView.CoreWebView2 is null || EpolCaseWebView.CoreWebView2 is null)
        {
            return;
        }

        try
        {
            await SincronizarCookiesEpolAsync(BrowserTabKind.EpolCase, BrowserTabKind.Epol, showLog: true);
            await _browserSessionStore.SaveAsync(EpolCaseWebView.CoreWebView2);
            await _browserSessionStore.RestoreAsync(EpolWebView.CoreWebView2);
            _logger.Info("[Telemetria - Sessão] Cookies e Sessão da aba Caso ePol sincronizados com a aba Home ePol.");
        }
        catch (Exception ex)
        {
            _logger.Warning("Nao foi possivel sincronizar a sessao da aba Caso ePol com a aba ePol: " + ex.Message);
        }
    }

    /// <summary>
    /// Counts a URL as login or auth when it is a Microsoft login URL or contains "login" or
    /// "oauth" anywhere, including the query string.
    /// </summary>
    private static bool IsEpolLoginOrAuthUrl(string rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }
        return IsMicrosoftLoginUrl(rawUrl) ||
               rawUrl.Contains("login", StringComparison.OrdinalIgnoreCase) ||
               rawUrl.Contains("oauth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Copies only when both WebViews exist and the source tab is on an authenticated ePol page;
    /// otherwise it returns without logging.
    /// </summary>
    private async Task SincronizarCookiesEpolAsync(BrowserTabKind fromTab, BrowserTabKind toTab, bool showLog = true)
    {
        var fromWebView = GetWebView(fromTab);
        var toWebView = GetWebView(toTab);
        if (fromWebView.CoreWebView2 is null || toWebView.CoreWebView2 is null)
        {
            return;
        }

        var fromSource = fromWebView.Source?.ToString() ?? "";
        if (!IsEpolAuthenticatedUrl(fromSource))
        {
            return;
        }

        try
        {
            var cookieManager = fromWebView.CoreWebView2.CookieManager;
            // Passing null asks the cookie manager for all cookies, not only those of one URL, so
            // the domain filter below decides what is copied.
            var cookies = await cookieManager.GetCookiesAsync(null);
            if (cookies is null)
            {
                return;
            }

            var syncedCount = 0;
            foreach (var cookie in cookies)
            {
                if (cookie is null) continue;

                // The domain tests are case-insensitive substring checks, so subdomains and
                // leading-dot domains of the listed names match.
                var domain = cookie.Domain ?? "";
                // Filtramos apenas os cookies do ePol e domínios relacionados para não sincronizar todos os cookies de todos os sites
                if (domain.Contains("pf.gov.br", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("dpf.gov.br", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("login.microsoftonline.com", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("microsoftonline.com", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("login.live.com", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("login.microsoft.com", StringComparison.OrdinalIgnoreCase))
                {
                    // A new cookie is built in the target's cookie manager and given the source
                    // cookie's name, value, domain, path and its HttpOnly, Secure, SameSite and
                    // expiry attributes before it is added or replaced there.
                    var createdCookie = toWebView.CoreWebView2.CookieManager.CreateCookie(
                        cookie.Name,
                        cookie.Value,
                        cookie.Domain,
                        cookie.Path);
                    createdCookie.IsHttpOnly = cookie.IsHttpOnly;
                    createdCookie.IsSecure = cookie.IsSecure;
                    createdCookie.SameSite = cookie.SameSite;
                    createdCookie.Expires = cookie.Expires;

                    toWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(createdCookie);
                    syncedCount++;
                }
            }

            // The count only affects logging; zero copied cookies produces no message.
            if (syncedCount > 0 && showLog)
            {
                _logger.Info($"Sincronizados {syncedCount} cookies do ePol de {GetTabLabel(fromTab)} para {GetTabLabel(toTab)}.");
            }
        }
        catch (Exception ex)
        {
            if (showLog)
            {
                _logger.Warning($"Nao foi possivel sincronizar cookies de {GetTabLabel(fromTab)} para {GetTabLabel(toTab)}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same copy as the ePol version, gated on an authenticated PJe source page and filtering
    /// cookie domains containing pje, trf3 or jus.br.
    /// </summary>
    private async Task SincronizarCookiesPjeAsync(BrowserTabKind fromTab, BrowserTabKind toTab, bool showLog = true)
    {
        var fromWebView = GetWebView(fromTab);
        var toWebView = GetWebView(toTab);
        if (fromWebView.CoreWebView2 is null || toWebView.CoreWebView2 is null)
        {
            return;
        }

        var fromSource = fromWebView.Source?.ToString() ?? "";
        if (!IsPjeAuthenticatedUrl(fromSource))
        {
            return;
        }

        try
        {
            var cookieManager = fromWebView.CoreWebView2.CookieManager;
            var cookies = await cookieManager.GetCookiesAsync(null);
            if (cookies is null)
            {
                return;
            }

            var syncedCount = 0;
            foreach (var cookie in cookies)
            {
                if (cookie is null) continue;

                var domain = cookie.Domain ?? "";
                if (domain.Contains("pje", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("trf3", StringComparison.OrdinalIgnoreCase) ||
                    domain.Contains("jus.br", StringComparison.OrdinalIgnoreCase))
                {
                    var createdCookie = toWebView.CoreWebView2.CookieManager.CreateCookie(
                        cookie.Name,
                        cookie.Value,
                        cookie.Domain,
                        cookie.Path);
                    createdCookie.IsHttpOnly = cookie.IsHttpOnly;
                    createdCookie.IsSecure = cookie.IsSecure;
                    createdCookie.SameSite = cookie.SameSite;
                    createdCookie.Expires = cookie.Expires;

                    toWebView.CoreWebView2.CookieManager.AddOrUpdateCookie(createdCookie);
                    syncedCount++;
                }
            }

            if (syncedCount > 0 && showLog)
            {
                _logger.Info($"Sincronizados {syncedCount} cookies do PJe de {GetTabLabel(fromTab)} para {GetTabLabel(toTab)}.");
            }
        }
        catch (Exception ex)
        {
            if (showLog)
            {
                _logger.Warning($"Nao foi possivel sincronizar cookies de {GetTabLabel(fromTab)} para {GetTabLabel(toTab)}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// After the delay it acts only if the ePol home tab exists and is on an authenticated page,
    /// and it does not reload the page itself: it logs and stamps the time used by the cooldown.
    /// Exceptions are logged.
    /// </summary>
    private async Task ReloadEpolHomeAfterDelayAsync(int delayMs)
    {
        try
        {
            await Task.Delay(delayMs);
            if (EpolWebView.CoreWebView2 is not null)
            {
                var currentUrl = EpolWebView.Source?.ToString() ?? "";
                if (IsEpolAuthenticatedUrl(currentUrl))
                {
                    // The cooldown is 15 seconds from the last stamped time: a call arriving 8
                    // seconds after the previous one is ignored and leaves the timestamp
                    // unchanged.
                    if ((DateTime.Now - _lastEpolHomeReloadTime).TotalSeconds < 15)
                    {
                        _logger.Info("Ignorando reload do ePol para evitar loop (cooldown ativo).");
                        return;
                    }
                    _lastEpolHomeReloadTime = DateTime.Now;

                    _logger.Info("Recarregamento limpo pós-login na aba ePol pulado para ePol2.");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warning("Nao foi possivel executar o reload pos-login do ePol: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns false for an empty URL or one without "pje" in it. When both the current URL and the
    /// configured first-grade URL parse, the current host must contain the configured host or the
    /// PJe SSO host; if either fails to parse, it returns true.
    /// </summary>
    private bool IsCurrentPjePageForGrade(string grade)
    {
        var currentUrl = PjeWebView.Source?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(currentUrl))
        {
            return false;
        }

        if (!currentUrl.Contains("pje", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var firstGradeUrl = _settings.PjeFirstGradeUrl;
        if (Uri.TryCreate(currentUrl, UriKind.Absolute, out var currentUri) &&
            Uri.TryCreate(firstGradeUrl, UriKind.Absolute, out var firstGradeUri))
        {
            return currentUri.Host.Contains(firstGradeUri.Host, StringComparison.OrdinalIgnoreCase) ||
                   currentUri.Host.Contains("sso.cloud.pje.jus.br", StringComparison.OrdinalIgnoreCase);
        }

        return true;
    }

    /// <summary>
    /// An async void handler, so an exception from InitializeAsync is not awaited by any caller.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        StatusTextBlock.Text = "Navegador PJe aberto. Aguardando inicializacao...";
        await InitializeAsync();
    }

    /// <summary>
    /// Each move or resize restarts the timer, so a burst of changes leads to a single save once
    /// they stop; minimized states and changes before load are ignored.
    /// </summary>
    private void BrowserWindow_PlacementChanged(object? sender, EventArgs e)
    {
        if (!IsLoaded || WindowState == WindowState.Minimized)
        {
            return;
        }

        _placementSaveTimer.Stop();
        _placementSaveTimer.Start();
    }

    /// <summary>
    /// Stopping the timer first makes each tick a one-shot save.
    /// </summary>
    private void PlacementSaveTimer_Tick(object? sender, EventArgs e)
    {
        _placementSaveTimer.Stop();
        if (IsLoaded && WindowState != WindowState.Minimized)
        {
            _windowPlacementStore.Save(this, "BrowserWindow");
        }
    }

    /// <summary>
    /// The first close is cancelled so sessions can be saved asynchronously, then Close is called
    /// again; the flag set in finally lets that second call pass straight through, and without it
    /// each Close would cancel again.
    /// </summary>
    private async void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closingAfterSessionSave)
        {
            return;
        }

        _placementSaveTimer.Stop();
        // Placement is saved synchronously before any await, so it is stored even when no WebView
        // exists.
        _windowPlacementStore.Save(this, "BrowserWindow");

        // With no initialized WebView there is nothing to save, and the close is left uncancelled.
        if (PjeWebView.CoreWebView2 is null && EpolWebView.CoreWebView2 is null && EpolCaseWebView.CoreWebView2 is null)
        {
            return;
        }

        // Cancel has to be set before the first await, because the caller reads the event
        // arguments as soon as the handler yields.
        e.Cancel = true;
        try
        {
            _logger.Info("Salvando sessoes do Navegador PJe/ePol...");
            if (PjeWebView.CoreWebView2 is not null)
            {
                await _browserSessionStore.SaveAsync(PjeWebView.CoreWebView2);
            }
            if (EpolWebView.CoreWebView2 is not null)
            {
                await _browserSessionStore.SaveAsync(EpolWebView.CoreWebView2);
            }
            if (EpolCaseWebView.CoreWebView2 is not null)
            {
                await _browserSessionStore.SaveAsync(EpolCaseWebView.CoreWebView2);
            }

            _logger.Success("Sessoes do Navegador salvas.");
        }
        catch (Exception ex)
        {
            _logger.Warning("Nao foi possivel salvar a sessao do navegador: " + ex.Message);
        }
        finally
        {
            // Runs on success and on failure, so a failed save never leaves the window open.
            _closingAfterSessionSave = true;
            Close();
        }
    }

    /// <summary>
    /// Only the active tab updates the address box, while the status line names whichever tab
    /// started loading.
    /// </summary>
    private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        var tab = GetTabKindFromSender(sender);

        if (tab == _activeBrowserTab)
        {
            AddressTextBox.Text = e.Uri;
        }
        StatusTextBlock.Text = "Carregando " + GetTabLabel(tab) + "...";

        // On every tab except the process tab, a PJe protocol result popup is cancelled here and
        // opened by a separate call that is not awaited.
        if (tab != BrowserTabKind.ProcessoPje && IsPjeProtocolResultPopup(e.Uri))
        {
            e.Cancel = true;
            OpenPjeProtocolResultPopupDirectlyAsync(e.Uri);
            return;
        }

        // Case links clicked in the ePol home tab never load there: they go to the
        // EpolCaseLinkSelected subscriber when one exists, otherwise to OpenEpolCaseAsync without
        // saving the setting, fire and forget.
        if (tab == BrowserTabKind.Epol && IsEpolCaseUrl(e.Uri))
        {
            e.Cancel = true;
            if (EpolCaseLinkSelected is not null)
            {
                EpolCaseLinkSelected(e.Uri, null);
            }
            else
            {
                _ = OpenEpolCaseAsync(e.Uri, delegateEpolCaseToWindow: false, saveSetting: false);
            }
            return;
        }

        // A process detail popup in the process tab is not cancelled; if that tab is not active,
        // activating and focusing it is queued at Background priority so it runs after the current
        // navigation event returns.
        if (tab == BrowserTabKind.ProcessoPje && IsPjeProcessDetailPopup(e.Uri) && _activeBrowserTab != BrowserTabKind.ProcessoPje)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ActivateBrowserTab(BrowserTabKind.ProcessoPje);
                ProcessoPjeWebView.Focus();
                Activate();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
