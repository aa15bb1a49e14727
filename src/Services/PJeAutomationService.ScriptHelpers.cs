/*
 * Helpers that drive PJe pages through browser automation. C# builders produce self-invoking
 * JavaScript snippets. Most of them embed the shared PageHelpersJs helpers and report back through
 * done() as { status, message, logs, data }. ParseScriptResult turns whatever the browser returns
 * into a ScriptResult, LogScriptMessages copies the page-side logs to the logger, and callers
 * branch on Status. Files reach upload inputs through DevTools DOM.setFileInputFiles, with an
 * optional fallback that drives the native Windows file dialog by keystrokes. Several scripts are
 * steps of one flow: the finalize-consulta script expects the paste that follows the prepare
 * script, and the cadastro scripts expect the tabs that appear only after Incluir.
 */
using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed partial class PJeAutomationService
{
    /// <summary>
    /// The { status, message, logs, data } contract of the page scripts. Data is a cloned
    /// element (Undefined when the script sent none).
    /// </summary>
    private sealed record ScriptResult(string? Status, string? Message, IReadOnlyList<string> Logs, JsonElement Data);

    /// <summary>
    /// Reads a script result that arrives as an object or as a JSON string holding the object
    /// (scripts that end with JSON.stringify). Anything else becomes an 'error' carrying the raw
    /// text, and an empty result becomes 'unknown'.
    /// </summary>
    private static ScriptResult ParseScriptResult(string? raw)
    {
        // Normalizing first means a string-wrapped object, an empty reply and a plain object all
        // reach the parser in the same form; an empty or blank reply arrives here as the literal
        // "null".
        var json = NormalizeScriptStringResult(raw);
        // Malformed text makes JsonDocument.Parse throw JsonException, which is swallowed so that
        // the text falls through to the 'error' result below instead of escaping to the caller.
        try
        {
            // The document holds pooled buffers and is disposed at the end of the method, so
            // anything kept from it must be cloned first (see data below).
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The JSON null produced by NormalizeScriptStringResult for empty input, or sent by a
            // script that returned null, becomes 'unknown' with empty logs and an Undefined Data.
            if (root.ValueKind == JsonValueKind.Null)
                return new ScriptResult("unknown", "O script não retornou resultado.", [], default);
            // Only an object root is read as the contract; arrays, numbers, booleans and bare
            // strings skip this branch and become 'error'. For example, a reply of true stays
            // "true" after normalizing, parses as a boolean and ends as ("error", "true").
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Reads a property only when it is a JSON string; a missing field or a non-string
                // value such as "status": 1 gives null, which GetResultMessage later reports as
                // status 'unknown'.
                string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                // String log entries are kept as text and other entries keep their raw JSON, so a
                // log item 5 becomes "5" and {"a":1} stays {"a":1}. A missing or non-array "logs"
                // gives an empty list.
                var logs = root.TryGetProperty("logs", out var logsElement) && logsElement.ValueKind == JsonValueKind.Array
                    ? logsElement.EnumerateArray().Select(line => line.ValueKind == JsonValueKind.String ? line.GetString()! : line.GetRawText()).ToList()
                    : [];
                // Clone() detaches the data element from the document disposed at the end of the
                // using; without it, reading Data after this method returns would throw
                // ObjectDisposedException. A script whose done() got no data serializes without
                // the property, so Data stays default (Undefined).
                return new ScriptResult(Text("status"), Text("message"), logs, root.TryGetProperty("data", out var data) ? data.Clone() : default);
            }
        }
        catch (JsonException)
        {
        }

        // Reached on a parse failure and on any non-object, non-null root. The message is the
        // normalized text, not the raw reply, so a reply of "\"Erro X\"" ends as ("error", "Erro
        // X").
        return new ScriptResult("error", json, [], default);
    }

    /// <summary>
    /// Unwraps a JSON string literal ("\"{...}\"" becomes "{...}"); blank input and a blank
    /// inner string give "null". Any other text is returned trimmed.
    /// </summary>
    private static string NormalizeScriptStringResult(string? raw)
    {
        // A null raw reply becomes null here and is treated like blank text.
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return "null";
        // Only text starting with a double quote is taken as a JSON string literal; objects,
        // arrays and plain text pass through trimmed.
        if (!trimmed.StartsWith('"'))
            return trimmed;

        // Only one level of quoting is removed; the unwrapped text goes to the parser as it is.
        try
        {
            // For a reply like "\"{\\\"status\\\":\\\"success\\\"}\"" this yields
            // {"status":"success"}, which ParseScriptResult then reads as an object.
            var inner = JsonSerializer.Deserialize<string>(trimmed)?.Trim();
            // An inner string that is empty or all spaces gives "null", so ParseScriptResult
            // reports it as 'unknown' rather than 'error'.
            return string.IsNullOrEmpty(inner) ? "null" : inner;
        }
        catch (JsonException)
        {
            // A quote-led text that is not a valid JSON string, such as an unterminated "abc, is
            // returned trimmed and later becomes an 'error' carrying that text.
            return trimmed;
        }
    }

    /// <summary>
    /// Prefers the script's own message; with a null or blank Message and a null Status the text is
    /// "Script do PJe retornou status 'unknown'.".
    /// </summary>
    private static string GetResultMessage(ScriptResult result) =>
        string.IsNullOrWhiteSpace(result.Message)
            ? $"Script do PJe retornou status '{result.Status ?? "unknown"}'."
            : result.Message;

    /// <summary>
    /// Forwards the page-side log lines at Info level whatever the status was; an empty Logs list
    /// logs nothing.
    /// </summary>
    private void LogScriptMessages(ScriptResult result)
    {
        foreach (var line in result.Logs)
            _logger.Info(line);
    }

    /// <summary>
    /// Math.Max clamps a negative setting to 0, because Task.Delay throws for negatives other than
    /// -1 and would wait forever on -1. Cancellation ends the delay with a TaskCanceledException.
    /// </summary>
    private Task DelayForFrontendAsync(CancellationToken cancellationToken) =>
        Task.Delay(Math.Max(0, _settings.ActionDelayMilliseconds), cancellationToken);

    /// <summary>
    /// Escapes a value for a JavaScript string literal in single or double quotes, without the
    /// quotes ("'" and '"' become \u0027 and \u0022).
    /// </summary>
    private static string JsString(string? value) => JsonSerializer.Serialize(value ?? "")[1..^1];

    /// <summary>"IPL" + "2026.1234567" gives "IPL 2026.1234567", the name/alcunha of the passive party.</summary>
    private static string FormatEpolForPje(string epolType, string epolNumber) =>
        $"{(epolType ?? "").Trim().ToUpperInvariant()} {(epolNumber ?? "").Trim()}".Trim();

    /// <summary>
    /// Keeps only the scheme and authority (host plus any non-default port) of the configured
    /// first-grade URL and appends the fixed cadastro path; any path or query of the setting is
    /// dropped.
    /// </summary>
    private string BuildCadastroProcessoUrl()
    {
        // The Uri constructor throws UriFormatException when the normalized setting is not an
        // absolute URI.
        var baseUri = new Uri(ChromeCdpAutomationService.NormalizeUrl(_settings.PjeFirstGradeUrl));
        return $"{baseUri.Scheme}://{baseUri.Authority}/pje/Processo/cadastrar.seam";
    }

    /// <summary>
    /// Puts the file into the last file input matching the selector (any same-origin frame)
    /// through DevTools DOM.setFileInputFiles. When that fails and allowNativeFallback is set,
    /// the input is clicked and the Windows "Abrir" dialog is driven instead.
    /// </summary>
    internal static async Task<bool> SetFileInputFilesCdpAsync(
        IBrowserAutomationService browserAutomation,
        string selector,
        string filePath,
        Logger logger,
        bool allowNativeFallback)
    {
        // The $$ raw string keeps single braces as JavaScript and makes {{...}} the C#
        // interpolation. The selector is escaped by JsString for the double-quoted literal. The
        // script walks the top document and every nested frame it can reach; cross-origin frames
        // throw or give null and are skipped, and the found list stops a document from being
        // visited twice. Of the connected matches it returns the last in document-then-frame
        // order, or null when nothing matches.
        var findInput = $$"""
            (() => {
                const found = [];
                const collect = (doc) => {
                    if (!doc || found.includes(doc)) return;
                    found.push(doc);
                    for (const frame of doc.querySelectorAll('iframe, frame')) {
                        try { collect(frame.contentDocument || frame.contentWindow?.document); } catch { }
                    }
                };
                collect(document);
                return found.flatMap(doc => [...doc.querySelectorAll("{{JsString(selector)}}")]).filter(input => input.isConnected).at(-1) || null;
            })()
            """;
        // Any DevTools or JSON failure in the CDP path is logged as a warning and falls through to
        // the optional native fallback instead of throwing.
        try
        {
            // Runtime.evaluate without returnByValue answers with a remote object reference; a DOM
            // element comes back with an objectId and a JavaScript null without one.
            var evaluation = await browserAutomation.CallDevToolsAsync("Runtime.evaluate", JsonSerializer.Serialize(new { expression = findInput }));
            using var document = JsonDocument.Parse(evaluation);
            // The presence of objectId is the "input found" test, so a null result from the script
            // goes to the not-found warning.
            if (document.RootElement.TryGetProperty("result", out var remote) && remote.TryGetProperty("objectId", out var objectId))
            {
                // DOM.setFileInputFiles assigns the single path to the referenced input without
                // opening any file chooser.
                await browserAutomation.CallDevToolsAsync("DOM.setFileInputFiles", JsonSerializer.Serialize(new { files = new[] { filePath }, objectId = objectId.GetString() }));
                logger.Info($"[CDP Upload] Arquivo {Path.GetFileName(filePath)} definido em {selector}.");
                return true;
            }

            logger.Warning($"[CDP Upload] Campo de arquivo não encontrado: {selector}");
        }
        catch (Exception ex)
        {
            logger.Warning($"[CDP Upload] Falha ao definir o arquivo via CDP: {ex.Message}");
        }

        // Without allowNativeFallback the method returns false before running any script.
        // Otherwise the same finder expression runs again, the input is clicked, and the boolean
        // result is compared with the exact text "true"; any other reply, including no input
        // found, gives false.
        if (!allowNativeFallback
            || await browserAutomation.ExecuteScriptAsync($"(() => {{ const input = {findInput}; input?.click(); return !!input; }})()") != "true")
            return false;

        // The await sits outside the try, so a dialog that never opens throws
        // InvalidOperationException to the caller. CancellationToken.None means the dialog steps
        // cannot be cancelled from here.
        await UploadFileThroughWindowsDialogAsync(filePath, CancellationToken.None);
        // True only means the path was pasted and Enter sent; the upload itself is not checked
        // here.
        return true;
    }

    /// <summary>
    /// Waits up to 15 s for the native file dialog, brings it to the front, pastes the path and
    /// presses Enter with keybd_event.
    /// </summary>
    private static async Task UploadFileThroughWindowsDialogAsync(string filePath, CancellationToken cancellationToken)
    {
        // nint.Zero is the "no window yet" marker that both the polling loop and the later check
        // test.
        var dialog = nint.Zero;
        // At most 60 polls of 250 ms each, about 15 s in total, stopping early once a window
        // handle is found.
        for (var attempt = 0; attempt < 60 && dialog == nint.Zero; attempt++)
        {
            // The delay comes before each lookup, so the first check happens about 250 ms after
            // the click; cancellation here throws TaskCanceledException.
            await Task.Delay(250, cancellationToken);
            // The lookup matches by window class only (null title), so the first top-level window
            // of that class counts as the dialog.
            dialog = FindWindow("#32770", null);
        }

        // All 60 polls came back empty.
        if (dialog == nint.Zero)
            throw new InvalidOperationException("A janela de seleção de arquivo do Windows não foi aberta.");

        // The keystrokes below go to whichever window has focus, so the dialog is brought forward
        // first.
        SetForegroundWindow(dialog);
        // The path is pasted from the clipboard as one Ctrl+V instead of being typed key by key.
        await SetClipboardTextAsync(filePath);
        // A pause between setting the clipboard and the paste keystrokes.
        await Task.Delay(300, cancellationToken);
        // Ctrl down, V down, V up, Ctrl up: the four events form one Ctrl+V into the dialog's
        // focused file-name box.
        keybd_event(VirtualKeyControl, 0, 0, 0);
        keybd_event(VirtualKeyV, 0, 0, 0);
        keybd_event(VirtualKeyV, 0, KeyEventKeyUp, 0);
        keybd_event(VirtualKeyControl, 0, KeyEventKeyUp, 0);
        // The Enter that confirms the path is sent only after this pause.
        await Task.Delay(300, cancellationToken);
        keybd_event(VirtualKeyEnter, 0, 0, 0);
        keybd_event(VirtualKeyEnter, 0, KeyEventKeyUp, 0);
        // The final second after Enter is waited out before returning; nothing verifies that the
        // dialog closed.
        await Task.Delay(1000, cancellationToken);
    }

    /// <summary>
    /// Waits for an attachment file input, ignoring the main-document input whose id contains
    /// 'uploadDocumentoPrincipal'. The page helper first() searches every reachable frame, and
    /// waitFor polls it every 250 ms for up to 30000 ms.
    /// </summary>
    private async Task<bool> WaitForDropzoneInputAsync(CancellationToken cancellationToken)
    {
        // WaitAsync only stops the C# side from waiting when the token is cancelled; the promise
        // already started in the page is not stopped by it.
        var result = await _browserAutomation!.ExecuteScriptAwaitingPromiseAsync($$"""
            (async () => {
                {{PageHelpersJs}}
                const input = await waitFor(() => first("input[type='file']:not([id*='uploadDocumentoPrincipal'])"), 30000);
                return input ? done('success', 'Campo de anexos disponível.') : done('not_found', 'Campo de anexos não encontrado.');
            })();
            """).WaitAsync(cancellationToken);
        // done() in the page builds the { status, message, logs } object that ParseScriptResult
        // expects.
        var script = ParseScriptResult(result);
        LogScriptMessages(script);
        // 'not_found', 'unknown' and 'error' all give false; unlike the attachment wait, no
        // warning is logged here.
        return script.Status == "success";
    }

    /// <summary>
    /// Waits until the main document's file name shows on the page (the upload component lists
    /// it once the server accepted the file).
    /// </summary>
    private async Task<bool> AguardarUploadConcluirAsync(string fileName, int timeoutSeconds, CancellationToken cancellationToken)
    {
        // The file name is lowercased in the page and searched as a substring of every reachable
        // document's body text, so the match ignores case. timeoutSeconds is turned into
        // milliseconds for waitFor; 60 gives 60000 ms of 250 ms polls.
        var result = await _browserAutomation!.ExecuteScriptAwaitingPromiseAsync($$"""
            (async () => {
                {{PageHelpersJs}}
                const fileName = '{{JsString(fileName)}}'.toLowerCase();
                const shown = await waitFor(() => allDocuments().some(doc => String(doc.body?.innerText || '').toLowerCase().includes(fileName)), {{timeoutSeconds * 1000}});
                return shown ? done('success', `Upload concluído: ${fileName}.`) : done('timeout', `Upload não concluído: ${fileName}.`);
            })();
            """).WaitAsync(cancellationToken);
        // A 'timeout' status or an unreadable reply both end as false.
        var script = ParseScriptResult(result);
        LogScriptMessages(script);
        return script.Status == "success";
    }

    /// <summary>
    /// Waits up to 2 minutes for attachment row idx's dropzone preview to show success (same
    /// check as the end of AdicionarAnexoCompletoLocalAsync); a dz-error preview fails at once.
    /// </summary>
    private async Task<bool> AguardarUploadAnexoConcluirAsync(int annexIndex, CancellationToken cancellationToken)
    {
        // idx is zero-based while the page messages show idx + 1. byId looks a name up by id and
        // then by name attribute in every frame. elementoVisivel is defined here because
        // StatusPreviewAnexoJs calls it for the success mark. The preview is looked for as
        // repeatAnexos:{idx}:preview, then as the idx-th matching repeatAnexos preview, then as
        // the idx-th dz-preview. waitFor keeps polling while the status is null, for up to 120000
        // ms. An 'erro|' reply stops the wait at once, and slice(5) removes that five-character
        // prefix, leaving the page's error text.
        var result = await _browserAutomation!.ExecuteScriptAwaitingPromiseAsync($$"""
            (async () => {
                {{PageHelpersJs}}
                const idx = {{annexIndex}};
                const byId = (id) => allDocuments()
                    .map(doc => doc.getElementById(id) || doc.getElementsByName(id)[0] || null)
                    .find(Boolean) || null;
                const elementoVisivel = (el) => {
                    const rect = el.getBoundingClientRect();
                    const style = el.ownerDocument.defaultView?.getComputedStyle(el);
                    return rect.width > 0 && rect.height > 0 && style?.visibility !== 'hidden' && style?.display !== 'none';
                };
                {{StatusPreviewAnexoJs}}
                const previewOk = await waitFor(statusPreviewAnexo, 120000);
                if (!previewOk) return done('timeout', `Upload do anexo ${idx + 1} não concluiu.`);
                if (previewOk.startsWith('erro|')) return done('error', previewOk.slice(5));
                return done('success', `Upload do anexo ${idx + 1} concluído.`);
            })();
            """).WaitAsync(cancellationToken);
        var script = ParseScriptResult(result);
        LogScriptMessages(script);
        // Only failures are logged as warnings, using the script message or the generic status
        // text from GetResultMessage.
        if (script.Status != "success")
            _logger.Warning(GetResultMessage(script));
        return script.Status == "success";
    }

    /// <summary>
    /// Delegates the classification of attachment row annexIndex and turns the returned (ok, error)
    /// pair into a caller-facing message.
    /// </summary>
    private async Task<(bool Success, string Message)> PreencherDetalhesAnexoAsync(int annexIndex, string tipoDocumento, string descricao, CancellationToken cancellationToken)
    {
        var (ok, error) = await AdicionarAnexoCompletoLocalAsync(tipoDocumento, descricao, annexIndex).WaitAsync(cancellationToken);
        // annexIndex 0 gives "Anexo 1 classificado." on success; a failure with a null error falls
        // back to "Falha ao classificar o anexo 1.".
        return (ok, ok ? $"Anexo {annexIndex + 1} classificado." : error ?? $"Falha ao classificar o anexo {annexIndex + 1}.");
    }

    /// <summary>Success or error state of attachment row idx's upload preview (null while pending).</summary>
    private const string StatusPreviewAnexoJs = """
        const statusPreviewAnexo = () => {
            const preview = byId(`repeatAnexos:${idx}:preview`) ||
                queryAll('[id^="repeatAnexos:"][id$=":preview"]')[idx] ||
                queryAll('.dropzone-previews .dz-preview, .dz-preview')[idx] ||
                null;
            if (!preview) return null;
            if (preview.classList.contains('dz-error')) {
                const msg = preview.querySelector('.dz-error-message')?.innerText || 'Erro no upload do anexo';
                return `erro|${msg}`;
            }

            const mark = preview.querySelector('.dz-success-mark');
            if (preview.classList.contains('dz-success') && (!mark || elementoVisivel(mark))) {
                return 'sucesso';
            }
            return null;
        };
        """;

    /// <summary>
    /// The house helpers of the PJe scripts (logs, done, frame-aware lookup, waitFor, waitAjax,
    /// click, executeHandler, estaEmLoginPje), for scripts written as
    /// (async () => { PageHelpersJs ... })().
    /// </summary>
    private const string PageHelpersJs = """
        const logs = [];
                const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
                const done = (status, message, data) => ({ status, message, logs, data });
                const allDocuments = () => {
                    const found = [];
                    const collect = (doc) => {
                        if (!doc || found.includes(doc)) return;
                        found.push(doc);
                        for (const frame of doc.querySelectorAll('iframe, frame')) {
                            try {
                                collect(frame.contentDocument || frame.contentWindow?.document);
                            } catch { }
                        }
                    };
                    collect(document);
                    return found;
                };
                const queryAll = (selector) => allDocuments().flatMap(doc => [...doc.querySelectorAll(selector)]);
                const first = (selector) => queryAll(selector)[0] || null;
                const waitFor = async (resolver, timeoutMs) => {
                    const startedAt = Date.now();
                    while (Date.now() - startedAt < timeoutMs) {
                        const found = resolver();
                        if (found) return found;
                        await sleep(250);
                    }
                    return null;
                };
                const waitAjax = async (timeoutMs = 15000) => {
                    const started = Date.now();
                    await sleep(200);
                    while (Date.now() - started < timeoutMs) {
                        let isExecuting = false;
                        if (typeof A4J !== 'undefined' && A4J.AJAX) {
                            try {
                                if (typeof A4J.AJAX.isExecuting === 'function') {
                                    isExecuting = A4J.AJAX.isExecuting();
                                } else if (A4J.AJAX.Queue && typeof A4J.AJAX.Queue.isQueueEmpty === 'function') {
                                    isExecuting = !A4J.AJAX.Queue.isQueueEmpty();
                                }
                            } catch (e) {}
                        }
                        if (!isExecuting && typeof jQuery !== 'undefined' && jQuery.active > 0) {
                            isExecuting = true;
                        }
                        const hasSpinner = [...document.querySelectorAll('.ajax-status, #statusArea, [id$="status.start"], .spinner, .loading')].some(el => {
                            return el && (el.offsetParent !== null || (el.offsetWidth > 0 && el.offsetHeight > 0));
                        });
                        if (!isExecuting && !hasSpinner) {
                            await sleep(200);
                            return true;
                        }
                        await sleep(150);
                    }
                    return false;
                };
                const click = (element) => {
                    element.scrollIntoView({ block: 'center', inline: 'nearest' });
                    element.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
                    element.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
                    element.click();
                };
                const executeHandler = (element, attributeName, eventType) => {
                    const handler = element.getAttribute(attributeName);
                    if (!handler) return false;

                    const fn = new Function('event', handler.replace('showLoading();', '').replace('return false;', ''));
                    fn.call(element, { type: eventType, target: element });
                    return true;
                };
                const normalizar = (texto) => String(texto || '')
                    .replace(/\u00a0/g, ' ')
                    .replace(/\s+/g, ' ')
                    .trim()
                    .toLowerCase()
                    .normalize('NFD')
                    .replace(/[\u0300-\u036f]/g, '');
                const estaEmLoginPje = () =>
                    /sso\.cloud\.pje\.jus\.br|openid-connect|login-actions|\/login\.seam|autenticar/i.test(location.href) ||
                    /certificado digital|formas de acesso|cpf\/cnpj[\s\S]*senha|senha[\s\S]*cpf\/cnpj/.test(normalizar(document.body?.innerText));
        """;

    /// <summary>
    /// Label-driven helpers of the cadastro scripts: the field of a label ("Classe judicial") and
    /// picking a select option by its text (exact, then contained), firing the RichFaces onchange.
    /// </summary>
    private const string CampoPorRotuloJs = """
        const campoPorRotulo = (rotulo, seletor) => {
                    const alvo = normalizar(rotulo);
                    for (const label of queryAll('label')) {
                        if (!normalizar(label.innerText || label.textContent).replace(/[*:]/g, '').trim().startsWith(alvo)) continue;
                        const porFor = label.htmlFor ? label.ownerDocument.getElementById(label.htmlFor) : null;
                        if (porFor?.matches(seletor)) return porFor;
                        const campo = (label.closest('.propertyView, .form-group, tr') || label.parentElement?.parentElement)?.querySelector(seletor);
                        if (campo) return campo;
                    }
                    return null;
                };
                const selecionarOpcao = async (rotulo, texto) => {
                    const alvo = normalizar(texto);
                    const achado = await waitFor(() => {
                        for (const select of [campoPorRotulo(rotulo, 'select'), ...queryAll('select')].filter(Boolean)) {
                            const opcoes = [...select.options];
                            const option = opcoes.find(item => normalizar(item.text) === alvo) || opcoes.find(item => normalizar(item.text).includes(alvo));
                            if (option) return { select, option };
                        }
                        return null;
                    }, 20000);
                    if (!achado) return false;
                    achado.select.removeAttribute('tabindex');
                    achado.select.removeAttribute('aria-hidden');
                    achado.select.value = achado.option.value;
                    if (!executeHandler(achado.select, 'onchange', 'change')) {
                        achado.select.dispatchEvent(new Event('change', { bubbles: true }));
                    }
                    logs.push(`${rotulo} selecionado: ${achado.option.text.trim()}.`);
                    await waitAjax();
                    return true;
                };
                const abrirAba = async (texto) => {
                    const aba = await waitFor(() => queryAll('td[id$="_lbl"]').find(td => normalizar(td.innerText).startsWith(texto)), 30000);
                    if (!aba) return false;
                    click(aba);
                    logs.push(`Aba ${aba.innerText.trim()} aberta.`);
                    await waitAjax();
                    return true;
                };
        """;

    /// <summary>'success' when the page open now is the detail of this process, 'login_required' on the PJe login.</summary>
    private static string BuildVerifyProcessoJaAbertoScript(string processNumber) => $$"""
        (async () => {
            {{PageHelpersJs}}
            const processNumber = '{{JsString(processNumber)}}';
            if (estaEmLoginPje()) return done('login_required', 'Faça login no PJe antes de consultar o processo.');
            const paginaProcesso = allDocuments().some(doc =>
                /\/Processo\/ConsultaProcesso\/Detalhe\/|listProcessoCompleto|listAutosDigitais/i.test(doc.location?.href || '') &&
                String(doc.body?.innerText || '').includes(processNumber));
            return paginaProcesso
                ? done('success', `Processo ${processNumber} já está aberto no PJe.`)
                : done('not_open', `Processo ${processNumber} ainda não está aberto.`);
        })();
        """;

    /// <summary>
    /// Opens Consulta Processos (menu link, unless the form is already there) and focuses the
    /// first number field, emptied, for the Ctrl+V that follows.
    /// </summary>
    private static string BuildPrepareConsultaScript() => $$"""
        (async () => {
            {{PageHelpersJs}}
            if (estaEmLoginPje()) return done('login_required', 'Faça login no PJe antes de consultar o processo.');
            const campoNumero = () => first('input[id*="numeroProcesso"][id*="numeroSequencial"]');
            const menuConsulta = () => queryAll('a').find(a => /ConsultaProcesso\/listView\.seam/i.test(a.getAttribute('href') || '') ||
                /^consultar? processos?$/.test(normalizar(a.innerText || a.textContent)));
            const inicio = await waitFor(() => campoNumero() || menuConsulta(), 30000);
            if (!inicio) return done('not_found', 'Menu Consulta Processos não encontrado no PJe.');
            if (!campoNumero()) {
                click(inicio);
                logs.push('Menu Consulta Processos acionado.');
            }
            const campo = await waitFor(campoNumero, 30000);
            if (!campo) return done('not_found', 'Campo do número do processo não encontrado na Consulta Processos.');
            for (const parte of queryAll('input[id*="numeroProcesso"]')) parte.value = '';
            campo.focus();
            campo.click();
            return done('ready_to_paste', 'Consulta Processos aberta; campo do número pronto para colar.');
        })();
        """;

    /// <summary>
    /// After the paste: checks the split number fields (filling them from the number when the
    /// paste did not), presses Pesquisar and opens the result row of the process.
    /// </summary>
    private static string BuildFinalizeConsultaScript(string processNumber) => $$"""
        (async () => {
            {{PageHelpersJs}}
            const processNumber = '{{JsString(processNumber)}}';
            if (estaEmLoginPje()) return done('login_required', 'Faça login no PJe antes de consultar o processo.');
            const digitos = processNumber.replace(/\D/g, '');
            const partes = queryAll('input[id*="numeroProcesso"]').filter(input => input.type !== 'hidden' && input.maxLength > 0);
            if (partes.length === 0) return done('not_found', 'Campos do número do processo não encontrados.');
            if (partes.map(input => input.value).join('').replace(/\D/g, '') !== digitos) {
                let posicao = 0;
                for (const parte of partes) {
                    parte.value = digitos.substr(posicao, parte.maxLength);
                    posicao += parte.maxLength;
                    parte.dispatchEvent(new Event('change', { bubbles: true }));
                }
                logs.push('Número do processo distribuído nos campos pelo script.');
            }
            const pesquisar = first('input[id$="searchProcessos"]') || queryAll('input[type="button"], input[type="submit"], button')
                .find(el => normalizar(el.value || el.innerText) === 'pesquisar');
            if (!pesquisar) return done('not_found', 'Botão Pesquisar não encontrado.');
            if (!executeHandler(pesquisar, 'onclick', 'click')) click(pesquisar);
            logs.push('Pesquisar acionado.');
            await waitAjax();
            const link = await waitFor(() => queryAll('table tbody tr a').find(a => String(a.innerText || a.title || '').includes(processNumber)), 30000);
            if (!link) return done('not_found', `Processo ${processNumber} não encontrado na Consulta Processos.`);
            click(link);
            return done('success', `Processo ${processNumber} aberto no PJe.`);
        })();
        """;

    /// <summary>Schedules the navigation and returns before the page unloads.</summary>
    private static string BuildStartCadastroNavigationScript(string url) => $$"""
        (() => {
            const url = '{{JsString(url)}}';
            setTimeout(() => { location.href = url; }, 50);
            return { status: 'success', message: 'Abrindo Novo Processo no PJe.', logs: [`Navegando para ${url}.`] };
        })();
        """;

    /// <summary>
    /// Polls for up to 30 s, testing for the login page first on each poll so that a redirect to
    /// login wins. The page counts as ready only when the URL contains Processo/cadastrar.seam,
    /// document.readyState is complete and at least one select exists in any frame. waitAjax then
    /// waits 200 ms and loops until no A4J request is running, jQuery.active is 0 and no spinner in
    /// the top document is visible. It gives up after its default 15 s, and that result does not
    /// change the success returned.
    /// </summary>
    private static string BuildVerifyCadastroNavigationScript() => $$"""
        (async () => {
            {{PageHelpersJs}}
            const estado = await waitFor(() => {
                if (estaEmLoginPje()) return 'login';
                return /Processo\/cadastrar\.seam/i.test(location.href) && document.readyState === 'complete' && first('select') ? 'pronto' : null;
            }, 30000);
            if (estado === 'login') return done('login_required', 'Faça login no PJe para cadastrar o processo.');
            if (!estado) return done('not_found', 'Tela de cadastro de Novo Processo não carregou no PJe.');
            await waitAjax();
            return done('success', 'Tela de Novo Processo aberta no PJe.');
        })();
        """;

    /// <summary>Dados Iniciais: Matéria, Jurisdição, Classe judicial (in that order, each reloading the next) and the reference process.</summary>
    private static string BuildSelectCadastroDadosIniciaisScript(CadastroRequest request) => $$"""
        (async () => {
            {{PageHelpersJs}}
            {{CampoPorRotuloJs}}
            const campos = [
                ['Matéria', '{{JsString(request.Matter)}}'],
                ['Jurisdição', '{{JsString(request.Jurisdiction)}}'],
                ['Classe judicial', '{{JsString(request.JudicialClass)}}']
            ];
            for (const [rotulo, valor] of campos) {
                if (valor.trim() && !await selecionarOpcao(rotulo, valor)) {
                    return done('not_found', `Opção "${valor}" não encontrada em ${rotulo}.`);
                }
            }
            const referencia = '{{JsString(request.ReferenceProcessNumber)}}';
            if (referencia.trim()) {
                const campo = campoPorRotulo('Processo de referência', 'input[type="text"]');
                if (!campo) return done('not_found', 'Campo Processo de referência não encontrado.');
                campo.value = referencia;
                campo.dispatchEvent(new Event('input', { bubbles: true }));
                campo.dispatchEvent(new Event('change', { bubbles: true }));
                logs.push(`Processo de referência preenchido: ${referencia}.`);
            }
            return done('success', 'Dados iniciais selecionados.');
        })();
        """;

    /// <summary>
    /// Waits up to 15 s for an enabled button whose normalized label is exactly 'incluir'.
    /// executeHandler runs the inline onclick text as a new function, with the first
    /// 'showLoading();' and the first 'return false;' removed; when there is no such attribute, a
    /// synthetic mousedown/mouseup/click is sent instead. waitAjax gets 30 s here. Success is
    /// reported only when a tab label cell (id ending in _lbl) starting with 'assuntos' appears
    /// within 30 s, because those tabs show only after the process was included.
    /// </summary>
    private static string BuildClickIncluirProcessoScript() => $$"""
        (async () => {
            {{PageHelpersJs}}
            const incluir = await waitFor(() => queryAll('input[type="button"], input[type="submit"], button')
                .find(el => normalizar(el.value || el.innerText) === 'incluir' && !el.disabled), 15000);
            if (!incluir) return done('not_found', 'Botão Incluir não encontrado nos Dados Iniciais.');
            if (!executeHandler(incluir, 'onclick', 'click')) click(incluir);
            logs.push('Incluir acionado.');
            await waitAjax(30000);
            const abaAssuntos = await waitFor(() => queryAll('td[id$="_lbl"]').find(td => normalizar(td.innerText).startsWith('assuntos')), 30000);
            return abaAssuntos
                ? done('success', 'Processo incluído; abas do cadastro liberadas.')
                : done('not_found', 'Após Incluir, a aba Assuntos não apareceu.');
        })();
        """;

    /// <summary>
    /// Assuntos: searches the subject ("A | B | C (código)") by its code, else by its last
    /// level, and adds the matching row.
    /// </summary>
    private static string BuildSelectCadastroAssuntoScript(string subject) => $$"""
        (async () => {
            {{PageHelpersJs}}
            {{CampoPorRotuloJs}}
            const subject = '{{JsString(subject)}}';
            const codigo = (subject.match(/\((\d+)\)\s*$/) || [])[1] || '';
            const nome = subject.split('|').pop().replace(/\(\d+\)\s*$/, '').trim();
            if (!await abrirAba('assuntos')) return done('not_found', 'Aba Assuntos não encontrada.');
            const campo = await waitFor(() => codigo ? campoPorRotulo('Código', 'input[type="text"]') : campoPorRotulo('Assunto', 'input[type="text"]'), 30000);
            if (!campo) return done('not_found', 'Campo de pesquisa de assunto não encontrado.');
            campo.value = codigo || nome;
            campo.dispatchEvent(new Event('change', { bubbles: true }));
            const pesquisar = queryAll('input[type="button"], input[type="submit"], button').find(el => normalizar(el.value || el.innerText) === 'pesquisar');
            if (!pesquisar) return done('not_found', 'Botão Pesquisar de assuntos não encontrado.');
            if (!executeHandler(pesquisar, 'onclick', 'click')) click(pesquisar);
            await waitAjax();
            const linha = await waitFor(() => queryAll('table tbody tr').find(tr => tr.querySelector('a') &&
                (codigo ? tr.innerText.includes(codigo) : normalizar(tr.innerText).includes(normalizar(nome)))), 30000);
            if (!linha) return done('not_found', `Assunto não encontrado na pesquisa: ${subject}.`);
            const adicionar = linha.querySelector('a');
            if (!executeHandler(adicionar, 'onclick', 'click')) click(adicionar);
            await waitAjax();
            return done('success', `Assunto adicionado: ${nome}${codigo ? ` (${codigo})` : ''}.`);
        })();
        """;

    /// <summary>Partes: opens the Polo Ativo modal and binds the party the PJe fills in for the signed-in user.</summary>
    private static string BuildAbrirModalPoloAtivoScript() => $$"""
        (async () => {
            {{PageHelpersJs}}
            {{CampoPorRotuloJs}}
            if (!await abrirAba('partes')) return done('not_found', 'Aba Partes não encontrada.');
            const addActiveButton = await waitFor(() => first('span#addParteA'), 30000);
            if (!addActiveButton) return done('not_found', 'Não encontrei o botão Adicionar parte no Polo Ativo.');
            click(addActiveButton);
            logs.push('Botão Adicionar parte do Polo Ativo acionado.');
            await waitAjax();
            const bindButton = await waitFor(() => first('input[id*="btnInserirParteProcesso"]'), 30000);
            if (!bindButton) return done('not_found', 'Botão Vincular parte ao processo do Polo Ativo não encontrado.');
            if (!executeHandler(bindButton, 'onclick', 'click')) click(bindButton);
            await waitAjax();
            return done('success', 'Polo Ativo vinculado.');
        })();
        """;
}
