/*
 * Each public step builds a JavaScript page script, runs it in the current browser tab and turns
 * the script's result into a typed result record. Most steps go through ExecutarPassoAsync; the
 * ePol andamento, the term builder and the movements call the browser directly. EmScript wraps
 * every script with the shared helpers, so a script reports through done(status, message, data)
 * and an error it throws becomes an 'error' result. Results read the data object only through
 * LerTexto and LerFlag, so a missing or mistyped field becomes null or false.
 * CapturarDadosCasoEpolAsync sets CurrentEpolCaseInfo and the expected number, which the saída
 * movement and the movement log read later.
 */
using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// Steps after Protocolar (protocol data, receipt, ePol andamento, termo de remessa), the ePol case
/// reads, movements and task, and the PJe document operations of an existing process.
/// </summary>
public sealed partial class PJeAutomationService
{
    public async Task<PjeProtocoloResult> ExtrairDadosProtocoloPjeAsync(CancellationToken cancellationToken)
    {
        // The timeout setting is clamped to 5–180 seconds and then turned into milliseconds by the
        // script. For example, a setting of 0 becomes 5 s (5000 ms), 600 becomes 180 s and 40
        // stays 40 s (40000 ms).
        var script = await ExecutarPassoAsync(
            BuildExtrairDadosProtocoloPjeScript(Math.Clamp(_settings.PjeProtocolTimeoutSeconds, 5, 180)),
            cancellationToken);
        // A not_found or error status gives a failed result that carries the script's message and
        // no process data.
        if (script.Status != "success")
        {
            _logger.Warning(GetResultMessage(script));
            return new PjeProtocoloResult(false, GetResultMessage(script), null, null, null);
        }

        // Keeps the label/value pairs the script read from table rows as a raw dictionary. The
        // script puts only strings in dados, and a JSON null value is stored as an empty string.
        var dadosBrutos = script.Data.ValueKind == JsonValueKind.Object && script.Data.TryGetProperty("dados", out var dados) && dados.ValueKind == JsonValueKind.Object
            ? dados.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "")
            : null;
        _logger.Success(GetResultMessage(script));
        // Empty strings from the page reach the result as null through LerTexto.
        return new PjeProtocoloResult(
            true,
            null,
            LerTexto(script.Data, "numeroProcesso"),
            LerTexto(script.Data, "jurisdicao"),
            LerTexto(script.Data, "orgaoJulgador"),
            dadosBrutos,
            NumeroRepresentacao: LerTexto(script.Data, "numeroRepresentacao"));
    }

    public async Task<FecharTelaProtocoloPjeResult> FecharTelaProtocoloPjeAsync(CancellationToken cancellationToken)
    {
        // The script answers before its deferred click or window.close takes effect, so its result
        // can come back before the page goes away.
        var script = await ExecutarPassoAsync(BuildFecharTelaProtocoloPjeScript(), cancellationToken);
        var ok = script.Status == "success";
        // On success the script always sets fechado to true, so Fechado is false only when the
        // step failed.
        return new FecharTelaProtocoloPjeResult(ok, ok ? null : GetResultMessage(script), ok && LerFlag(script.Data, "fechado"));
    }

    /// <summary>
    /// Only clicks the button: the file is caught by the browser window's prepared download, so the
    /// receipt name is used for the log alone.
    /// </summary>
    public async Task<PjeComprovanteProtocoloResult> AcionarSalvarComprovanteProtocoloPjeAsync(string receiptFileName, CancellationToken cancellationToken)
    {
        _logger.Info($"Acionando SALVAR COMPROVANTE no PJe (arquivo esperado: {receiptFileName}).");
        var script = await ExecutarPassoAsync(BuildAcionarSalvarComprovanteScript(), cancellationToken);
        var ok = script.Status == "success";
        // The flags are read from data even on failure, so a not_found result still reports
        // botaoEncontrado as false. The script's own logs are passed to the caller.
        return new PjeComprovanteProtocoloResult(
            ok,
            ok ? null : GetResultMessage(script),
            LerFlag(script.Data, "botaoEncontrado"),
            LerFlag(script.Data, "botaoAcionado"),
            LerTexto(script.Data, "urlComprovante"),
            script.Logs);
    }

    public async Task<AutomationPlaceholderResult> AcionarSalvarNoPdfViewerAsync(CancellationToken cancellationToken)
    {
        var script = await ExecutarPassoAsync(BuildAcionarSalvarNoPdfViewerScript(), cancellationToken);
        // Any status other than success, including not_found when #save never appears, maps to
        // "Falha".
        return new AutomationPlaceholderResult(script.Status == "success" ? "Concluído" : "Falha", GetResultMessage(script));
    }

    public async Task<EpolUpdateResult> AtualizarAndamentoProcessualEpolAsync(PjeProtocoloResult dadosPJe, CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador ePol ainda não foi inicializado.");

        cancellationToken.ThrowIfCancellationRequested();
        // Runs the script directly instead of through ExecutarPassoAsync so the raw text can go
        // into the result. Missing protocol fields are sent as empty strings, and the script skips
        // empty values instead of clearing those fields.
        var raw = await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAtualizarAndamentoProcessualEpolScript(
            dadosPJe.NumeroProcesso ?? "", dadosPJe.OrgaoJulgador ?? "", dadosPJe.Jurisdicao ?? ""));
        var script = ParseScriptResult(raw);
        LogScriptMessages(script);
        var ok = script.Status == "success";
        // The raw script text is returned on success and on failure, with null turned into an
        // empty string.
        return new EpolUpdateResult(ok, ok ? null : GetResultMessage(script), raw ?? "");
    }

    /// <summary>
    /// Opens "Juntar documentos" of the process open in the PJe tab, then the text-editor builder
    /// chooses the type and description, writes the term and signs it.
    /// </summary>
    public async Task<PjeTermoRemessaResult> GerarTermoRemessaEscritoPjeAsync(
        string numeroProcesso,
        string tipoDocumento,
        string descricao,
        string textoTermo,
        CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda não foi inicializado.");

        // No document type means the chosen ePol term has no PJe term configured yet.
        if (string.IsNullOrWhiteSpace(tipoDocumento))
            return new PjeTermoRemessaResult(false, true, "O termo de remessa escolhido não tem tipo de documento PJe mapeado.", Etapa: "mapeamento");

        // Opens the form with an empty type and description and without PDF mode, because the
        // text-editor builder below chooses the type and description itself.
        var abrir = await ExecutarPassoAsync(BuildAbrirJuntadaDocumentoPjeScript(numeroProcesso, "", "", false), cancellationToken);
        if (abrir.Status != "success")
            return new PjeTermoRemessaResult(false, false, GetResultMessage(abrir), tipoDocumento, descricao, Etapa: "abrir_juntada", Erro: GetResultMessage(abrir), Log: abrir.Logs);

        // A pause after the form opens and before the builder script runs.
        await DelayForFrontendAsync(cancellationToken);
        // Uses the Once variant wrapped in WaitAsync, so cancellation ends the wait here but is
        // not passed into the browser call.
        var termo = ParseScriptResult(await _browserAutomation.ExecuteScriptAwaitingPromiseOnceAsync(
            BuildGerarTermoRemessaEscritoPjeScript(tipoDocumento, descricao, textoTermo, true)).WaitAsync(cancellationToken));
        LogScriptMessages(termo);
        // Unlike the other steps, this status check ignores case.
        var ok = string.Equals(termo.Status, "success", StringComparison.OrdinalIgnoreCase);
        var data = termo.Data;
        // The second flag is false for every page outcome and true only for the missing-mapping
        // return above. On failure the script's erro field takes precedence over the general
        // message, and the logs of both scripts are joined in the order they ran.
        return new PjeTermoRemessaResult(
            ok,
            false,
            GetResultMessage(termo),
            LerTexto(data, "tipoDocumento") ?? tipoDocumento,
            descricao,
            LerFlag(data, "editorTextoSelecionado"),
            LerFlag(data, "textoPreenchido"),
            LerFlag(data, "botaoLapisClicado"),
            LerTexto(data, "etapa"),
            ok ? null : LerTexto(data, "erro") ?? GetResultMessage(termo),
            abrir.Logs.Concat(termo.Logs).ToList());
    }

    /// <summary>Only "Concluído" is a finished juntada; a failed step returns its own words ("Upload não concluído").</summary>
    public static bool JuntadaConcluida(AutomationPlaceholderResult resultado) => resultado.Result == "Concluído";

    /// <summary>
    /// Juntada of a PDF into the process open in the PJe tab: the first part is the main document,
    /// the other parts go as attachments, and signing joins them to the records.
    /// </summary>
    public async Task<AutomationPlaceholderResult> JuntarDocumentoProcessoAsync(
        MovimentacaoRequest request,
        string tipoDocumento,
        CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador PJe ainda não foi inicializado.");

        // Parts already split in the request take precedence; otherwise the PDF is split here. The
        // first entry is always used as the main document, so the list needs at least one part.
        var partes = request.PdfParts is { Count: > 0 } ? request.PdfParts : PdfSplitterService.SplitPdfIfNecessary(request.PdfPath);
        // The description is the file name without its extension plus the request suffix. For
        // example, part C:\x\Inquerito_2.pdf with suffix " (cópia)" gives "Inquerito_2 (cópia)".
        string Descricao(string arquivo) => Path.GetFileNameWithoutExtension(arquivo) + request.DocumentDescriptionSuffix;

        // Opens the form with the type, the first part's description and PDF mode, before any
        // upload.
        var abrir = await ExecutarPassoAsync(BuildAbrirJuntadaDocumentoPjeScript(request.ProcessNumber, tipoDocumento, Descricao(partes[0]), true), cancellationToken);
        if (abrir.Status != "success")
            return Falha("Juntada não aberta", GetResultMessage(abrir));

        await DelayForFrontendAsync(cancellationToken);
        // The main part goes to the input whose id contains uploadDocumentoPrincipal, and a native
        // fallback is allowed. Its upload must be confirmed, with 60 passed as the limit, before
        // any attachment starts.
        if (!await SetFileInputFilesCdpAsync(_browserAutomation, "input[type='file'][id*='uploadDocumentoPrincipal']", partes[0], _logger, allowNativeFallback: true)
            || !await AguardarUploadConcluirAsync(Path.GetFileName(partes[0]), 60, cancellationToken))
            return Falha("Upload não concluído", $"O upload de {Path.GetFileName(partes[0])} não concluiu.");

        // Attachments start at part 1, but the index given to the upload and detail helpers is i -
        // 1, so the second part is attachment 0. With 3 parts the log shows "Enviando anexo 1/2"
        // and then "2/2".
        for (int i = 1; i < partes.Count; i++)
        {
            _logger.Info($"Enviando anexo {i}/{partes.Count - 1}: {Path.GetFileName(partes[i])}");
            // Attachments use any other file input and no native fallback. Each one must appear,
            // upload and be confirmed before the next starts, and the first failure ends the
            // juntada without signing.
            if (!await WaitForDropzoneInputAsync(cancellationToken)
                || !await SetFileInputFilesCdpAsync(_browserAutomation, "input[type='file']:not([id*='uploadDocumentoPrincipal'])", partes[i], _logger, allowNativeFallback: false)
                || !await AguardarUploadAnexoConcluirAsync(i - 1, cancellationToken))
                return Falha("Upload anexo falhou", $"O upload do anexo {Path.GetFileName(partes[i])} não completou com sucesso.");

            // Each attachment's type and description are filled after its upload, using the same
            // document type as the main part.
            var (detalhesOk, detalhesErro) = await PreencherDetalhesAnexoAsync(i - 1, tipoDocumento, Descricao(partes[i]), cancellationToken);
            if (!detalhesOk)
                return Falha("Detalhes do anexo falharam", detalhesErro);
        }

        // Signing is reached only after every part has uploaded and every attachment's details are
        // filled.
        var assinar = await ExecutarPassoAsync(BuildAssinarDocumentosScript(), cancellationToken);
        if (assinar.Status != "success")
            return Falha("Assinatura não acionada", GetResultMessage(assinar));

        // The message names the original PDF rather than its parts and gives the number of files
        // sent.
        var mensagem = $"PDF {Path.GetFileName(request.PdfPath)} juntado ao processo {request.ProcessNumber} ({partes.Count} arquivo(s)).";
        _logger.Success(mensagem);
        return new AutomationPlaceholderResult("Concluído", mensagem);

        // Logs the failure as a warning and returns the short step label as Result, which
        // JuntadaConcluida treats as not finished.
        AutomationPlaceholderResult Falha(string resultado, string mensagemFalha)
        {
            _logger.Warning(mensagemFalha);
            return new AutomationPlaceholderResult(resultado, mensagemFalha);
        }
    }

    /// <summary>
    /// Reads the case open in the ePol tab. With an expected number it waits up to 15 s for that
    /// case to show, then returns what the page holds so the caller can compare.
    /// </summary>
    public async Task<EpolCaseInfo> CapturarDadosCasoEpolAsync(
        CancellationToken cancellationToken,
        string? expectedEpolNumber = null,
        Action<string>? onProgress = null,
        bool autoSelectTipoAndExecute = true)
    {
        // Stored even when null, so the next movement log names this expected number or falls back
        // to the captured case number.
        _lastExpectedEpolNumber = expectedEpolNumber;
        onProgress?.Invoke("Lendo os dados do caso ePol aberto.");
        // An empty expected number lets the script accept whatever case number it finds.
        var script = await ExecutarPassoAsync(BuildCapturarDadosCasoEpolScript(expectedEpolNumber ?? ""), cancellationToken);
        // A failed read only logs a warning. The case info is still built from whatever data the
        // page returned, with empty strings for missing fields.
        if (script.Status != "success")
            _logger.Warning(GetResultMessage(script));

        // Replaces the shared CurrentEpolCaseInfo that the saída movement later reads for the
        // process number.
        CurrentEpolCaseInfo = new EpolCaseInfo(
            LerTexto(script.Data, "estado") ?? "",
            LerTexto(script.Data, "processo") ?? "",
            LerTexto(script.Data, "numeroEpol") ?? "",
            LerTexto(script.Data, "tipificacaoPenal") ?? "");
        onProgress?.Invoke($"Caso ePol {CurrentEpolCaseInfo.NumeroEpol}: {CurrentEpolCaseInfo.Estado}.");
        return CurrentEpolCaseInfo;
    }

    public async Task<EpolTiposPenaisResult> CapturarTiposPenaisDoCasoAsync(CancellationToken cancellationToken)
    {
        var script = await ExecutarPassoAsync(BuildCapturarTiposPenaisScript(), cancellationToken);
        // Each table row becomes an item, with empty strings for missing columns. When data has no
        // itens array, as on not_found, the list is empty and the count is 0.
        var itens = script.Data.ValueKind == JsonValueKind.Object && script.Data.TryGetProperty("itens", out var lista) && lista.ValueKind == JsonValueKind.Array
            ? lista.EnumerateArray().Select(i => new EpolTipoPenalItem(
                LerTexto(i, "lei") ?? "", LerTexto(i, "tipificacao") ?? "", LerTexto(i, "penaMaxima") ?? "", LerTexto(i, "textoCompleto") ?? "")).ToList()
            : new List<EpolTipoPenalItem>();
        var ok = script.Status == "success";
        // documentoId and etapa are passed on failure too, because the script sets them on its
        // not_found returns.
        return new EpolTiposPenaisResult(ok, LerTexto(script.Data, "documentoId"), itens.Count, itens, LerTexto(script.Data, "etapa"), ok ? null : GetResultMessage(script));
    }

    /// <summary>
    /// The process number comes from the last captured case, or is empty when no case has been
    /// captured.
    /// </summary>
    public Task<AutomationPlaceholderResult> ExecutarMovimentacaoEpolAsync(EpolMovimentacaoRequest request, CancellationToken cancellationToken)
        => ExecutarScriptMovimentacaoEpolAsync(
            BuildExecutarMovimentacaoEpolScript(request.MovementType, request.MovementTypeLabel, request.RemittanceTerm, request.RemittanceTermLabel, CurrentEpolCaseInfo?.Processo ?? ""),
            "saída " + request.MovementTypeLabel,
            cancellationToken);

    /// <summary>
    /// The same movement modal as the saída, in the ENTRADA direction, with the entry type that the
    /// case's state calls for and the deadline in days.
    /// </summary>
    public Task<AutomationPlaceholderResult> ExecutarEntradaEpolAsync(EpolEntradaMovimentacaoRequest request, CancellationToken cancellationToken)
    {
        // The entry type depends on the case state. The saída type and term arguments are left
        // empty, the direction is ENTRADA and the deadline is given in days.
        var tipoEntrada = EpolMovimentacaoRulesService.ObterTipoEntradaPorEstado(request.EstadoCaso);
        return ExecutarScriptMovimentacaoEpolAsync(
            BuildExecutarMovimentacaoEpolScript("", tipoEntrada, "", "", request.ProcessNumber, "ENTRADA", request.PrazoDias),
            $"entrada {tipoEntrada} ({request.PrazoDias} dias)",
            cancellationToken);
    }

    public async Task<EpolTarefaResultado> ConcluirTarefaPosRemessaAsync(
        string epolNumber,
        string movementTypeLabel,
        string remittanceTermLabel,
        bool save,
        CancellationToken cancellationToken)
    {
        // With save false, the script selects the progress and returns success with salvo false
        // without clicking Salvar.
        var script = await ExecutarPassoAsync(BuildConcluirTarefaPosRemessaScript(epolNumber, movementTypeLabel, remittanceTermLabel, save), cancellationToken);
        var ok = script.Status == "success";
        // The message is passed both as the general text and, only on failure, as the error.
        return new EpolTarefaResultado(
            ok,
            LerFlag(script.Data, "tarefaEncontrada"),
            epolNumber,
            LerTexto(script.Data, "progresso"),
            LerFlag(script.Data, "salvo"),
            GetResultMessage(script),
            LerTexto(script.Data, "etapa"),
            ok ? null : GetResultMessage(script),
            script.Logs);
    }

    /// <summary>
    /// Finds the newest "prazo deferido" document in the open PJe records. Its viewer URL is returned
    /// when the page shows one; otherwise its download is clicked. The deadline read from the title
    /// falls back to the suggested one.
    /// </summary>
    public async Task<PjeManifestacaoPrazoDownloadResult> AcionarDownloadDocumentoPrazoDeferidoRecenteAsync(int prazoSugerido, CancellationToken cancellationToken)
    {
        var script = await ExecutarPassoAsync(BuildAcionarDownloadPrazoDeferidoScript(), cancellationToken);
        var ok = script.Status == "success";
        // A positive day count read from the title takes precedence; a missing, zero or negative
        // count uses the suggestion. For example, a title with "15 (quinze) dias" gives 15, and a
        // title without a day count gives prazoSugerido.
        var prazo = script.Data.ValueKind == JsonValueKind.Object && script.Data.TryGetProperty("prazoDias", out var prazoDias) && prazoDias.TryGetInt32(out var dias) && dias > 0
            ? dias
            : prazoSugerido;
        // not_found is flagged on its own so the caller can tell a missing document from a page
        // error.
        return new PjeManifestacaoPrazoDownloadResult(
            ok,
            ok ? null : GetResultMessage(script),
            LerFlag(script.Data, "documentoEncontrado"),
            LerFlag(script.Data, "downloadAcionado"),
            LerTexto(script.Data, "titulo"),
            script.Logs,
            prazo,
            script.Status == "not_found",
            LerTexto(script.Data, "documentoUrl"));
    }

    /// <summary>
    /// Stops early when the browser is missing or the token is already cancelled. Cancellation is
    /// checked only before the script starts, not while it runs. The result is then parsed and its
    /// messages logged.
    /// </summary>
    private async Task<ScriptResult> ExecutarPassoAsync(string pageScript, CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador ainda não foi inicializado.");

        cancellationToken.ThrowIfCancellationRequested();
        var script = ParseScriptResult(await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(pageScript));
        LogScriptMessages(script);
        return script;
    }

    /// <summary>The movement script resolves to the plain text "concluido: …" or "erro: …".</summary>
    private async Task<AutomationPlaceholderResult> ExecutarScriptMovimentacaoEpolAsync(string pageScript, string descricao, CancellationToken cancellationToken)
    {
        if (_browserAutomation is null)
            throw new InvalidOperationException("Navegador ePol ainda não foi inicializado.");

        cancellationToken.ThrowIfCancellationRequested();
        _logger.Info($"[ePol] Executando movimentação do caso {_lastExpectedEpolNumber ?? CurrentEpolCaseInfo?.NumeroEpol ?? "aberto"}: {descricao}.");
        // The movement script answers with plain text instead of the JSON result, so the text is
        // normalized, trimmed and matched by prefix, ignoring case.
        var resposta = NormalizeScriptStringResult(await _browserAutomation.ExecuteScriptAwaitingPromiseAsync(pageScript)).Trim();
        if (resposta.StartsWith("concluido:", StringComparison.OrdinalIgnoreCase))
        {
            // For example, "concluido: Remessa salva" gives "Remessa salva".
            var mensagem = resposta["concluido:".Length..].Trim();
            _logger.Success("[ePol] " + mensagem);
            return new AutomationPlaceholderResult("Concluído", mensagem);
        }

        // Text without the "erro:" prefix is kept whole as the error.
        var erro = resposta.StartsWith("erro:", StringComparison.OrdinalIgnoreCase) ? resposta["erro:".Length..].Trim() : resposta;
        _logger.Warning($"[ePol] Movimentação ({descricao}) não concluída: {erro}");
        return new AutomationPlaceholderResult("Falha", erro);
    }

    /// <summary>
    /// Only non-empty strings count. A missing property, any other kind or an empty string gives
    /// null, and data that is not an object gives null for every name.
    /// </summary>
    private static string? LerTexto(JsonElement data, string nome)
        => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.String && valor.GetString() is { Length: > 0 } texto
            ? texto
            : null;

    /// <summary>
    /// Only a JSON true counts; false, the string "true", a missing property or non-object data all
    /// give false.
    /// </summary>
    private static bool LerFlag(JsonElement data, string nome)
        => data.ValueKind == JsonValueKind.Object && data.TryGetProperty(nome, out var valor) && valor.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Helpers this file's scripts add to PageHelpersJs: texts, visibility, values and the value
    /// shown next to a label.
    /// </summary>
    private const string PaginaExtrasJs = """
        const log = m => { logs.push(m); try { console.log('[SolvaLio]', m); } catch { } };
                const limpar = t => String(t || '').replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim();
                const textoDe = el => limpar(el?.innerText || el?.textContent || el?.value || '');
                const textoPagina = () => allDocuments().map(doc => doc.body?.innerText || '').join('\n');
                const visivel = el => !!el && (el.offsetParent !== null || el.getClientRects().length > 0);
                const porTexto = (sel, re) => queryAll(sel).find(el => visivel(el) && re.test(normalizar(textoDe(el)))) || null;
                const setValor = (el, valor) => {
                    el.focus?.();
                    el.value = valor;
                    for (const tipo of ['input', 'change', 'blur']) el.dispatchEvent(new Event(tipo, { bubbles: true }));
                };
                const valorDoRotulo = (re, raiz) => {
                    const candidatos = raiz ? [...raiz.querySelectorAll('label, dt, th, strong, b, span, td, div')] : queryAll('label, dt, th, strong, b, span, td, div');
                    for (const el of candidatos) {
                        if (el.children.length > 1 || !re.test(normalizar(textoDe(el)).replace(/:$/, '').trim())) continue;
                        const campo = (el.htmlFor && el.ownerDocument.getElementById(el.htmlFor)) || el.parentElement?.querySelector('input, select, textarea');
                        if (campo && 'value' in campo) return { campo, valor: limpar(campo.value) };
                        const proximo = el.nextElementSibling || el.parentElement?.nextElementSibling;
                        const valor = proximo ? textoDe(proximo) : limpar(textoDe(el.parentElement).slice(textoDe(el).length)).replace(/^:\s*/, '');
                        if (valor) return { campo: null, valor };
                    }
                    return null;
                };
        """;

    /// <summary>
    /// Places the body in an async function that runs at once, after PageHelpersJs and
    /// PaginaExtrasJs, so the body can await and use their helpers. Anything the body throws
    /// becomes done('error', message). The $$ raw string needs double braces for C# values, so
    /// single braces stay JavaScript.
    /// </summary>
    private static string EmScript(string corpo) => $$"""
        (async () => {
            {{PageHelpersJs}}
            {{PaginaExtrasJs}}
            try {
        {{corpo}}
            } catch (e) {
                return done('error', String(e?.message || e));
            }
        })();
        """;

    /// <summary>
    /// Waits for the distribution number: first from the "distribuído com o número" text, otherwise
    /// any number of that shape, but only on the protocol-result or process-update URL. Rows with
    /// exactly two non-empty cells and a label under 60 characters fill dados. The órgão and
    /// jurisdição come from those labels, or else from text patterns. The representação number is
    /// the first dddd.ddddddd match in the page. For example, a timeout of 30 waits up to 30000 ms.
    /// </summary>
    private static string BuildExtrairDadosProtocoloPjeScript(int timeoutSegundos) => EmScript($$"""
        const CNJ = /\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b/;
        const numero = await waitFor(() => (textoPagina().match(/distribu[ií]do com o n[uú]mero\s*:?\s*(\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4})/i) || [])[1]
            || (/resultadoProtocolacaoDistribuicao|\/Processo\/update\.seam/.test(location.href) && (textoPagina().match(CNJ) || [])[0]), {{timeoutSegundos * 1000}});
        if (!numero) return done('not_found', 'Tela pós-protocolo não exibiu o número do processo distribuído.');
        const texto = textoPagina();
        const dados = {};
        for (const linha of queryAll('tr, .propertyView, dl')) {
            const partes = [...linha.children].map(textoDe).filter(Boolean);
            if (partes.length === 2 && partes[0].length < 60) dados[partes[0].replace(/:$/, '')] = partes[1];
        }
        const porRotulo = re => Object.entries(dados).find(([k]) => re.test(normalizar(k)))?.[1] || '';
        const orgaoJulgador = porRotulo(/orgao julgador|vara/) || (texto.match(/(\d+[ªº]?\s*Vara[^\n.;]*)/i) || [])[1] || '';
        const jurisdicao = porRotulo(/jurisdicao|secao|subsecao/) || (texto.match(/(Subse[çc][ãa]o Judici[áa]ria de [^\n.;,]+)/i) || [])[1] || '';
        const numeroRepresentacao = (texto.match(/\b\d{4}\.\d{7}\b/) || [])[0] || '';
        log(`Processo ${numero} distribuído (${orgaoJulgador || 'órgão não identificado'}).`);
        return done('success', `Dados do protocolo extraídos: ${numero}.`, { numeroProcesso: numero, orgaoJulgador: limpar(orgaoJulgador), jurisdicao: limpar(jurisdicao), numeroRepresentacao, dados });
        """);

    /// <summary>
    /// The click, or window.close when no Fechar button exists, is delayed 50 ms so done can return
    /// before the page closes or navigates.
    /// </summary>
    private static string BuildFecharTelaProtocoloPjeScript() => EmScript("""
        const fechar = porTexto('input[type="button"], input[type="submit"], button, a', /^fechar$/);
        setTimeout(() => { if (fechar) click(fechar); else window.close(); }, 50);
        return done('success', fechar ? 'Botão Fechar da tela de protocolo acionado.' : 'Fechamento da janela de protocolo solicitado.', { fechado: true });
        """);

    /// <summary>
    /// The receipt URL is reported only when the button's resolved href is http or https and its
    /// href attribute does not start with '#'. The click is delayed 50 ms, like the close button.
    /// </summary>
    private static string BuildAcionarSalvarComprovanteScript() => EmScript("""
        const botao = await waitFor(() => porTexto('input[type="button"], input[type="submit"], button, a', /^salvar comprovante$/), 30000);
        if (!botao) return done('not_found', 'Botão SALVAR COMPROVANTE não encontrado.', { botaoEncontrado: false });
        const href = botao.getAttribute('href') || '';
        const urlComprovante = /^https?:/i.test(botao.href || '') && !href.startsWith('#') ? botao.href : '';
        setTimeout(() => click(botao), 50);
        return done('success', 'Botão SALVAR COMPROVANTE acionado.', { botaoEncontrado: true, botaoAcionado: true, urlComprovante });
        """);

    /// <summary>
    /// Searches each document and, recursively, every open shadow root for #save, so a button
    /// nested in shadow DOM is also found, waiting up to 15000 ms.
    /// </summary>
    private static string BuildAcionarSalvarNoPdfViewerScript() => EmScript("""
        const profundo = raiz => {
            const achado = raiz.querySelector?.('#save');
            if (achado) return achado;
            for (const no of raiz.querySelectorAll?.('*') || []) {
                const interno = no.shadowRoot && profundo(no.shadowRoot);
                if (interno) return interno;
            }
            return null;
        };
        const salvar = await waitFor(() => allDocuments().map(profundo).find(Boolean), 15000);
        if (!salvar) return done('not_found', 'Botão #save do visualizador de PDF não encontrado.');
        click(salvar);
        return done('success', 'Botão #save do visualizador de PDF acionado.');
        """);

    /// <summary>
    /// Each value is paired with a pattern for its label and placed in the script's string literals
    /// through JsString. The script opens the Andamento Processual menu only when the URL does not
    /// already show it, and clicks Novo, Adicionar or Incluir when there is no process field. It
    /// fills only non-select fields and only with non-empty values. It succeeds only after a toast
    /// or alert containing "sucesso" appears within 20000 ms.
    /// </summary>
    private static string BuildAtualizarAndamentoProcessualEpolScript(string numeroProcesso, string orgaoJulgador, string jurisdicao) => EmScript($$"""
        const valores = [[/^(n\S* (do )?)?processo( judicial)?$/, '{{JsString(numeroProcesso)}}'], [/^(orgao julgador|vara)$/, '{{JsString(orgaoJulgador)}}'], [/^(jurisdicao|secao|subsecao|secao\/subsecao)$/, '{{JsString(jurisdicao)}}']];
        if (!/ANDAMENTO_PROCESSUAL/i.test(location.href)) {
            const menu = porTexto('a, li, button, span', /^andamento processual$/);
            if (!menu) return done('not_found', 'Menu Andamento Processual do caso ePol não encontrado.');
            click(menu);
            await sleep(1500);
        }
        if (!valorDoRotulo(valores[0][0])?.campo) {
            const novo = porTexto('button, a', /^(novo|adicionar|incluir)/);
            if (novo) click(novo);
            await sleep(1000);
        }
        const campoProcesso = await waitFor(() => valorDoRotulo(valores[0][0])?.campo, 10000);
        if (!campoProcesso) return done('not_found', 'Campo do processo judicial não encontrado no Andamento Processual.');
        for (const [re, valor] of valores) {
            const campo = valorDoRotulo(re)?.campo;
            if (campo && valor && campo.tagName !== 'SELECT') { setValor(campo, valor); log(`Preenchido: ${valor}`); }
        }
        const salvar = porTexto('button', /^salvar/);
        if (!salvar || salvar.disabled) return done('not_found', 'Botão Salvar do Andamento Processual não encontrado ou desabilitado.');
        click(salvar);
        const sucesso = await waitFor(() => porTexto('.p-toast-message, .toast, .alert, [role="alert"]', /sucesso/), 20000);
        if (!sucesso) return done('error', 'O ePol não confirmou o salvamento do Andamento Processual.');
        return done('success', 'Andamento Processual atualizado: ' + textoDe(sucesso), { processo: '{{JsString(numeroProcesso)}}' });
        """);

    /// <summary>
    /// Opens "Juntar documentos" in the process records (ids of the PJe menu and form), picks the
    /// document type, optionally the PDF mode, and fills the description.
    /// </summary>
    private static string BuildAbrirJuntadaDocumentoPjeScript(string numeroProcesso, string tipoDocumento, string descricao, bool arquivoPdf) => EmScript($$"""
        const processo = '{{JsString(numeroProcesso)}}';
        const tipo = '{{JsString(tipoDocumento)}}';
        const descricao = '{{JsString(descricao)}}';
        const selectTipo = () => first('select[id="cbTDDecoration:cbTD"], select[id$="cbTD"]');
        if (!selectTipo()) {
            if (processo && !textoPagina().includes(processo)) return done('not_found', `O processo ${processo} não está aberto no PJe.`);
            const juntar = first('a[name="navbar:linkAbaIncluirPeticoes1"], a[id="navbar:linkAbaIncluirPeticoes1"], a[name="navbar:linkAbaIncluirPeticoes"]') || porTexto('a', /^juntar documentos$/);
            if (!juntar) return done('not_found', 'Menu Juntar documentos não encontrado nos autos.');
            click(juntar);
            log('Juntar documentos acionado.');
        }
        const select = await waitFor(selectTipo, 30000);
        if (!select) return done('not_found', 'Formulário de juntada (tipo de documento) não abriu.');
        if (tipo) {
            const opcao = [...select.options].find(o => normalizar(o.textContent) === normalizar(tipo)) || [...select.options].find(o => normalizar(o.textContent).includes(normalizar(tipo)));
            if (!opcao) return done('not_found', `Tipo de documento "${tipo}" não encontrado. Opções: ${[...select.options].map(o => limpar(o.textContent)).join(' | ')}`);
            if (select.value !== opcao.value) { setValor(select, opcao.value); log(`Tipo de documento: ${limpar(opcao.textContent)}.`); await sleep(2000); }
        }
        if ({{(arquivoPdf ? "true" : "false")}}) {
            const radioPdf = first('input[type="radio"][value="PDF"], input[id="raTipoDocPrincipal:0"]');
            if (radioPdf && !radioPdf.checked) { click(radioPdf); await sleep(1500); }
        }
        const campoDescricao = await waitFor(() => first('input[id*="ipDescDecoration"][id*="ipDesc"][type="text"]'), 10000);
        if (descricao && campoDescricao) { setValor(campoDescricao, descricao); log(`Descrição: ${descricao}.`); }
        return done('success', 'Formulário de juntada de documentos aberto.');
        """);

    /// <summary>
    /// Reads the page again and again until a case number appears and, when one is expected,
    /// matches it. After 15000 ms one last read is returned even if it shows another case, so the
    /// caller can compare. The number and process come from their labels, or else from the first
    /// match of their pattern in the page text. State variants are rewritten from a letters-only
    /// key; for example, the key "em cartorio novo prazo" becomes "Em Cartório - Novo Prazo".
    /// </summary>
    private static string BuildCapturarDadosCasoEpolScript(string numeroEsperado) => EmScript($$"""
        const esperado = '{{JsString(numeroEsperado)}}';
        const ler = () => {
            const texto = textoPagina();
            const numeroEpol = ((valorDoRotulo(/^(n\S*|numero) do caso$/)?.valor || '').match(/\b\d{4}\.\d{7}\b/) || texto.match(/\b\d{4}\.\d{7}\b/) || [''])[0];
            const processo = ((valorDoRotulo(/^processo( judicial)?$/)?.valor || '').match(/\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b/) || texto.match(/\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b/) || [''])[0];
            let estado = valorDoRotulo(/^estado( do caso)?$/)?.valor || (texto.match(/Em Cart[oó]rio(\s*-\s*(Novo Prazo|Cota a Cumprir))?|Remessa\s*-\s*[^\n|]+/i) || [''])[0];
            const chave = normalizar(estado).replace(/[^a-z ]/g, ' ').replace(/\s+/g, ' ').trim();
            if (chave === 'em cartorio') estado = 'Em Cartório';
            else if (chave.startsWith('em cartorio') && chave.includes('novo prazo')) estado = 'Em Cartório - Novo Prazo';
            else if (chave.startsWith('em cartorio') && chave.includes('cota a cumprir')) estado = 'Em Cartório - Cota a Cumprir';
            const tipificacaoPenal = valorDoRotulo(/^tipificacao( penal)?$/)?.valor || '';
            return { numeroEpol, processo, estado: limpar(estado), tipificacaoPenal };
        };
        const dados = (await waitFor(() => { const d = ler(); return d.numeroEpol && (!esperado || d.numeroEpol === esperado) ? d : null; }, 15000)) || ler();
        if (!dados.numeroEpol) return done('not_found', 'Número do caso ePol não encontrado na página.', dados);
        log(`Caso ${dados.numeroEpol}: ${dados.estado || 'estado não identificado'}${dados.processo ? ' | ' + dados.processo : ''}.`);
        return done('success', `Caso ePol ${dados.numeroEpol} capturado.`, dados);
        """);

    /// <summary>
    /// documentoId is the number after a /documento/, /caso/ or similar path segment in the URL, or
    /// empty. The script clicks a tipificação tab only when no table with such a header is present.
    /// Columns are found by header text; a missing column gives index -1, which leaves that field
    /// empty in every row. Blank rows are dropped, and a table with no rows is not_found.
    /// </summary>
    private static string BuildCapturarTiposPenaisScript() => EmScript("""
        const documentoId = (location.href.match(/\/(documento|caso|flagranteIpl|flagrante|inquerito)\/(\d+)/i) || [])[2] || '';
        const tabela = () => queryAll('table').find(t => [...t.querySelectorAll('th')].some(th => /tipifica|tipo penal/.test(normalizar(textoDe(th)))));
        const aba = tabela() ? null : porTexto('a, li, span, button', /^(tipificacao|tipos? pena(is|l))/);
        if (aba) click(aba);
        const alvo = await waitFor(tabela, 10000);
        if (!alvo) return done('not_found', 'Tabela de tipificação penal não encontrada no caso ePol.', { documentoId, etapa: 'tabela' });
        const cabecalhos = [...alvo.querySelectorAll('th')].map(th => normalizar(textoDe(th)));
        const coluna = re => cabecalhos.findIndex(c => re.test(c));
        const [iLei, iTipo, iPena] = [coluna(/^lei/), coluna(/tipifica|tipo penal/), coluna(/pena/)];
        const itens = [...alvo.querySelectorAll('tbody tr')].map(tr => [...tr.querySelectorAll('td')].map(textoDe)).filter(c => c.some(Boolean))
            .map(c => ({ lei: c[iLei] || '', tipificacao: c[iTipo] || '', penaMaxima: c[iPena] || '', textoCompleto: limpar(c.join(' ')) }));
        if (!itens.length) return done('not_found', 'Nenhuma tipificação penal cadastrada no caso.', { documentoId, etapa: 'linhas' });
        return done('success', `${itens.length} tipificação(ões) penal(is) lida(s).`, { documentoId, itens });
        """);

    /// <summary>
    /// Opens the Pendentes tab if it exists and clicks the first row that contains the ePol number,
    /// taking the last visible dialog as the task modal. The progress option is the first one whose
    /// normalized text is contained in the movement type or remittance term, or else the first
    /// containing "conclu". A native select and a p-dropdown are both handled. Saving counts as
    /// confirmed when a "sucesso" toast appears or the dialog stops being visible within 20000 ms.
    /// </summary>
    private static string BuildConcluirTarefaPosRemessaScript(string numeroEpol, string tipoMovimentacao, string termoRemessa, bool salvar) => EmScript($$"""
        const numero = '{{JsString(numeroEpol)}}';
        const referencias = [normalizar('{{JsString(tipoMovimentacao)}}'), normalizar('{{JsString(termoRemessa)}}')];
        const aba = porTexto('p-tabview .p-tabview-nav a[role="tab"], p-tabview .p-tabview-nav li a', /^pendentes/);
        if (aba) { click(aba); await sleep(1000); }
        const linha = await waitFor(() => queryAll('tr.pf-selectable-row, tbody tr').find(tr => textoDe(tr).includes(numero)), 20000);
        if (!linha) return done('not_found', `Tarefa pendente do caso ${numero} não encontrada.`, { tarefaEncontrada: false, etapa: 'localizar_tarefa' });
        click(linha.querySelector('a, span.link, .link') || linha);
        const dialog = await waitFor(() => [...document.querySelectorAll('.p-dialog, [role="dialog"]')].filter(visivel).pop(), 15000);
        if (!dialog) return done('error', 'Modal da tarefa não abriu.', { tarefaEncontrada: true, etapa: 'abrir_tarefa' });
        const escolher = opcoes => opcoes.find(o => normalizar(o) && referencias.some(r => r.includes(normalizar(o)))) || opcoes.find(o => normalizar(o).includes('conclu'));
        const rotulo = [...dialog.querySelectorAll('label')].find(l => /progresso/.test(normalizar(textoDe(l))));
        const caixa = rotulo?.closest('article, .field, .p-field') || rotulo?.parentElement || dialog;
        let progresso = '';
        const nativo = caixa.querySelector('select');
        if (nativo) {
            const opcao = [...nativo.options].find(o => o.textContent === escolher([...nativo.options].map(x => x.textContent)));
            if (opcao) { setValor(nativo, opcao.value); progresso = limpar(opcao.textContent); }
        } else if (caixa.querySelector('.p-dropdown, p-dropdown')) {
            click(caixa.querySelector('.p-dropdown, p-dropdown'));
            const itens = (await waitFor(() => { const l = queryAll('.p-dropdown-item, li[role="option"]').filter(visivel); return l.length ? l : null; }, 5000)) || [];
            const item = itens.find(i => textoDe(i) === escolher(itens.map(textoDe)));
            if (item) { click(item); progresso = textoDe(item); }
        }
        if (!progresso) return done('error', 'Progresso da tarefa não encontrado.', { tarefaEncontrada: true, etapa: 'selecionar_progresso' });
        log(`Progresso selecionado: ${progresso}.`);
        if (!{{(salvar ? "true" : "false")}}) return done('success', `Progresso "${progresso}" selecionado sem salvar.`, { tarefaEncontrada: true, progresso, salvo: false });
        const botao = [...dialog.querySelectorAll('button')].find(b => visivel(b) && !b.disabled && /^salvar/.test(normalizar(textoDe(b))));
        if (!botao) return done('error', 'Botão Salvar da tarefa não encontrado.', { tarefaEncontrada: true, progresso, etapa: 'salvar' });
        click(botao);
        const confirmado = await waitFor(() => porTexto('.p-toast-message, .toast, [role="alert"]', /sucesso/) || !visivel(dialog), 20000);
        if (!confirmado) return done('error', 'O ePol não confirmou o salvamento da tarefa.', { tarefaEncontrada: true, progresso, etapa: 'confirmar' });
        return done('success', `Tarefa do caso ${numero} salva com progresso "${progresso}".`, { tarefaEncontrada: true, progresso, salvo: true });
        """);

    /// <summary>
    /// Uses the first link or titled element, in document order, whose text or title contains
    /// "prazo" together with a deferral word. Days are read from the title, so "prazo de 15
    /// (quinze) dias" gives 15; a title without a day count gives 0. After the click the script
    /// waits up to 15000 ms for a new iframe, object or embed source that matches the document
    /// patterns and returns it as an absolute URL. Without one, it clicks a Download or Baixar
    /// control.
    /// </summary>
    private static string BuildAcionarDownloadPrazoDeferidoScript() => EmScript("""
        const documento = queryAll('a, span[title], div[title]').find(el => {
            const t = normalizar(textoDe(el) + ' ' + (el.getAttribute('title') || ''));
            return /prazo/.test(t) && /deferi|defiro|concedi|concedo|prorrog/.test(t);
        });
        if (!documento) return done('not_found', 'Nenhum documento recente de prazo deferido nos autos.', { documentoEncontrado: false });
        const titulo = limpar(documento.getAttribute('title') || textoDe(documento));
        const prazoDias = Number((titulo.match(/(\d{1,3})\s*(\([^)]*\)\s*)?dias/i) || [])[1] || 0);
        const fontes = () => queryAll('iframe, object, embed').map(el => el.src || el.data || '').filter(u => /documento|listProcessoCompleto|resource/i.test(u));
        const antes = fontes();
        click(documento);
        log(`Documento aberto: ${titulo}.`);
        const documentoUrl = await waitFor(() => fontes().find(u => !antes.includes(u)), 15000);
        if (documentoUrl) return done('success', `Documento de prazo deferido localizado: ${titulo}.`, { documentoEncontrado: true, titulo, prazoDias, documentoUrl: new URL(documentoUrl, location.href).href });
        const download = porTexto('a, button', /^(download|baixar)/) || first('a[title*="Download" i], a[title*="Baixar" i]');
        if (!download) return done('error', 'O documento abriu, mas sem endereço nem botão de download.', { documentoEncontrado: true, titulo, prazoDias });
        click(download);
        return done('success', `Download do documento de prazo deferido acionado: ${titulo}.`, { documentoEncontrado: true, downloadAcionado: true, titulo, prazoDias });
        """);
}
