/*
 * Handles WebView2 navigation results and new-window requests for the browser tabs, driving
 * automatic PJe certificate login and Microsoft/ePol login and routing popups to the right place.
 * When a navigation finishes, the handler classifies the URL for that tab, updates the address and
 * status text, and reacts to login pages by clicking or filling them. When a login is confirmed,
 * it resolves the waiting completion source, saves the session and restores it into the sibling
 * tab. New-window requests are sent, by URL, to an in-tab navigation, to an auxiliary window whose
 * WebView becomes the PJe automation target, to the Processo PJe tab, to an ePol case handler, or
 * to a tab inferred from the URL.
 */
using System.Net.Http;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;
using System.Windows.Controls;
using SolvaLio.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolvaLio;

public partial class BrowserWindow : Window
{
            /// <summary>
            /// Runs after every finished navigation in any tab's WebView, and the sender decides
            /// which tab it was. The login flags are computed from the fields before any await.
            /// After that come the status update, an early return on ConnectionAborted, the
            /// auto-login attempts, the completion of login waits, and cookie and session sharing.
            /// Last of all, _navigationCompletion is resolved with e.IsSuccess and cleared, so the
            /// next awaited navigation needs a new source.
            /// </summary>
            private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                var tab = GetTabKindFromSender(sender);
                var webView = GetWebView(tab);
                // When Source is null, only the active tab falls back to the address box text; a
                // background tab gets an empty string, which then goes through every URL check
                // below.
                var uri = webView.Source?.ToString() ?? (tab == _activeBrowserTab ? AddressTextBox.Text : "");

                // Any Microsoft or ePol login/auth page seen in the Epol tab marks its home as
                // needing a reload; the flag is cleared further down once that tab reaches an
                // authenticated URL.
                if (tab == BrowserTabKind.Epol && (IsMicrosoftLoginUrl(uri) || IsEpolLoginOrAuthUrl(uri)))
                {
                    _epolHomeNeedsReloadAfterLogin = true;
                }

                // A PJe login counts as completed only while the robot is active, the navigation
                // succeeded, and the code is either waiting for login or has already tried the
                // certificate button; manual browsing with the robot off never triggers it.
                var loginCompleted = IsPjeTab(tab) && _roboAtivo && e.IsSuccess && (_aguardandoLogin || _loginAttempted) && IsPjeAuthenticatedUrl(uri);
                var pjeLoginPage = IsPjeTab(tab) && _roboAtivo && e.IsSuccess && IsPjeLoginUrl(uri);
                // The ePol completion depends only on _aguardandoEpolLogin. Microsoft page
                // detection does not depend on any waiting flag, so the fill attempt runs on every
                // Microsoft login page while the robot is active.
                var epolLoginCompleted = IsEpolTab(tab) && _roboAtivo && e.IsSuccess && _aguardandoEpolLogin && IsEpolAuthenticatedUrl(uri);
                var microsoftLoginPage = IsEpolTab(tab) && _roboAtivo && e.IsSuccess && IsMicrosoftLoginUrl(uri);

                if (tab == _activeBrowserTab)
                {
                    AddressTextBox.Text = uri;
                }

                // The login-completed message takes precedence over the ordinary success or
                // failure message for the same navigation.
                StatusTextBlock.Text = loginCompleted || epolLoginCompleted
                    ? "Login concluído. Retomando fluxo da aba " + GetTabLabel(tab) + "..."
                    : e.IsSuccess
                        ? "Página carregada na aba " + GetTabLabel(tab) + ": " + uri
                        : $"Falha de navegação na aba {GetTabLabel(tab)}: {e.WebErrorStatus}";

                if (e.IsSuccess)
                {
                    _logger.Info("Página carregada na aba " + GetTabLabel(tab) + ": " + uri);
                    if (tab == BrowserTabKind.ProcessoPje)
                    {
                        // A successful load in the Processo PJe tab releases whoever awaits its
                        // activation; TrySetResult makes repeated loads harmless.
                        _processoPjeActivationCompletion?.TrySetResult(true);
                    }
                }
                else
                {
                    // ConnectionAborted is treated as an authentication redirect. Any pending
                    // navigation wait is resolved with false and dropped, and the handler then
                    // returns without logging a warning. That return also skips login handling,
                    // session saving and the final completion.
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted)
                    {
                        if (_navigationCompletion != null)
                        {
                            _logger.Info("Navegacao abortada por redirecionamento de autenticacao. Aguardando a proxima navegacao.");
                            StatusTextBlock.Text = "Redirecionando autenticacao na aba " + GetTabLabel(tab) + "...";
                            _navigationCompletion.TrySetResult(false);
                            _navigationCompletion = null;
                        }

                        return;
                    }

