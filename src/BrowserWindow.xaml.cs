/*
 * Handles two kinds of WebView2 events for the browser window: downloads and JSON web messages
 * from page scripts. WebView_DownloadStarting tries its cases in a fixed order: internal temp
 * files, capture mode, the pending one-shot automatic download (with or without date cleanup), the
 * duplicate guard, a save dialog already open, and finally a "Save as" dialog. The automatic cases
 * read and then clear the _nextAutomaticDownload* fields, so each arming serves exactly one
 * download. WebView_WebMessageReceived dispatches on the message's "type" to logging, login
 * completion, or async requests whose results go back to the page through window resolver
 * functions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using SolvaLio.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using SolvaLio.Models;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Controls;

namespace SolvaLio
{
    public partial class BrowserWindow : Window
    {
        /// <summary>
        /// Every branch either cancels the download or sets ResultFilePath with Handled = true,
        /// except the log-only block at the top. Only the first branch whose condition holds acts,
        /// so a temp file is dropped even in capture mode, and the one-shot fields are used only
        /// when capture mode is off.
        /// </summary>
        private void WebView_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
        {
            if (e.DownloadOperation != null)
            {
                var uri = e.DownloadOperation.Uri ?? "";
                var ext = System.IO.Path.GetExtension(e.DownloadOperation.ResultFilePath ?? "");
                var mime = e.DownloadOperation.MimeType ?? "";
                var disposition = e.DownloadOperation.ContentDisposition ?? "";
                // Long URIs are cut for the log: a 300-character URI logs its first 120 characters
                // followed by an ellipsis, and a URI of 120 characters or fewer is logged whole.
                _logger.Info($"[Download] URI={uri.Substring(0, Math.Min(uri.Length, 120))}{(uri.Length > 120 ? "…" : "")} | Ext={ext} | MIME={mime} | CD={disposition}");
            }

            if (e.DownloadOperation != null)
            {
                var resultPath = e.DownloadOperation.ResultFilePath ?? "";
                var tempExtension = System.IO.Path.GetExtension(resultPath);
                // The extension is compared without regard to case, so ".TMP" and ".CrDownload"
                // are also cancelled. The method returns before any other branch can claim the
                // event.
                if (string.Equals(tempExtension, ".tmp", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(tempExtension, ".crdownload", StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    _logger.Info("Download temporário interno do viewer de PDF ignorado: " + System.IO.Path.GetFileName(resultPath));
                    return;
                }
            }

            // Capture mode keeps running until IsCapturingDownloads is turned off, unlike the
            // automatic branches below, which are one-shot. Every captured operation is tracked in
            // _activeDownloads.
            if (IsCapturingDownloads && e.DownloadOperation != null)
            {
                string suggestedFilename = "";

                // Tentar extrair o filename do cabeçalho Content-Disposition
                if (!string.IsNullOrWhiteSpace(e.DownloadOperation.ContentDisposition))
                {
                    // The regex takes the first filename= or filename*= parameter, with an
                    // optional UTF-8'' prefix and optional quotes, and stops at a quote or
                    // semicolon. For example, attachment; filename*=UTF-8''a%20b.pdf captures
                    // a%20b.pdf, which is unescaped to "a b.pdf".
                    var match = Regex.Match(e.DownloadOperation.ContentDisposition, 
                        @"filename\*?=\s*(?:UTF-8'')?""?([^"";]+)""?", RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        suggestedFilename = Uri.UnescapeDataString(match.Groups[1].Value).Trim();
                    }
                }

                // Fallback para o nome do arquivo do WebView2
                if (string.IsNullOrWhiteSpace(suggestedFilename))
                {
                    // Path.GetFileName returns an empty string for an empty path, so the default
                    // name below still applies.
                    suggestedFilename = Path.GetFileName(e.DownloadOperation.ResultFilePath ?? "");
                }

                // Se ainda estiver vazio, nomear padrão
                if (string.IsNullOrWhiteSpace(suggestedFilename))
                {
                    suggestedFilename = "download.pdf";
                }

                string extension = System.IO.Path.GetExtension(suggestedFilename);
                // Only a trailing "-dddd.dd.dd" digit suffix is removed from the base name, and
                // the extension is put back. So laudo-1234.56.78.pdf becomes laudo.pdf, while
                // laudo-12.pdf is left unchanged.
                string cleanFilename = Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(suggestedFilename), @"-\d{4}\.\d{2}\.\d{2}$", "") + extension;

                string targetDir = string.IsNullOrWhiteSpace(CaptureTargetDirectory) ? AppPaths.DownloadsDirectory : AppPaths.Ensure(CaptureTargetDirectory);
                string resultPath = System.IO.Path.Combine(targetDir, cleanFilename);
                
                // An existing file with the cleaned name is deleted so the new download can take
                // that exact path. If the delete fails, a warning is logged and the path is still
                // used.
                if (File.Exists(resultPath))
                {
                    try { File.Delete(resultPath); }
                    catch (Exception ex) { _logger.Warning($"Não foi possível remover arquivo existente em Downloads: {resultPath}. Erro: {ex.Message}"); }
                }
                
                // Setting Handled to true tells WebView2 to hide its own download UI, so the file
                // is saved straight to resultPath without a prompt.
                e.ResultFilePath = resultPath;
                e.Handled = true;
                // The list is locked here and in the StateChanged callback because both touch the
                // shared _activeDownloads collection.
                lock (_downloadsLock)
                {
                    _activeDownloads.Add(e.DownloadOperation);
                }
                e.DownloadOperation.StateChanged += (s, args) => {
                    lock (_downloadsLock)
                    {
                        // The callback removes every operation that is no longer in progress, not
                        // only the one whose state changed. Completed, interrupted or cancelled
                        // downloads therefore all leave the list on any state change.
                        _activeDownloads.RemoveAll(d => d.State != CoreWebView2DownloadState.InProgress);
                    }
                };
                _logger.Info("Download capturado e direcionado para: " + resultPath);
                return;
            }

            // This branch runs only when cleanup was requested and a completion is waiting. The
            // name comes from WebView2's ResultFilePath rather than the Content-Disposition
            // header, and it is cleaned with the same date-suffix rule as capture mode.
            if (_nextAutomaticDownloadUseCleanup && _nextAutomaticDownloadCompletion != null)
            {
                string suggestedFilename = string.IsNullOrWhiteSpace(e.DownloadOperation?.ResultFilePath) ? "download.pdf" : System.IO.Path.GetFileName(e.DownloadOperation.ResultFilePath);
                if (string.IsNullOrWhiteSpace(suggestedFilename)) suggestedFilename = "download.pdf";
                string extension = System.IO.Path.GetExtension(suggestedFilename);
                string cleanFilename = Regex.Replace(System.IO.Path.GetFileNameWithoutExtension(suggestedFilename), @"-\d{4}\.\d{2}\.\d{2}$", "") + extension;

                string targetDir = string.IsNullOrWhiteSpace(_nextAutomaticDownloadTargetDirectory) ? AppPaths.DownloadsDirectory : AppPaths.Ensure(_nextAutomaticDownloadTargetDirectory);
                var path = System.IO.Path.Combine(targetDir, cleanFilename);
                
                if (File.Exists(path))
                {
                    try { File.Delete(path); }
                    catch (Exception ex) { _logger.Warning($"Não foi possível remover arquivo existente em Downloads: {path}. Erro: {ex.Message}"); }
                }
                
                // The completion is copied to a local first, and then all one-shot fields are
                // cleared. This lets the StateChanged lambda keep its completion, and a second
                // download event falls through instead of reusing the same target.
                var completion = _nextAutomaticDownloadCompletion;
                _nextAutomaticDownloadPath = null;
                _nextAutomaticDownloadCompletion = null;
                _nextAutomaticDownloadUseCleanup = false;
                _nextAutomaticDownloadTargetDirectory = null;
                e.ResultFilePath = path;
                e.Handled = true;
                // The chosen path and source URI are passed to ArmAutomaticDownloadDuplicateGuard.
                // ShouldCancelAutomaticDownloadDuplicate, further down, checks later events
                // against them.
                ArmAutomaticDownloadDuplicateGuard(path, e.DownloadOperation?.Uri);
                if (e.DownloadOperation != null)
                {
                    // Each state change calls CompleteAutomaticDownload with the captured
                    // completion and path. If DownloadOperation is null, no callback is attached
                    // and nothing here completes the completion.
                    e.DownloadOperation.StateChanged += (s, args) => CompleteAutomaticDownload((CoreWebView2DownloadOperation)s!, completion, path);
                }
                _logger.Info("Download automático (limpeza de data) direcionado para: " + path);
                return;
            }

            // The plain automatic download needs both a non-blank preset path and a pending
            // completion. The preset path is used exactly as given, with no renaming or deletion
            // of an existing file.
            if (!string.IsNullOrWhiteSpace(_nextAutomaticDownloadPath) && _nextAutomaticDownloadCompletion != null)
            {
                var path = _nextAutomaticDownloadPath;
                var completion = _nextAutomaticDownloadCompletion;
                _nextAutomaticDownloadPath = null;
                _nextAutomaticDownloadCompletion = null;
                e.ResultFilePath = path;
                e.Handled = true;
                ArmAutomaticDownloadDuplicateGuard(path, e.DownloadOperation?.Uri);
                if (e.DownloadOperation != null)
                {
                    e.DownloadOperation.StateChanged += (s, args) => CompleteAutomaticDownload((CoreWebView2DownloadOperation)s!, completion, path);
                }
                _logger.Info("Download automático direcionado para: " + path);
                return;
            }

            // This is reached only when no automatic download is pending. An event judged a
            // duplicate is both cancelled and handled, so it produces no file and no prompt.
            if (ShouldCancelAutomaticDownloadDuplicate(e))
            {
                e.Cancel = true;
                e.Handled = true;
                var duplicateName = string.IsNullOrWhiteSpace(e.DownloadOperation?.ResultFilePath)
                    ? "download.pdf"
                    : System.IO.Path.GetFileName(e.DownloadOperation.ResultFilePath);
                _logger.Info($"[Download] Evento duplicado do viewer de PDF ignorado durante download automatico: {duplicateName}. Arquivo automatico: {_automaticDownloadDuplicateGuardPath}");
                return;
            }

            // The modal dialog keeps the UI thread's message loop running, so another
            // DownloadStarting can reach this handler while the dialog is open. This flag cancels
            // that second event instead of opening a second dialog.
            if (_manualSaveDialogActive)
            {
                e.Cancel = true;
                _logger.Info("[Download] Segundo evento de download ignorado: caixa de salvamento já está ativa.");
                return;
            }

            // The default name here is "download" without an extension, unlike the "download.pdf"
            // default used by the automatic branches.
            var suggestedName = string.IsNullOrWhiteSpace(e.DownloadOperation?.ResultFilePath) ? "download" : Path.GetFileName(e.DownloadOperation.ResultFilePath);
            if (string.IsNullOrWhiteSpace(suggestedName)) suggestedName = "download";
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Salvar como",
                FileName = suggestedName,
                Filter = "Todos os arquivos (*.*)|*.*",
                AddExtension = true,
                OverwritePrompt = true
            };

            // The finally block clears the flag even if ShowDialog throws, so a failed dialog does
            // not block all later manual downloads.
            _manualSaveDialogActive = true;
            bool? result;
            try
            {
                result = dialog.ShowDialog(this);
            }
            finally
            {
                _manualSaveDialogActive = false;
            }
            // A null or false dialog result, such as closing or pressing Cancel, cancels the
            // download.
            if (result != true)
            {
                e.Cancel = true;
                _logger.Info("Download cancelado pelo usuário.");
                return;
            }

            // The dialog itself asks before overwriting an existing file, so this branch does not
            // delete anything.
            e.ResultFilePath = dialog.FileName;
            e.Handled = true;
            _logger.Info("Download direcionado para: " + dialog.FileName);
        }

        /// <summary>
        /// This returns true only when the message has all three markers ("[Console Warn]",
        /// "[KeycloakAuthProvider]", "MSAL") and at least one of the four timeout or fallback
        /// phrases. All comparisons ignore case. It is used to drop these JavaScript telemetry
        /// warnings before they reach the log.
        /// </summary>
        private static bool IsIgnorableEpolAuthenticationFallback(string message)
        {
            return message.Contains("[Console Warn]", StringComparison.OrdinalIgnoreCase) &&
                   message.Contains("[KeycloakAuthProvider]", StringComparison.OrdinalIgnoreCase) &&
                   message.Contains("MSAL", StringComparison.OrdinalIgnoreCase) &&
                   (message.Contains("TIMEOUT 10s", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Keycloak não respondeu", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("Keycloak inalcançável", StringComparison.OrdinalIgnoreCase) ||
                    message.Contains("caindo para MSAL", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Any exception inside the try block drops the message. This includes invalid JSON,
        /// GetString on a value that is not a string, and GetInt32 on a value that is not an
        /// integer. For example, a numeric "type" or a fractional "lineno" drops the whole message.
        /// Types that match no branch are ignored.
        /// </summary>
        private void WebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                var sourceTab = GetTabKindFromSender(sender);

                if (!root.TryGetProperty("type", out var typeProp))
                    return;

                var msgType = typeProp.GetString() ?? "";

                if (string.Equals(msgType, "solvalio-mapeamento-log", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or null level counts as "log". Any level other than error, warn or
                    // warning is written as info.
                    var level = root.TryGetProperty("level", out var levelProp) ? levelProp.GetString() ?? "log" : "log";
                    var message = root.TryGetProperty("message", out var messageProp) ? messageProp.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(message))
                        return;

                    var logEntry = $"Mapeamento PJe: {message}";
                    if (string.Equals(level, "error", StringComparison.OrdinalIgnoreCase))
                        _logger.Error(logEntry);
                    else if (string.Equals(level, "warn", StringComparison.OrdinalIgnoreCase) || string.Equals(level, "warning", StringComparison.OrdinalIgnoreCase))
                        _logger.Warning(logEntry);
                    else
                        _logger.Info(logEntry);
                }
                else if (string.Equals(msgType, "telemetria-interacao", StringComparison.OrdinalIgnoreCase))
                {
                    if (root.TryGetProperty("data", out var data))
                    {
                        // Missing properties become empty strings and JSON nulls become null. Both
                        // are interpolated as empty text in the log line.
                        var tag = data.TryGetProperty("tag", out var tagProp) ? tagProp.GetString() : "";
                        var text = data.TryGetProperty("text", out var textProp) ? textProp.GetString() : "";
                        var id = data.TryGetProperty("id", out var idProp) ? idProp.GetString() : "";
                        var cls = data.TryGetProperty("classe", out var clsProp) ? clsProp.GetString() : "";
                        _logger.Info($"[Telemetria - {sourceTab}] Clique em <{tag}> ID: '{id}', Classe: '{cls}', Texto: '{text}'");
                    }
                }
                else if (string.Equals(msgType, "telemetria-erro-js", StringComparison.OrdinalIgnoreCase))
                {
                    if (root.TryGetProperty("data", out var data))
                    {
                        var errMsg = data.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : "";
                        var file = data.TryGetProperty("filename", out var fileProp) ? fileProp.GetString() : "";
                        // Line and column default to "0" when absent. A present but non-integer
                        // value throws, so the error is not logged at all.
                        var line = data.TryGetProperty("lineno", out var lineProp) ? lineProp.GetInt32().ToString() : "0";
                        var col = data.TryGetProperty("colno", out var colProp) ? colProp.GetInt32().ToString() : "0";
                        if (IsIgnorableEpolAuthenticationFallback(errMsg ?? ""))
                            return;
                        // Messages that start with "[Console Warn]" are logged as warnings, and
                        // everything else as errors.
                        if (errMsg?.StartsWith("[Console Warn]", StringComparison.OrdinalIgnoreCase) == true)
                            _logger.Warning($"[Telemetria - {sourceTab}] Aviso JS: {errMsg} em {file}:{line}:{col}");
                        else
                            _logger.Error($"[Telemetria - {sourceTab}] Erro JS: {errMsg} em {file}:{line}:{col}");
                    }
                }
                else if (string.Equals(msgType, "telemetria-navegacao-spa", StringComparison.OrdinalIgnoreCase))
                {
                    if (root.TryGetProperty("data", out var data))
                    {
                        var url = data.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : "";
                        _logger.Info($"[Telemetria - {sourceTab}] Navegação SPA para: {url}");
                        // The address bar follows SPA navigation only for the tab that is
                        // currently active, so a background tab does not overwrite it.
                        if (sourceTab == _activeBrowserTab)
                        {
                            Dispatcher.Invoke(() => AddressTextBox.Text = url);
                        }

                        // For the Epol tab, this only clears the reload flag and logs; no reload
                        // is done.
                        if (sourceTab == BrowserTabKind.Epol && IsEpolAuthenticatedUrl(url) && _epolHomeNeedsReloadAfterLogin)
                        {
                            _epolHomeNeedsReloadAfterLogin = false;
                            _logger.Info($"[Telemetria - Epol] Detectada transição SPA pós-autenticação. (Reload desativado para ePol2).");
                        }

                        // The completion is copied and the field cleared before TrySetResult, so a
                        // later SPA navigation finds no pending login to complete. The Microsoft
                        // email and password flags are reset at the same time.
                        if (IsEpolTab(sourceTab) && IsEpolAuthenticatedUrl(url) && _aguardandoEpolLogin)
                        {
                            _aguardandoEpolLogin = false;
                            _microsoftEmailSubmitted = false;
                            _microsoftPasswordSubmitted = false;
                            var completion = _epolLoginCompletion;
                            _epolLoginCompletion = null;
                            completion?.TrySetResult(true);
                            _logger.Success("Login no ePol confirmado por navegacao SPA na aba " + GetTabLabel(sourceTab) + ". Retomando a automacao.");
                        }
                    }
                }
                else if (string.Equals(msgType, "sync-manifestacao-epol", StringComparison.OrdinalIgnoreCase))
                {
                    // Missing or null fields become empty strings, except Acao, which defaults to
                    // "resolver_prazo".
                    var req = new SyncManifestacaoEpolRequest
                    {
                        Processo = root.TryGetProperty("processo", out var p) ? p.GetString() ?? "" : "",
                        Ipl = root.TryGetProperty("ipl", out var i) ? i.GetString() ?? "" : "",
                        TipoCasoEpol = root.TryGetProperty("tipoCasoEpol", out var t) ? t.GetString() ?? "" : "",
                        Dias = root.TryGetProperty("dias", out var d) ? d.GetString() ?? "" : "",
                        UrlDocumento = root.TryGetProperty("urlDocumento", out var u) ? u.GetString() ?? "" : "",
                        Subsecao = root.TryGetProperty("subsecao", out var s) ? s.GetString() ?? "" : "",
                        Acao = root.TryGetProperty("acao", out var a) ? a.GetString() ?? "resolver_prazo" : "resolver_prazo",
                        DocumentoPjeId = root.TryGetProperty("documentoPjeId", out var dp) ? dp.GetString() ?? "" : "",
                        MotivoClassificacao = root.TryGetProperty("motivoClassificacao", out var mc) ? mc.GetString() ?? "" : "",
                        EventoGatilho = root.TryGetProperty("eventoGatilho", out var eg) ? eg.GetString() ?? "" : "",
                        DocumentoAncoraTitulo = root.TryGetProperty("documentoAncoraTitulo", out var da) ? da.GetString() ?? "" : "",
                        EstadoEpolContexto = root.TryGetProperty("estadoEpolContexto", out var eec) ? eec.GetString() ?? "" : "",
                        DecisaoContextual = root.TryGetProperty("decisaoContextual", out var dc) ? dc.GetString() ?? "" : "",
                        JustificativaContextual = root.TryGetProperty("justificativaContextual", out var jc) ? jc.GetString() ?? "" : "",
                        ConsistenciaPjeEpol = root.TryGetProperty("consistenciaPjeEpol", out var ce) ? ce.GetString() ?? "" : ""
                    };

                    // The request is processed fire-and-forget on the thread pool, so the message
                    // handler returns at once. The page gets its answer later through
                    // window.__solvalioSyncManifestacaoEpolResolver.
                    _ = Task.Run(async () =>
                    {
                        SyncManifestacaoEpolResult result;
                        try
                        {
                            // Copying the event to a local means the null check and the call use
                            // the same delegate.
                            var handler = SyncManifestacaoEpolRequested;
                            if (handler != null)
                            {
                                // Dispatcher.InvokeAsync runs the handler on the UI thread and
                                // yields a DispatcherOperation wrapping the handler's Task. Using
                                // .Task.Unwrap() waits for that inner task and returns its result.
                                result = await Dispatcher.InvokeAsync(() => handler(req)).Task.Unwrap();
                            }
                            else
                            {
                                result = new SyncManifestacaoEpolResult 
                                { 
                                    Ok = false, 
                                    Erro = "Nenhum manipulador registrado para sincronização de dilação de prazo deferida no ePol." 
                                };
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the handler or the dispatch become a failed result,
                            // so the page still gets a reply instead of waiting forever.
                            result = new SyncManifestacaoEpolResult 
                            { 
                                Ok = false, 
                                Erro = $"Erro interno ao processar sincronização: {ex.Message}" 
                            };
                        }

                        // With camelCase naming, Ok and Erro reach the page as ok and erro. The
                        // serialized JSON is inserted as the resolver's argument, because a JSON
                        // text is also a valid JavaScript expression.
                        var resJson = JsonSerializer.Serialize(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                        
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                // The reply is sent only when the sender is a CoreWebView2. For
                                // any other sender, the result is computed but never sent back.
                                if (sender is CoreWebView2 coreWebView2)
                                {
                                    await coreWebView2.ExecuteScriptAsync($"window.__solvalioSyncManifestacaoEpolResolver({resJson});");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Erro ao enviar resposta do sync-manifestacao-epol de volta ao webview: {ex.Message}");
                            }
                        });
                    });
                }
                else if (string.Equals(msgType, "consultar-status-epol", StringComparison.OrdinalIgnoreCase))
                {
                    // This follows the same request, dispatch and reply pattern as the sync
                    // branch, but uses ConsultarStatusEpolRequested and
                    // window.__solvalioConsultarStatusEpolResolver.
                    var req = new ConsultarStatusEpolRequest
                    {
                        Processo = root.TryGetProperty("processo", out var p) ? p.GetString() ?? "" : "",
                        NumeroEpol = root.TryGetProperty("numeroEpol", out var n) ? n.GetString() ?? "" : "",
                        EpolUrl = root.TryGetProperty("epolUrl", out var u) ? u.GetString() ?? "" : "",
                        ManterEpolAtivoParaSincronizacao = 
                            root.TryGetProperty("manterEpolAtivoParaSincronizacao", out var m) && 
                            m.ValueKind == JsonValueKind.True
                    };

                    _ = Task.Run(async () =>
                    {
                        ConsultarStatusEpolResult result;
                        try
                        {
                            var handler = ConsultarStatusEpolRequested;
                            if (handler != null)
                            {
                                result = await Dispatcher.InvokeAsync(() => handler(req)).Task.Unwrap();
                            }
                            else
                            {
                                result = new ConsultarStatusEpolResult 
                                { 
                                    Ok = false, 
                                    Erro = "Nenhum manipulador registrado para consulta de status ePol." 
                                };
                            }
                        }
                        catch (Exception ex)
                        {
                            result = new ConsultarStatusEpolResult 
                            { 
                                Ok = false, 
                                Erro = $"Erro interno ao consultar status ePol: {ex.Message}" 
                            };
                        }

                        var resJson = JsonSerializer.Serialize(result, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
                        
                        await Dispatcher.InvokeAsync(async () =>
                        {
                            try
                            {
                                if (sender is CoreWebView2 coreWebView2)
                                {
                                    await coreWebView2.ExecuteScriptAsync($"window.__solvalioConsultarStatusEpolResolver({resJson});");
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error($"Erro ao enviar resposta do consultar-status-epol de volta ao webview: {ex.Message}");
                            }
                        });
                    });
                }
                else if (string.Equals(msgType, "solvalio-arquivamento-upload-cdp", StringComparison.OrdinalIgnoreCase))
                {
                    // Missing fields become empty strings. The CoreWebView2 cast yields null for
                    // other senders, and the async handler's task is not awaited.
                    string requestId = root.TryGetProperty("requestId", out var rp) ? rp.GetString() ?? "" : "";
                    string fileName = root.TryGetProperty("fileName", out var fn) ? fn.GetString() ?? "" : "";
                    _ = HandleArquivamentoUploadCdpAsync(sender as CoreWebView2, sourceTab, requestId, fileName);
                }
                else if (string.Equals(msgType, "solvalio-arquivamento-click-multiselect-cdp", StringComparison.OrdinalIgnoreCase))
                {
                    string requestId = root.TryGetProperty("requestId", out var rp) ? rp.GetString() ?? "" : "";
                    string optionText = root.TryGetProperty("optionText", out var ot) ? ot.GetString() ?? "" : "";
                    // Like the upload branch, this runs without being awaited, passing the tab,
                    // request id and option text as received.
                    _ = HandleArquivamentoMultiselectClickCdpAsync(sender as CoreWebView2, sourceTab, requestId, optionText);
                }
                else if (string.Equals(msgType, "epol-open-case-by-url", StringComparison.OrdinalIgnoreCase))
                {
                    // A non-blank url is required; the case number is optional and may be null.
                    var url = root.TryGetProperty("url", out var u) ? u.GetString() : null;
                    var number = root.TryGetProperty("caseNumber", out var n) ? n.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(url))
                        EpolCaseLinkSelected?.Invoke(url, number);
                }
                else if (string.Equals(msgType, "epol-open-case-by-number", StringComparison.OrdinalIgnoreCase))
                {
                    // Here only the case number is passed, with a null url, and only when it is
                    // not blank.
                    var number = root.TryGetProperty("caseNumber", out var n) ? n.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(number))
                        EpolCaseLinkSelected?.Invoke(null, number);
                }
            }
            catch
            {
                // Falhou ao desserializar mensagem, ignorar silenciosamente para não quebrar o WebView
            }
        }
    }
}