                    _logger.Warning($"Falha de navegacao na aba {GetTabLabel(tab)}: {e.WebErrorStatus}");
                }

                // The flag is set before the await so a second login-page navigation arriving
                // during the retry loop does not start another click cycle; it is reset only when
                // the PJe login completes.
                if (pjeLoginPage && !_loginAttempted)
                {
                    _loginAttempted = true;
                    var resultadoCertificado = await ClicarBotaoCertificadoComRetryAsync(tab);
                    // ExecuteScriptAsync returns JSON, so the script's string 'clicked' arrives as
                    // "\"clicked\"" with the quotes. Any other result, such as null, leaves the
                    // status text as it was.
                    if (string.Equals(resultadoCertificado, "\"clicked\"", StringComparison.Ordinal))
                    {
                        StatusTextBlock.Text = "Botao CERTIFICADO DIGITAL acionado. Aguardando autenticacao do PJe...";
                        _logger.Info("Botao CERTIFICADO DIGITAL acionado automaticamente na tela de login do PJe.");
                    }
                    else if (string.Equals(resultadoCertificado, "\"button_not_found\"", StringComparison.Ordinal))
                    {
                        StatusTextBlock.Text = "PJe esta na tela de login. Faca o login manualmente/certificado digital e execute novamente.";
                        _logger.Warning("PJe esta na tela de login. Faca o login manualmente/certificado digital e execute novamente.");
                    }
                }

                if (microsoftLoginPage)
                {
                    // The results are JSON-encoded strings as well. Only the email case is logged,
                    // and an unrecognised result leaves the status text unchanged.
                    var resultadoMicrosoft = await PreencherLoginMicrosoftComRetryAsync(tab);
                    if (string.Equals(resultadoMicrosoft, "\"email_submitted\"", StringComparison.Ordinal))
                    {
                        StatusTextBlock.Text = "E-mail do ePol preenchido. Enviando senha automaticamente...";
                        _logger.Info("E-mail do login Microsoft/ePol preenchido automaticamente.");
                    }
                    else if (string.Equals(resultadoMicrosoft, "\"password_page\"", StringComparison.Ordinal))
                    {
                        StatusTextBlock.Text = "Senha do ePol enviada. Conclua o 2FA no Microsoft Authenticator; o robo continuara sozinho depois.";
                    }
                    else if (string.Equals(resultadoMicrosoft, "\"mfa_page\"", StringComparison.Ordinal))
                    {
                        StatusTextBlock.Text = "Conclua o 2FA no Microsoft Authenticator. O robo continuara sozinho depois.";
                    }
                }

                // The wait flags are cleared and _loginCompletion is resolved and dropped, so a
                // later login needs a new source. _loginAttempted is reset so the next login page
                // triggers a click again. The awaiting code resumes before the session is saved.
                if (loginCompleted)
                {
                    _logger.Success("Login/certificado confirmado no PJe. Retomando a automacao.");
                    _aguardandoLogin = false;
                    _loginCompletion?.TrySetResult(true);
                    _loginCompletion = null;
                    _loginAttempted = false;
                    try
                    {
                        var origem = GetWebView(tab);
                        if (origem.CoreWebView2 != null)
                        {
                            // The session is saved from the tab where login happened, then
                            // restored into the other PJe WebView(s) that already have a core. For
                            // example, a login in Pje restores into ProcessoPje, and a login in
                            // ProcessoPje restores into Pje.
                            await _browserSessionStore.SaveAsync(origem.CoreWebView2);
                        }

                        if (tab != BrowserTabKind.ProcessoPje && ProcessoPjeWebView.CoreWebView2 != null)
                        {
                            await _browserSessionStore.RestoreAsync(ProcessoPjeWebView.CoreWebView2);
                        }

                        if (tab != BrowserTabKind.Pje && PjeWebView.CoreWebView2 != null)
                        {
                            await _browserSessionStore.RestoreAsync(PjeWebView.CoreWebView2);
                        }

                        _logger.Success("Sessao do PJe salva para os proximos usos.");
                    }
                    catch (Exception ex)
                    {
                        // A save or restore failure is only logged; the login is still treated as
                        // complete.
                        _logger.Warning("Nao foi possivel salvar a sessao do PJe: " + ex.Message);
                    }
                }

                // Unlike PJe, the completion source is taken into a local and cleared before any
                // await, then resolved in finally. The awaiting code therefore resumes only after
                // the session has been saved and shared, or has failed. The Microsoft
                // email/password flags are reset so the next login fills the forms again.
                if (epolLoginCompleted)
                {
                    _logger.Success("Login no ePol confirmado. Retomando a automacao.");
                    _aguardandoEpolLogin = false;
                    _microsoftEmailSubmitted = false;
                    _microsoftPasswordSubmitted = false;
                    var epolLoginCompletion = _epolLoginCompletion;
                    _epolLoginCompletion = null;
                    try
                    {
                        var origem = GetWebView(tab);
                        if (origem.CoreWebView2 != null)
                        {
                            await _browserSessionStore.SaveAsync(origem.CoreWebView2);
                        }

                        // The session is restored into each ePol WebView other than the source,
                        // and only into those whose core has already been created.
                        if (tab != BrowserTabKind.EpolCase && EpolCaseWebView.CoreWebView2 != null)
                        {
                            await _browserSessionStore.RestoreAsync(EpolCaseWebView.CoreWebView2);
                        }

                        if (tab != BrowserTabKind.Epol && EpolWebView.CoreWebView2 != null)
                        {
                            await _browserSessionStore.RestoreAsync(EpolWebView.CoreWebView2);
                        }

                        _logger.Success("Sessao do ePol salva e compartilhada entre as abas ePol e Caso ePol.");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Nao foi possivel salvar a sessao do ePol: " + ex.Message);
                    }
                    finally
                    {
                        epolLoginCompletion?.TrySetResult(true);
                    }
                }

                // After each successful ePol navigation, cookies are copied to the other ePol tab
                // if its core exists. The call is not awaited, so copying runs alongside the rest
                // of this handler.
                if (IsEpolTab(tab) && e.IsSuccess)
                {
                    var outraAbaEpol = tab == BrowserTabKind.Epol ? BrowserTabKind.EpolCase : BrowserTabKind.Epol;
                    if (GetWebView(outraAbaEpol).CoreWebView2 != null)
                    {
                        SincronizarCookiesEpolAsync(tab, outraAbaEpol, false);
                    }

                    if (IsEpolAuthenticatedUrl(uri))
                    {
                        try
                        {
                            // The session is persisted on every authenticated ePol page, not only
                            // at login; a failure is logged and does not stop the handler.
                            await _browserSessionStore.SaveAsync(webView.CoreWebView2);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning("Nao foi possivel salvar a sessao do ePol no disco: " + ex.Message);
                        }
                    }
                }

                if (IsPjeTab(tab) && e.IsSuccess)
                {
                    // Pje syncs toward ProcessoPje, and any other PJe tab syncs toward Pje.
                    var outraAbaPje = tab != BrowserTabKind.Pje ? BrowserTabKind.Pje : BrowserTabKind.ProcessoPje;
                    if (GetWebView(outraAbaPje).CoreWebView2 != null)
                    {
                        // Not awaited, so the cookie copy overlaps the session save below.
                        SincronizarCookiesPjeAsync(tab, outraAbaPje, false);
                    }

                    if (IsPjeAuthenticatedUrl(uri))
                    {
                        try
                        {
                            await _browserSessionStore.SaveAsync(webView.CoreWebView2);
                        }
                        catch (Exception ex)
                        {
                            _logger.Warning("Nao foi possivel salvar a sessao do PJe no disco: " + ex.Message);
                        }
                    }
                }

                // Only clears the flag and logs; no reload is issued here.
                if (tab == BrowserTabKind.Epol && IsEpolAuthenticatedUrl(uri) && _epolHomeNeedsReloadAfterLogin)
                {
                    _epolHomeNeedsReloadAfterLogin = false;
                    _logger.Info("Reload pós-login na conclusão da navegação desativado para ePol2.");
                }

                // Because this runs after all the awaited session work, a caller awaiting the
                // navigation resumes only after login handling and saving have finished.
                _navigationCompletion?.TrySetResult(e.IsSuccess);
                _navigationCompletion = null;
            }

            /// <summary>
            /// Checks run in order and the first match wins. A protocol-result or process-detail
            /// URL is handled the same from any tab. Any other popup from a PJe tab goes to the
            /// auxiliary window. Only popups from non-PJe tabs reach tab inference, and an empty
            /// URI is left to WebView2's default handling.
            /// </summary>
            private async void WebView_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                var sourceTab = GetTabKindFromSender(sender);
                var uri = e.Uri;
                if (string.IsNullOrWhiteSpace(uri))
                {
                    return;
                }

                // From the main PJe tab, a process update page with idProcesso in the query is
                // kept in the same tab, and marking it handled suppresses the new window.
                if (sourceTab == BrowserTabKind.Pje && IsPjeCadastroUpdateUrl(uri))
                {
                    e.Handled = true;
                    PjeWebView.CoreWebView2.Navigate(uri);
                    _logger.Info("Redirecionando tela de cadastro de novo processo na própria aba PJe.");
                    return;
                }

                if (IsPjeProtocolResultPopup(uri))
                {
                    await OpenPjeProtocolResultPopupAsync(e);
                    return;
                }

                if (IsPjeProcessDetailPopup(uri))
                {
                    await OpenPjeProcessPopupAsync(e);
                    return;
                }

                // Any popup from a PJe tab that matched nothing above still opens in the auxiliary
                // window, so PJe never gets a default browser window.
                if (IsPjeTab(sourceTab))
                {
                    await OpenPjeProtocolResultPopupAsync(e);
                    return;
                }

                // Handled is set before the first await because, without a deferral, the event
                // args are read once the async handler yields.
                e.Handled = true;
                var targetTab = InferTabFromUrl(uri, sourceTab);
                if (targetTab == BrowserTabKind.EpolCase)
                {
                    // The event is copied to a local before the null check. A subscriber receives
                    // the URL with a null second argument; with no subscriber, the case is opened
                    // through OpenEpolCaseAsync with both flags false.
                    var handler = EpolCaseLinkSelected;
                    if (handler != null)
                    {
                        handler.Invoke(uri, null);
                    }
                    else
                    {
                        await OpenEpolCaseAsync(uri, false, false);
                    }

                    return;
                }

                ActivateBrowserTab(targetTab);
                await EnsureWebViewAsync(targetTab);
                var targetWebView = GetWebView(targetTab);
                // If the target core could not be created, the request is dropped; it was already
                // marked handled, so no window opens either.
                if (targetWebView.CoreWebView2 == null)
                {
                    return;
                }

                AddressTextBox.Text = uri;
                targetWebView.CoreWebView2.Navigate(uri);
                Activate();
                _logger.Info("Nova aba/janela solicitada foi aberta na aba " + GetTabLabel(targetTab) + " do Navegador.");
            }

            /// <summary>
            /// True only for absolute URLs whose host contains the PJe first-instance host and
            /// whose full URL contains the protocol result page name. The comparisons ignore case,
            /// and relative or malformed strings return false.
            /// </summary>
            private static bool IsPjeProtocolResultPopup(string uri)
            {
                return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                    && parsed.Host.Contains("pje1g.trf3.jus.br", StringComparison.OrdinalIgnoreCase)
                    && parsed.AbsoluteUri.Contains("resultadoProtocolacaoDistribuicao.seam", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Matches the process update page on the PJe host only when the query carries an
            /// idProcesso parameter; the same path without it returns false.
            /// </summary>
            private static bool IsPjeCadastroUpdateUrl(string uri)
            {
                return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                    && parsed.Host.Contains("pje1g.trf3.jus.br", StringComparison.OrdinalIgnoreCase)
                    && parsed.AbsoluteUri.Contains("/Processo/update.seam", StringComparison.OrdinalIgnoreCase)
                    && parsed.Query.Contains("idProcesso=", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Any URL containing /Processo/ConsultaProcesso/, which includes the Detalhe path, or
            /// containing listProcessoCompleto anywhere, query included, counts as a process popup.
            /// </summary>
            private static bool IsPjeProcessDetailPopup(string uri)
            {
                return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
                    && parsed.Host.Contains("pje1g.trf3.jus.br", StringComparison.OrdinalIgnoreCase)
                    && (parsed.AbsoluteUri.Contains("/Processo/ConsultaProcesso/Detalhe/", StringComparison.OrdinalIgnoreCase)
                        || parsed.AbsoluteUri.Contains("/Processo/ConsultaProcesso/", StringComparison.OrdinalIgnoreCase)
                        || parsed.AbsoluteUri.Contains("listProcessoCompleto", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// Opens the protocol result in a new owned window and navigates it by URL instead of
            /// adopting a popup request. The setup otherwise mirrors
            /// OpenPjeProtocolResultPopupAsync, and every failure is only logged.
            /// </summary>
            private async Task OpenPjeProtocolResultPopupDirectlyAsync(string uri)
            {
                try
                {
                    // The WebView2 environment is created on first use and cached in the field for
                    // later popups.
                    _webViewEnvironment ??= await CreateWebViewEnvironmentAsync();

                    var popupWebView = new WebView2();
                    var popupWindow = new Window
                    {
                        Title = "PJe - Resultado da protocolação",
                        Owner = this,
                        Width = 1180,
                        Height = 820,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = popupWebView
                    };

                    popupWindow.Show();
                    popupWindow.Activate();

                    await popupWebView.EnsureCoreWebView2Async(_webViewEnvironment);
                    // The print-preview flag is cleared for this popup before its auto-saver is
                    // registered.
                    _printPreviewSaveClicked = false;
                    RegisterPrintPreviewAutoSaver(popupWebView);
                    try
                    {
                        // Runs on every document created in the popup, but acts only on PJe/TRF3
                        // hosts and on the register, update and result pages. It creates or reuses
                        // one style element with a fixed id and rewrites it only when the text
                        // differs. It re-applies at DOMContentLoaded, at load, and after 300 and
                        // 1200 ms.
                        await popupWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                            "    (function() {\n        function aplicarAjusteSolvaLio() {\n            try {\n                if (!/pje|trf3\\.jus\\.br/i.test(location.hostname)) return;\n                \n                // Aplicar apenas em telas de cadastro e protocolo para evitar quebras no painel geral do PJe\n                if (!/Processo\\/cadastrar\\.seam|Processo\\/update\\.seam|resultadoProtocolacaoDistribuicao\\.seam/i.test(location.pathname)) return;\n                \n                let style = document.getElementById('__solvalio_viewport_fix');\n                if (!style) {\n                    style = document.createElement('style');\n                    style.id = '__solvalio_viewport_fix';\n                    document.documentElement.appendChild(style);\n                }\n                \n                const newCss = `\n                    html, body {\n                        min-width: 0 !important;\n                        overflow: auto !important;\n                        height: auto !important;\n                        margin: 0 !important;\n                        padding: 0 !important;\n                    }\n                    body { padding-bottom: 120px !important; }\n                    #pageBody, #conteudo, .conteudo, .container-fluid, .rich-page, .rich-page-body,\n                    .rich-tabpanel, .rich-tabpanel-content, .tab-content, .tab-pane,\n                    .scroll-y, .scroll-default {\n                        max-width: none !important;\n                        height: auto !important;\n                        overflow: visible !important;\n                        display: block !important;\n                    }\n                    .col-xs-12, .col-sm-12 {\n                        max-width: none !important;\n                        height: auto !important;\n                    }\n                    .pb-80 { padding-bottom: 120px !important; }\n                    #formBotoesAcao, [id$=\"formBotoesAcao\"] {\n                        display: block !important;\n                        min-height: 56px !important;\n                        margin-bottom: 80px !important;\n                    }\n                `;\n\n                if (style.textContent !== newCss) {\n                    style.textContent = newCss;\n                }\n                \n                const alvos = document.querySelectorAll('#pageBody, #conteudo, .conteudo, .container-fluid, .rich-page, .rich-page-body, .rich-tabpanel, .rich-tabpanel-content, .tab-content, .tab-pane, .scroll-y, .scroll-default, .pb-80');\n                alvos.forEach(el => {\n                    el.style.maxWidth = 'none';\n                });\n            } catch {}\n        }\n\n        aplicarAjusteSolvaLio();\n        document.addEventListener('DOMContentLoaded', aplicarAjusteSolvaLio);\n        window.addEventListener('load', aplicarAjusteSolvaLio);\n        setTimeout(aplicarAjusteSolvaLio, 300);\n        setTimeout(aplicarAjusteSolvaLio, 1200);\n    })();");
                    }
                    catch (Exception ex)
                    {
                        // A failed injection only loses the layout adjustment; the popup still
                        // opens.
                        _logger.Warning("Nao foi possivel injetar ajuste de viewport no popup de resultado: " + ex.Message);
                    }
                    popupWebView.CoreWebView2.DownloadStarting += WebView_DownloadStarting;
                    popupWebView.CoreWebView2.ClientCertificateRequested += WebView_ClientCertificateRequested;
                    // When the page calls window.close, the WPF window is closed on the UI thread,
                    // which runs the Closed cleanup.
                    popupWebView.CoreWebView2.WindowCloseRequested += (_, _) => Dispatcher.Invoke(popupWindow.Close);

                    // These fields mark this popup as the current one, and automation switches to
                    // its WebView so later PJe steps act inside the popup. Opening another popup
                    // overwrites them.
                    _popupProtocoloAtivo = true;
                    _popupProtocoloWindow = popupWindow;
                    _popupProtocoloWebView = popupWebView;
                    SetPjeAutomationService(new WebViewAutomationService(popupWebView));
                    // On close, the handlers are detached and the popup flag and fields cleared
                    // only if they still point at this window, so a newer popup is left alone.
                    // Automation goes back to the main PJe tab when no popup is left and that tab
                    // is ready. Errors in cleanup are swallowed.
                    popupWindow.Closed += (_, _) =>
                    {
                        try
                        {
                            popupWebView.CoreWebView2.DownloadStarting -= WebView_DownloadStarting;
                            popupWebView.CoreWebView2.ClientCertificateRequested -= WebView_ClientCertificateRequested;
                            if (ReferenceEquals(_popupProtocoloWindow, popupWindow))
                            {
                                _popupProtocoloAtivo = false;
                                _popupProtocoloWindow = null;
                            }
                            if (ReferenceEquals(_popupProtocoloWebView, popupWebView)) _popupProtocoloWebView = null;
                            popupWebView.Dispose();
                            if (_popupProtocoloWindow is null && _pjeWebViewReady) SetPjeAutomationService(new WebViewAutomationService(PjeWebView));
                        }
                        catch
                        {
                        }
                    };

                    // Navigation starts only after the handlers and automation are attached, so
                    // downloads and certificate prompts from the first load are caught.
                    popupWebView.CoreWebView2.Navigate(uri);
                    _logger.Info("Pop-up de resultado da protocolação do PJe aberto em janela auxiliar.");
                }
                catch (Exception ex)
                {
                    _logger.Warning("Não foi possível abrir o pop-up de resultado da protocolação do PJe: " + ex.Message);
                }
            }

            /// <summary>
            /// The deferral keeps WebView2 waiting while the window and core are created
            /// asynchronously, and completing it in finally releases the opener even on failure. If
            /// an exception occurs before NewWindow is set, the request is left unhandled and
            /// WebView2 falls back to its default behaviour.
            /// </summary>
            private async Task OpenPjeProtocolResultPopupAsync(CoreWebView2NewWindowRequestedEventArgs e)
            {
                var deferral = e.GetDeferral();
                try
                {
                    _webViewEnvironment ??= await CreateWebViewEnvironmentAsync();

                    var popupWebView = new WebView2();
                    var popupWindow = new Window
                    {
                        Title = "PJe - Resultado da protocolação",
                        Owner = this,
                        Width = 1180,
                        Height = 820,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = popupWebView
                    };

                    popupWindow.Show();
                    popupWindow.Activate();

                    await popupWebView.EnsureCoreWebView2Async(_webViewEnvironment);

                    _printPreviewSaveClicked = false;
                    RegisterPrintPreviewAutoSaver(popupWebView);

                    try
                    {
                        await popupWebView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                            "    (function() {\n        function aplicarAjusteSolvaLio() {\n            try {\n                if (!/pje|trf3\\.jus\\.br/i.test(location.hostname)) return;\n                \n                // Aplicar apenas em telas de cadastro e protocolo para evitar quebras no painel geral do PJe\n                if (!/Processo\\/cadastrar\\.seam|Processo\\/update\\.seam|resultadoProtocolacaoDistribuicao\\.seam/i.test(location.pathname)) return;\n                \n                let style = document.getElementById('__solvalio_viewport_fix');\n                if (!style) {\n                    style = document.createElement('style');\n                    style.id = '__solvalio_viewport_fix';\n                    document.documentElement.appendChild(style);\n                }\n                \n                const newCss = `\n                    html, body {\n                        min-width: 0 !important;\n                        overflow: auto !important;\n                        height: auto !important;\n                        margin: 0 !important;\n                        padding: 0 !important;\n                    }\n                    body { padding-bottom: 120px !important; }\n                    #pageBody, #conteudo, .conteudo, .container-fluid, .rich-page, .rich-page-body,\n                    .rich-tabpanel, .rich-tabpanel-content, .tab-content, .tab-pane,\n                    .scroll-y, .scroll-default {\n                        max-width: none !important;\n                        height: auto !important;\n                        overflow: visible !important;\n                        display: block !important;\n                    }\n                    .col-xs-12, .col-sm-12 {\n                        max-width: none !important;\n                        height: auto !important;\n                    }\n                    .pb-80 { padding-bottom: 120px !important; }\n                    #formBotoesAcao, [id$=\"formBotoesAcao\"] {\n                        display: block !important;\n                        min-height: 56px !important;\n                        margin-bottom: 80px !important;\n                    }\n                `;\n\n                if (style.textContent !== newCss) {\n                    style.textContent = newCss;\n                }\n                \n                const alvos = document.querySelectorAll('#pageBody, #conteudo, .conteudo, .container-fluid, .rich-page, .rich-page-body, .rich-tabpanel, .rich-tabpanel-content, .tab-content, .tab-pane, .scroll-y, .scroll-default, .pb-80');\n                alvos.forEach(el => {\n                    el.style.maxWidth = 'none';\n                });\n            } catch {}\n        }\n\n        aplicarAjusteSolvaLio();\n        document.addEventListener('DOMContentLoaded', aplicarAjusteSolvaLio);\n        window.addEventListener('load', aplicarAjusteSolvaLio);\n        setTimeout(aplicarAjusteSolvaLio, 300);\n        setTimeout(aplicarAjusteSolvaLio, 1200);\n    })();");
                    }
                    catch (Exception ex)
                    {
                        _logger.Warning("Nao foi possivel injetar ajuste de viewport no popup de resultado: " + ex.Message);
                    }
                    popupWebView.CoreWebView2.DownloadStarting += WebView_DownloadStarting;
                    popupWebView.CoreWebView2.ClientCertificateRequested += WebView_ClientCertificateRequested;
                    popupWebView.CoreWebView2.WindowCloseRequested += (_, _) => Dispatcher.Invoke(popupWindow.Close);

                    _popupProtocoloAtivo = true;
                    _popupProtocoloWindow = popupWindow;
                    _popupProtocoloWebView = popupWebView;
                    SetPjeAutomationService(new WebViewAutomationService(popupWebView));
                    // Same cleanup as in the direct variant above: handlers are detached, fields
                    // are cleared only if they still point here, and automation returns to the
                    // main PJe tab when it is ready.
                    popupWindow.Closed += (_, _) =>
                    {
                        try
                        {
                            popupWebView.CoreWebView2.DownloadStarting -= WebView_DownloadStarting;
                            popupWebView.CoreWebView2.ClientCertificateRequested -= WebView_ClientCertificateRequested;
                            if (ReferenceEquals(_popupProtocoloWindow, popupWindow))
                            {
                                _popupProtocoloAtivo = false;
                                _popupProtocoloWindow = null;
                            }
                            if (ReferenceEquals(_popupProtocoloWebView, popupWebView)) _popupProtocoloWebView = null;
                            popupWebView.Dispose();
                            if (_popupProtocoloWindow is null && _pjeWebViewReady) SetPjeAutomationService(new WebViewAutomationService(PjeWebView));
                        }
                        catch
                        {
                        }
                    };

                    // The requested page loads into this core instead of being navigated by URL,
                    // which keeps its link to the opening page. NewWindow is set before Handled,
                    // and both must be set before the deferral completes.
                    e.NewWindow = popupWebView.CoreWebView2;
                    e.Handled = true;

                    _logger.Info("Pop-up de resultado da protocolação do PJe liberado em janela auxiliar.");
                }
                catch (Exception ex)
                {
                    _logger.Warning("Não foi possível liberar o pop-up de resultado da protocolação do PJe: " + ex.Message);
                }
                finally
                {
                    deferral.Complete();
                }
            }

            /// <summary>
            /// Sends process popups into the Processo PJe tab. A missing core throws, and the
            /// exception is caught and logged, so a failure never opens a separate window.
            /// </summary>
            private async Task OpenPjeProcessPopupAsync(CoreWebView2NewWindowRequestedEventArgs e)
            {
                var deferral = e.GetDeferral();
                try
                {
                    e.Handled = true;
                    ActivateBrowserTab(BrowserTabKind.ProcessoPje);
                    await EnsureWebViewAsync(BrowserTabKind.ProcessoPje);
                    if (ProcessoPjeWebView.CoreWebView2 == null)
                    {
                        throw new InvalidOperationException("Aba Processo PJe ainda nao foi inicializada.");
                    }

                    // The PJe session is copied into the tab before any page loads there, so the
                    // process page opens authenticated.
                    await SincronizarSessaoPjeParaAbaProcessoAsync();
                    // WebView2 adopts a popup only into a core that has never navigated; once the
                    // tab has been used, the popup's address is opened in it instead.
                    if (!string.Equals(ProcessoPjeWebView.CoreWebView2.Source, "about:blank", StringComparison.OrdinalIgnoreCase))
                        ProcessoPjeWebView.CoreWebView2.Navigate(e.Uri);
                    else
                        e.NewWindow = ProcessoPjeWebView.CoreWebView2;
                    // The address box shows the popup URL right away, before the queued activation
                    // runs.
                    AddressTextBox.Text = e.Uri;
                    // Queued at Background priority so it runs after this handler has returned and
                    // higher-priority dispatcher work is done, then brings the tab, its WebView
                    // focus and the window forward.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        ActivateBrowserTab(BrowserTabKind.ProcessoPje);
                        ProcessoPjeWebView.Focus();
                        Activate();
                    }), System.Windows.Threading.DispatcherPriority.Background);
                    // The activation wait is released here even though the page may still be
                    // loading; a successful load also releases it in the navigation handler.
                    _processoPjeActivationCompletion?.TrySetResult(true);
                    _logger.Info("Conteudo do PJe aberto na aba Processo PJe do Navegador.");
                }
                catch (Exception ex)
                {
                    _logger.Warning("Nao foi possivel abrir o processo na aba Processo PJe: " + ex.Message);
                }
                finally
                {
                    deferral.Complete();
                }
            }
    

            /// <summary>
            /// Returns the JSON-encoded script result, either "\"clicked\"" or
            /// "\"button_not_found\"". A missing core reports not found at once. Otherwise the
            /// worst case is an initial 1500 ms plus 10 retries with 500 ms waits, about 6.5
            /// seconds plus script time.
            /// </summary>
            private async Task<string?> ClicarBotaoCertificadoComRetryAsync(BrowserTabKind tab = BrowserTabKind.Pje)
            {
                var webView = GetWebView(tab);
                if (webView.CoreWebView2 == null)
                {
                    return "\"button_not_found\"";
                }

                // Aguardar a página ficar pronta
                await Task.Delay(1500);

                // Retry loop para capturar quando o botão fica visível/clicável
                for (int attempt = 1; attempt <= 10; attempt++)
                {
                    // The button counts only when it exists and has a non-null offsetParent,
                    // meaning it is rendered; otherwise the script returns 'not_ready'.
                    var resultado = await webView.ExecuteScriptAsync(
                        "    (function() {\n        var btn = document.getElementById('kc-pje-office');\n        if (btn && btn.offsetParent !== null) {\n            btn.click();\n            return 'clicked';\n        }\n        return 'not_ready';\n    })();");

                    if (string.Equals(resultado, "\"clicked\"", StringComparison.Ordinal))
                    {
                        return resultado;
                    }

                    // Aguardar 500ms antes da próxima tentativa
                    await Task.Delay(500);
                }

                // Reached after all 10 attempts; the caller then asks the user to log in manually.
                return "\"button_not_found\"";
            }
}
