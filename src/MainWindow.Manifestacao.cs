/*
 * Runs the manifestação de prazo tab and answers the two requests from the PJe mapping page. Each
 * button first checks the typed ePol number. It then runs its work inside ExecuteOperationAsync,
 * together with a robot state, the tab's stop button and a history record. Page requests are
 * refused unless an operation is already running (_cts set), and they use that operation's token.
 * A sync request goes to one of three flows: the cota flow, the arquivamento flow or the per-case
 * End-to-End. The cota and arquivamento flows save a checkpoint, keyed by PJe document id and
 * process, at every step, so a repeated request resumes after the last step that was saved. Case
 * lookups in the mapping and index stores match the normalized process first and the ePol number
 * second.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

/// <summary>
/// Manifestação de prazo tab, the queue of active deadlines and the two requests the PJe mapping
/// page sends to the host (sync-manifestacao-epol, consultar-status-epol).
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Syncs only the ePol case typed on the tab; nothing is uploaded or moved.
    /// </summary>
    private async void SyncManifestacaoPrazoEpolCase_Click(object sender, RoutedEventArgs e)
    {
        // An invalid number marks the input, shows the error and starts no operation.
        if (!ValidarNumeroManifestacaoPrazo())
            return;

        // The number is copied into a local here, so the sync uses the value at click time even if
        // the box changes while it runs.
        var numeroEpol = ManifestacaoPrazoEpolInput.EpolNumber;
        var history = new OperationHistoryRecord { OperationType = "Sincronizar caso ePol (manifestação de prazo)", EpolNumber = numeroEpol };
        // ApplyManifestacaoPrazoCaseInfo writes the number read from ePol back into the input and
        // logs state and process.
        await ExecuteOperationAsync(RobotState.Consulting, ManifestacaoPrazoStopButton, history,
            token => SearchAndSyncEpolCaseAsync(numeroEpol, history, token, ApplyManifestacaoPrazoCaseInfo));
    }

    /// <summary>
    /// The row selected in the Mapeamento PJe grid, when it is the typed case, goes through the row's
    /// own Resolver (cota and arquivamento rows resume their flows); otherwise the typed ePol number.
    /// </summary>
    private void RunManifestacaoPrazoEndToEndIndividual_Click(object sender, RoutedEventArgs e)
    {
        // Both conditions must hold: a mapping row is selected and its displayed ePol matches the
        // typed number under EpolDocumentIdentity.Matches. The row is passed as the Tag of a new
        // Button, which has the same shape as a click on the row's own button.
        if (PjeMapeamentoDataGrid.SelectedItem is PjeMapeamentoItem item && EpolDocumentIdentity.Matches(item.NumeroEpolExibicao, ManifestacaoPrazoEpolInput.EpolNumber))
            ResolverManifestacaoMapeamentoRow_Click(new Button { Tag = item }, e);
        else
            RunManifestacaoPrazoResolver_Click(sender, e);
    }

    /// <summary>
    /// Runs the End-to-End for every deadline of the active queue. Each case gets its own history
    /// entry of the End-to-End type, so a resolved deadline leaves the queue.
    /// </summary>
    private async void RunManifestacaoPrazoEndToEnd_Click(object sender, RoutedEventArgs e)
    {
        // The queue is read once, before the operation starts, so deadlines added during the batch
        // are not picked up.
        var fila = _prazoManager.ObterFilaPrazosAtivos();
        // With an empty queue only a log line is written; no operation runs and no batch history
        // record is made.
        if (fila.Count == 0)
        {
            _logger.Info("[End-to-End] Nenhum prazo ativo na fila para resolver.");
            return;
        }

        var history = new OperationHistoryRecord
        {
            OperationType = "Resolver manifestacoes prazo deferida End-to-End (lote)",
            Observation = $"{fila.Count} prazo(s) na fila"
        };
        // The batch record covers the whole run. Each case also appends its own record inside the
        // loop.
        await ExecuteOperationAsync(RobotState.Moving, ManifestacaoPrazoStopButton, history, async token =>
        {
            // One browser window is obtained once and shared by every case in the batch.
            var browser = await EnsureBrowserWindowAsync();
            int sucesso = 0, ignorado = 0, falha = 0;
            for (var i = 0; i < fila.Count; i++)
            {
                // Cancellation is checked between cases, and the token also goes into each case.
                // An OperationCanceledException passes the catch filter below and ends the whole
                // batch; records already appended for earlier cases remain.
                token.ThrowIfCancellationRequested();
                var prazo = fila[i];
                // Progress is 1-based, e.g. the third of five cases shows "Resolvendo 3/5".
                FilaPrazosStatusTextBlock.Text = $"Resolvendo {i + 1}/{fila.Count}: ePol {prazo.EpolNumber}";
                var itemHistory = new OperationHistoryRecord
                {
                    OperationType = EpolPrazoManager.TipoResolucaoEndToEnd,
                    EpolNumber = prazo.EpolNumber,
                    ProcessNumber = prazo.ProcessNumber
                };
                // The result is declared outside the try so the catch can supply a failure result
                // in its place.
                ManifestacaoPrazoEndToEndResultado resultado;
                try
                {
                    resultado = await ExecutarManifestacaoPrazoEndToEndParaCasoAsync(prazo.EpolNumber, prazo.ProcessNumber, browser, itemHistory, token);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Any other exception becomes a failure (not skipped) with empty process
                    // fields, so one broken case does not stop the rest of the queue.
                    resultado = new ManifestacaoPrazoEndToEndResultado(false, false, $"[End-to-End] ePol {prazo.EpolNumber}: {ex.Message}", "", "");
                    _logger.Error(resultado.Mensagem);
                }

                // Success takes precedence over skipped; anything else is a failure.
                itemHistory.Result = resultado.Sucesso ? "Sucesso" : resultado.Pulado ? "Ignorado" : "Falha";
                itemHistory.Observation = resultado.Mensagem;
                _historyStore.Append(itemHistory);
                if (resultado.Sucesso)
                {
                    sucesso++;
                    // Only resolved cases leave the mapping grid. The row is matched by the
                    // queue's ePol number or by the process the result returned.
                    RemoverItemMapeamentoPorNumeroEpolOuProcesso(prazo.EpolNumber, resultado.ProcessNumber);
                }
                else if (resultado.Pulado) ignorado++;
                else falha++;
            }

            // The three counters add up to fila.Count, because every case falls into exactly one
            // branch.
            var resumo = $"{sucesso} resolvido(s), {ignorado} ignorado(s) e {falha} falha(s) em {fila.Count} prazo(s).";
            // Example: 3 of 3 resolved gives "Sucesso", 1 of 3 gives "Sucesso Parcial", and 0
            // resolved gives "Falha" even when every case was only skipped.
            return new AutomationPlaceholderResult(sucesso == fila.Count ? "Sucesso" : sucesso > 0 ? "Sucesso Parcial" : "Falha", resumo);
        });
    }

    private void LoadManifestacaoPrazoFile_Click(object sender, RoutedEventArgs e)
        => EscolherPdf(ManifestacaoPrazoFileTextBox, "Selecionar PDF da manifestação");

    /// <summary>
    /// Loads the chosen manifestação PDF into the ePol case and makes it available. The deadline
    /// comes from the name the End-to-End download writes ("&lt;epol&gt; - 90 dias.pdf"), else from the
    /// mapping, else 90 days.
    /// </summary>
    private async void RunManifestacaoPrazo_Click(object sender, RoutedEventArgs e)
    {
        // The checks run in order: number, then file existence, then file name against the number.
        // The first one that fails shows its message and stops.
        if (!ValidarNumeroManifestacaoPrazo())
            return;

        var numeroEpol = ManifestacaoPrazoEpolInput.EpolNumber;
        var pdf = ManifestacaoPrazoFileTextBox.Text.Trim();
        if (!File.Exists(pdf))
        {
            ShowValidationError("Selecione o PDF da manifestação a carregar no ePol.");
            return;
        }

        // The file name must carry this case's ePol number; the error text comes from the
        // validator.
        if (!EpolDocumentIdentity.TryValidateFileName(pdf, numeroEpol, out var erro))
        {
            ShowValidationError(erro);
            return;
        }

        // The first 1 to 4 digits before "dias", in any case and with optional spaces, are taken.
        // For "<epol> - 60 dias.pdf" this gives 60.
        var diasArquivo = Regex.Match(Path.GetFileName(pdf), @"(\d{1,4})\s*dias", RegexOptions.IgnoreCase);
        // int.Parse cannot overflow on at most four digits. With no match, the mapping is searched
        // by ePol number only (the process is empty). Its PrazoManifestacaoDias counts only when
        // above zero, and 90 is the last fallback.
        var dias = diasArquivo.Success ? int.Parse(diasArquivo.Groups[1].Value) : ResolverPrazoManifestacaoMapeada("", numeroEpol) ?? 90;
        // EpolPrazoManager counts this operation type as the providence that closes a deadline.
        var history = new OperationHistoryRecord { OperationType = "Disponibilizar manifestação", EpolNumber = numeroEpol, DocumentPath = pdf };
        // The case is synced before the upload. A sync that is not "Sucesso" is returned as the
        // operation's result, and nothing is uploaded.
        await ExecuteOperationAsync(RobotState.Moving, ManifestacaoPrazoStopButton, history, async token =>
        {
            var caso = await SearchAndSyncEpolCaseAsync(numeroEpol, history, token, ApplyManifestacaoPrazoCaseInfo);
            if (!string.Equals(caso.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                return caso;

            // The case page is opened from the link in EpolCaseLinkTextBox as it stands after the
            // sync.
            var epolAutomation = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), EpolCaseLinkTextBox.Text, token);
            // The deadline reaches ePol in the document description, e.g. "Manifestação - prazo
            // deferido de 60 dias".
            return await CarregarManifestacaoPrazoPdfNoEpolAsync(epolAutomation, numeroEpol, pdf, $"{dias} dias", token);
        });
    }

    private bool ValidarNumeroManifestacaoPrazo()
    {
        // Clearing the error first means a valid number never keeps a mark from an earlier failed
        // check.
        ManifestacaoPrazoEpolInput.SetError(false);
        if (ManifestacaoPrazoEpolInput.IsValid)
            return true;

        ManifestacaoPrazoEpolInput.SetError(true);
        ShowValidationError("Informe um numero ePol valido.");
        return false;
    }

    private void ApplyManifestacaoPrazoCaseInfo(EpolCaseInfo info, string url)
    {
        // A blank number read from ePol leaves the typed number unchanged.
        if (!string.IsNullOrWhiteSpace(info.NumeroEpol))
            ManifestacaoPrazoEpolInput.EpolNumber = info.NumeroEpol;
        _logger.Info($"Caso ePol {info.NumeroEpol} sincronizado: {info.Estado}; processo {info.Processo}.");
    }

    /// <summary>
    /// Writes only the status text; the queue itself is not changed.
    /// </summary>
    private void AtualizarFilaPrazos()
    {
        var fila = _prazoManager.ObterFilaPrazosAtivos();
        // The message names the first entry of the queue as the most recent, with its remessa date
        // in dd/MM/yyyy.
        FilaPrazosStatusTextBlock.Text = fila.Count == 0
            ? "Nenhum prazo ativo na fila."
            : $"{fila.Count} prazo(s) ativo(s) aguardando manifestação (mais recente: ePol {fila[0].EpolNumber}, remessa em {fila[0].DataRemessa:dd/MM/yyyy}).";
    }

    /// <summary>
    /// The preferred process wins unless it is blank or whitespace; either way the chosen value is
    /// normalized.
    /// </summary>
    private static string EscolherProcessoEndToEnd(string? preferencial, string? sincronizado)
        => NormalizeProcessoNumber(string.IsNullOrWhiteSpace(preferencial) ? sincronizado : preferencial);

    /// <summary>The case's row in the PJe mapping: same process first, else same ePol number.</summary>
    private PjeMapeamentoItem? BuscarItemMapeamento(string? processo, string? numeroEpol)
    {
        // The store is loaded on every call, so the lookup sees the latest saved mapping.
        var itens = _pjeMapeamentoStore.Load().Items;
        var chaveProcesso = NormalizeProcessoNumber(processo);
        var chaveEpol = NormalizarNumeroEpol(numeroEpol);
        // Two passes mean a process match anywhere in the list beats an ePol match on an earlier
        // row. The Length checks stop an empty key from matching rows with blank fields, so a null
        // process searches by ePol only.
        return itens.FirstOrDefault(item => chaveProcesso.Length > 0 && NormalizeProcessoNumber(item.ProcessoNumero) == chaveProcesso)
            ?? itens.FirstOrDefault(item => chaveEpol.Length > 0 && NormalizarNumeroEpol(item.NumeroEpolExibicao) == chaveEpol);
    }

    /// <summary>
    /// Same two-pass rule as BuscarItemMapeamento, applied to the procedural index and its own
    /// field names.
    /// </summary>
    private IndiceProcessualItem? BuscarItemIndice(string? processo, string? numeroEpol)
    {
        var itens = _indiceProcessualStore.Load().Items;
        var chaveProcesso = NormalizeProcessoNumber(processo);
        var chaveEpol = NormalizarNumeroEpol(numeroEpol);
        return itens.FirstOrDefault(item => chaveProcesso.Length > 0 && NormalizeProcessoNumber(item.NumeroProcesso) == chaveProcesso)
            ?? itens.FirstOrDefault(item => chaveEpol.Length > 0 && NormalizarNumeroEpol(item.NumeroEpol) == chaveEpol);
    }

    /// <summary>PJe jurisdiction of the case (the given one, else mapping, else index), used to open its inbox.</summary>
    private string ResolverSubsecaoEndToEnd(string processo, string numeroEpol, string? subsecao = null)
    {
        // A given subsecao is used without looking at the mapping; otherwise the mapping row's
        // Jurisdicao is used.
        var jurisdicao = string.IsNullOrWhiteSpace(subsecao) ? BuscarItemMapeamento(processo, numeroEpol)?.Jurisdicao : subsecao;
        // When the chosen value is blank, the index row's Subsecao is used; when there is no index
        // row either, the result is the empty string, never null.
        return !string.IsNullOrWhiteSpace(jurisdicao) ? jurisdicao.Trim() : BuscarItemIndice(processo, numeroEpol)?.Subsecao?.Trim() ?? "";
    }

    /// <summary>
    /// A stored PJe link is used only when checked less than 12 hours ago, the same rule as the
    /// mapping grid's PJe button; null makes the caller query the process by number.
    /// </summary>
    private string? ResolverPjeUrlManifestacaoPrazo(string processo, string numeroEpol)
    {
        // Example: a link checked 11 hours ago is returned; one checked 13 hours ago falls through
        // to the index, which is held to the same 12-hour rule.
        var validade = TimeSpan.FromHours(12);
        var item = BuscarItemMapeamento(processo, numeroEpol);
        // A mapping row with a stale or blank link does not end the search; the index is still
        // tried.
        if (!string.IsNullOrWhiteSpace(item?.Url) && DateTime.Now - item.UltimaVerificacao < validade)
            return item.Url;

        var indice = BuscarItemIndice(processo, numeroEpol);
        return !string.IsNullOrWhiteSpace(indice?.PjeUrl) && DateTime.Now - indice.UltimaVerificacao < validade ? indice.PjeUrl : null;
    }

    /// <summary>
    /// Zero, negative or missing PrazoManifestacaoDias, or no matching row, all give null, so
    /// callers apply their own default.
    /// </summary>
    private int? ResolverPrazoManifestacaoMapeada(string processo, string numeroEpol)
        => BuscarItemMapeamento(processo, numeroEpol)?.PrazoManifestacaoDias is > 0 and var dias ? dias : null;

    /// <summary>
    /// Each character Path.GetInvalidFileNameChars reports becomes a space, then runs of whitespace
    /// collapse to one space and the ends are trimmed.
    /// </summary>
    private static string SanitizeFileNamePart(string value)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
            value = value.Replace(invalid, ' ');
        return Regex.Replace(value, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Only prefixes the description; validation and upload happen in CarregarPdfNoEpolAsync.
    /// </summary>
    private Task<AutomationPlaceholderResult> CarregarManifestacaoPrazoPdfNoEpolAsync(
        IBrowserAutomationService epolAutomation,
        string numeroEpol,
        string pdfPath,
        string prazoDescricao,
        CancellationToken token)
        => CarregarPdfNoEpolAsync(epolAutomation, numeroEpol, pdfPath, "Manifestação - prazo deferido de " + prazoDescricao, token);

    /// <summary>
    /// Uploads a PDF of this case (the file name must carry its ePol number) into the open ePol
    /// case and makes it available.
    /// </summary>
    private async Task<AutomationPlaceholderResult> CarregarPdfNoEpolAsync(
        IBrowserAutomationService epolAutomation,
        string numeroEpol,
        string pdfPath,
        string descricao,
        CancellationToken token)
    {
        // The name is checked here as well, because the cota flow reaches this method with a file
        // name it built itself. A mismatch returns a "Falha" result instead of throwing.
        if (!EpolDocumentIdentity.TryValidateFileName(pdfPath, numeroEpol, out var erro))
            return new AutomationPlaceholderResult("Falha", erro);

        return await _certidaoMovimentacaoService.CarregarEDisponibilizarPdfAsync(epolAutomation, numeroEpol, pdfPath, descricao, token);
    }

    /// <summary>
    /// Answers the mapping page's "sync-manifestacao-epol". A deferred deadline ("resolver_prazo",
    /// "pin") runs the End-to-End of the case with the document the page found; "resolver_cota"
    /// and an arquivamento run their resumable flows. It runs inside the operation that started the
    /// mapping (or the row's Resolver), so it uses that operation's token.
    /// </summary>
    private async Task<SyncManifestacaoEpolResult> HandleSyncManifestacaoEpolRequestedAsync(SyncManifestacaoEpolRequest req)
    {
        // Without a running operation there is no token to honour, so the request is refused and
        // the document id is echoed back to the page.
        if (_cts is null)
            return new SyncManifestacaoEpolResult { Erro = "Nenhuma operação em execução: pedido da página recusado.", DocumentoPjeId = req.DocumentoPjeId };
        var token = _cts?.Token ?? CancellationToken.None;
        // The first run of digits in Dias is used: "prazo de 60 dias" gives 60. No digits, or a
        // value too large for int, gives 0.
        var prazoDias = int.TryParse(Regex.Match(req.Dias, @"\d+").Value, out var dias) ? dias : 0;
        var processo = NormalizeProcessoNumber(req.Processo);
        // Ipl counts as an ePol number only when it contains a "20" year, a dot or slash, then 1
        // to 8 digits. Otherwise the number starts empty.
        var numeroEpol = Regex.IsMatch(req.Ipl, @"20\d{2}[./]\d{1,8}") ? NormalizarNumeroEpol(req.Ipl) : "";
        // "pin" carries the exact target; otherwise a document without the ePol number is resolved
        // by its process in the mapping, then in the index.
        if (numeroEpol.Length == 0 && !string.Equals(req.Acao, "pin", StringComparison.OrdinalIgnoreCase))
            numeroEpol = NormalizarNumeroEpol(BuscarItemMapeamento(processo, null)?.NumeroEpolExibicao ?? BuscarItemIndice(processo, null)?.NumeroEpol);
        // A "pin" without a recognizable ePol in Ipl ends here, because it skips the process
        // lookup.
        if (string.IsNullOrWhiteSpace(numeroEpol))
            return new SyncManifestacaoEpolResult { Erro = $"Número ePol não identificado para o processo {req.Processo}.", DocumentoPjeId = req.DocumentoPjeId };

        _logger.Info($"[Sync ePol] {req.Acao}: processo {processo}, ePol {numeroEpol}. {req.MotivoClassificacao}");
        var history = new OperationHistoryRecord { OperationType = "Sincronizar manifestação ePol", EpolNumber = numeroEpol, ProcessNumber = processo };
        var browser = await EnsureBrowserWindowAsync();
        // Cota is checked before arquivamento, so a "resolver_cota" action never reaches the
        // arquivamento test. Zero days falls back to 90 only for this flow.
        if (string.Equals(req.Acao, "resolver_cota", StringComparison.OrdinalIgnoreCase))
            return RegistrarSyncManifestacaoEpol(req, history, await ResolverCotaMinisterialAsync(req, browser, numeroEpol, processo, prazoDias > 0 ? prazoDias : 90, history, token));
        // Arquivamento is chosen either by an action name containing the word or by the exact
        // contextual decision "ARQUIVAMENTO_DETERMINADO".
        if (req.Acao.Contains("arquivamento", StringComparison.OrdinalIgnoreCase) || req.DecisaoContextual == "ARQUIVAMENTO_DETERMINADO")
            return RegistrarSyncManifestacaoEpol(req, history, await ResolverArquivamentoAsync(req, browser, numeroEpol, processo, history, token));

        // Switching to the End-to-End type makes this sync count like a batch resolution for
        // EpolPrazoManager.
        history.OperationType = EpolPrazoManager.TipoResolucaoEndToEnd;
        var e2e = await ExecutarManifestacaoPrazoEndToEndParaCasoAsync(
            numeroEpol, processo, browser, history, token, req.UrlDocumento, req.DocumentoPjeId, prazoDias, req.Subsecao);
        // Etapa tells the page the outcome: "pje_movido" on success, "pulado" when skipped, "erro"
        // otherwise. PrazoDias echoes the parsed value, 0 included.
        return RegistrarSyncManifestacaoEpol(req, history, new SyncManifestacaoEpolResult
        {
            Ok = e2e.Sucesso,
            ExpedienteMovido = e2e.Sucesso,
            // The manifestation is in ePol and a later step (the PJe move) did not finish.
            SucessoParcial = !e2e.Sucesso && e2e.EpolConcluido,
            Erro = e2e.Sucesso ? "" : e2e.Mensagem,
            PrazoDias = prazoDias,
            Etapa = e2e.Sucesso ? "pje_movido" : e2e.Pulado ? "pulado" : "erro",
            DocumentoPjeId = req.DocumentoPjeId
        });
    }

    /// <summary>
    /// Appends the page's request to the history with its result and the audit fields the page
    /// sends only to be recorded.
    /// </summary>
    private SyncManifestacaoEpolResult RegistrarSyncManifestacaoEpol(SyncManifestacaoEpolRequest req, OperationHistoryRecord history, SyncManifestacaoEpolResult resultado)
    {
        // Partial success is tested before "pulado", so a partial run is never recorded as
        // "Ignorado".
        history.Result = resultado.Ok ? "Sucesso" : resultado.SucessoParcial ? "Sucesso Parcial" : resultado.Etapa == "pulado" ? "Ignorado" : "Falha";
        var auditoria = new[]
        {
            ("Motivo", req.MotivoClassificacao), ("Evento", req.EventoGatilho), ("Documento âncora", req.DocumentoAncoraTitulo),
            ("Estado ePol", req.EstadoEpolContexto), ("Decisão", req.DecisaoContextual), ("Justificativa", req.JustificativaContextual),
            ("Consistência PJe/ePol", req.ConsistenciaPjeEpol)
        };
        // Empty audit fields are dropped and the step goes first. Example: "Etapa erro: <message>;
        // Motivo: <motivo>; Decisão: <decisão>".
        history.Observation = string.Join("; ", auditoria.Where(campo => !string.IsNullOrWhiteSpace(campo.Item2)).Select(campo => $"{campo.Item1}: {campo.Item2}")
            .Prepend(string.IsNullOrWhiteSpace(resultado.Erro) ? $"Etapa {resultado.Etapa}" : $"Etapa {resultado.Etapa}: {resultado.Erro}"));
        _historyStore.Append(history);
        return resultado;
    }

    /// <summary>
    /// Cota ministerial, resumed from its checkpoint: PJe document saved as PDF, uploaded to the
    /// ePol case, entrada "Cota a Cumprir" with the deadline, PJe expediente moved to the delegado.
    /// </summary>
    private async Task<SyncManifestacaoEpolResult> ResolverCotaMinisterialAsync(
        SyncManifestacaoEpolRequest req, BrowserWindow browser, string numeroEpol, string processo, int prazoDias, OperationHistoryRecord history, CancellationToken token)
    {
        // Without a checkpoint the flow starts at Detectada with no PDF path. With one, it resumes
        // at the saved step and reuses the saved PDF.
        var checkpoint = _cotaCheckpointStore.Find(req.DocumentoPjeId, processo);
        var cota = new CotaMinisterialProgresso
        {
            window = this, req = req, documentoPjeId = req.DocumentoPjeId, numeroEpol = numeroEpol, prazoDias = prazoDias,
            etapaAtual = checkpoint?.Etapa ?? CotaMinisterialEtapas.Detectada, pdfPath = checkpoint?.PdfPath ?? ""
        };
        // Saving the starting step at once means a checkpoint exists from the first request, even
        // before any step completes.
        AvancarCota(ref cota, cota.etapaAtual);

        // Steps are compared by Ordem, so each completed step is skipped when the flow is resumed.
        if (CotaMinisterialEtapas.Ordem(cota.etapaAtual) < CotaMinisterialEtapas.Ordem(CotaMinisterialEtapas.PdfSalvo))
        {
            // The PDF goes into Downloads under the sanitized ePol number, a name that still
            // carries the number CarregarPdfNoEpolAsync checks.
            cota.pdfPath = Path.Combine(AppPaths.DownloadsDirectory, SanitizeFileNamePart(numeroEpol) + " - cota ministerial.pdf");
            var erroPdf = await SalvarDocumentoPjeComoPdfAsync(browser, req.UrlDocumento, cota.pdfPath, token);
            if (erroPdf is not null)
                return ResultadoCota(ref cota, erroPdf);
            AvancarCota(ref cota, CotaMinisterialEtapas.PdfSalvo);
        }

        // The case sync runs on every request, resumed ones too, because the later steps act on
        // the open case page.
        var caso = await SearchAndSyncEpolCaseAsync(numeroEpol, history, token, ApplyManifestacaoPrazoCaseInfo);
        if (!string.Equals(caso.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
            return ResultadoCota(ref cota, caso.Observation);

        // The history observation left by the sync is taken as the case state and compared further
        // down with the Cota a Cumprir state.
        var estadoEpol = history.Observation;
        var epolAutomation = await EnsureEpolCaseAutomationAsync(browser, EpolCaseLinkTextBox.Text, token, requestOnDemandIfBlocked: false);
        // The delegate is read before the case changes, as in the End-to-End.
        var delegado = await _epolExtrator.ExtrairDelegadoDoCasoAsync(epolAutomation);

        // The upload is skipped when the checkpoint already reached UploadConcluido, which
        // prevents a second copy in the case.
        if (CotaMinisterialEtapas.Ordem(cota.etapaAtual) < CotaMinisterialEtapas.Ordem(CotaMinisterialEtapas.UploadConcluido))
        {
            var upload = await CarregarPdfNoEpolAsync(epolAutomation, numeroEpol, cota.pdfPath, "Cota Ministerial", token);
            if (upload.Result != "Sucesso")
                return ResultadoCota(ref cota, upload.Observation);
            AvancarCota(ref cota, CotaMinisterialEtapas.UploadConcluido);
        }

        if (CotaMinisterialEtapas.Ordem(cota.etapaAtual) < CotaMinisterialEtapas.Ordem(CotaMinisterialEtapas.EntradaConcluida))
        {
            // When the case is already in Cota a Cumprir, the entrada is not repeated, but the
            // step is still marked done.
            if (!string.Equals(estadoEpol?.Trim(), EpolMovimentacaoRulesService.EstadoCotaCumprir, StringComparison.OrdinalIgnoreCase))
            {
                _automation.SetBrowserAutomation(epolAutomation);
                var entrada = await _automation.ExecutarEntradaEpolAsync(
                    new EpolEntradaMovimentacaoRequest(EpolCaseLinkTextBox.Text, processo, prazoDias, EpolMovimentacaoRulesService.EstadoCotaCumprir), token);
                // This service reports success as "Concluído", not "Sucesso".
                if (entrada.Result != "Concluído")
                    return ResultadoCota(ref cota, "Entrada 'Cota a Cumprir' não concluída: " + entrada.Observation);
            }
            AvancarCota(ref cota, CotaMinisterialEtapas.EntradaConcluida);
        }

        // Moving has no checkpoint test of its own. A null from MoverExpedientePjeAsync counts as
        // moved, and that includes an expediente no longer in the inbox.
        var mover = await MoverExpedientePjeAsync(browser, epolAutomation, numeroEpol, processo, req.Subsecao, delegado, token);
        if (mover is not null)
            return ResultadoCota(ref cota, mover);
        AvancarCota(ref cota, CotaMinisterialEtapas.PjeMovido);
        var resultado = ResultadoCota(ref cota);
        // The delegado read before the upload is returned to the page only on this path.
        resultado.Delegado = delegado;
        return resultado;
    }

    /// <summary>
    /// Sets the step and persists it in one call. The ref parameter lets the caller's cota see the
    /// new step.
    /// </summary>
    private static void AvancarCota(ref CotaMinisterialProgresso cota, string etapa)
    {
        cota.etapaAtual = etapa;
        // The checkpoint is stored under the request's raw Processo, the same value the flow
        // passes to Find.
        cota.window._cotaCheckpointStore.Save(cota.documentoPjeId, cota.req.Processo, cota.numeroEpol, cota.prazoDias, etapa, cota.pdfPath);
    }

    /// <summary>
    /// Without an error, this only builds the result from the current step.
    /// </summary>
    private static SyncManifestacaoEpolResult ResultadoCota(ref CotaMinisterialProgresso cota, string? erro = null)
    {
        if (erro is not null)
        {
            // On an error the step is not advanced, so the saved checkpoint together with the
            // error points the next request at the step that failed.
            cota.window._cotaCheckpointStore.Save(cota.documentoPjeId, cota.req.Processo, cota.numeroEpol, cota.prazoDias, cota.etapaAtual, cota.pdfPath, erro);
            cota.window._logger.Warning($"[Cota Ministerial] ePol {cota.numeroEpol}, etapa {cota.etapaAtual}: {erro}");
        }

        var movido = cota.etapaAtual == CotaMinisterialEtapas.PjeMovido;
        return new SyncManifestacaoEpolResult
        {
            Ok = movido,
            ExpedienteMovido = movido,
            SucessoParcial = !movido && CotaMinisterialEtapas.Ordem(cota.etapaAtual) >= CotaMinisterialEtapas.Ordem(CotaMinisterialEtapas.UploadConcluido),
            Erro = erro ?? "",
            PrazoDias = cota.prazoDias,
            Etapa = cota.etapaAtual,
            DocumentoPjeId = cota.documentoPjeId
        };
    }

    /// <summary>
    /// Arquivamento, resumed from its checkpoint: decision saved as PDF, registered in the Andamento
    /// Processual of the ePol case (unless the checkpoint dispenses the ePol update), process remitted
    /// to the Judiciário by a Termo de Remessa in PJe.
    /// </summary>
    private async Task<SyncManifestacaoEpolResult> ResolverArquivamentoAsync(
        SyncManifestacaoEpolRequest req, BrowserWindow browser, string numeroEpol, string processo, OperationHistoryRecord history, CancellationToken token)
    {
        // Same resume pattern as the cota flow, with a separate checkpoint store.
        var checkpoint = _arquivamentoCheckpointStore.Find(req.DocumentoPjeId, processo);
        var arquivamento = new ArquivamentoProgresso
        {
            window = this, req = req, documentoPjeId = req.DocumentoPjeId, numeroEpol = numeroEpol,
            etapaAtual = checkpoint?.Etapa ?? ArquivamentoEtapas.Detectado, pdfPath = checkpoint?.PdfPath ?? "",
            tipoCasoEpol = string.IsNullOrWhiteSpace(req.TipoCasoEpol) ? checkpoint?.TipoCasoEpol ?? "" : req.TipoCasoEpol,
            dispensaAtualizacaoEpol = checkpoint?.EpolDispensado ?? false
        };
        AvancarArquivamento(ref arquivamento, arquivamento.etapaAtual);

        if (ArquivamentoEtapas.Ordem(arquivamento.etapaAtual) < ArquivamentoEtapas.Ordem(ArquivamentoEtapas.PdfSalvo))
        {
            // The name BrowserWindow's arquivamento upload accepts: "2024.1234567-arquivamento.pdf" in Downloads.
            arquivamento.pdfPath = Path.Combine(AppPaths.DownloadsDirectory, numeroEpol + "-arquivamento.pdf");
            // A save failure leaves the step at Detectado, so the next request tries the PDF
            // again.
            var erroPdf = await SalvarDocumentoPjeComoPdfAsync(browser, req.UrlDocumento, arquivamento.pdfPath, token);
            if (erroPdf is not null)
                return ResultadoArquivamento(ref arquivamento, erroPdf);
            AvancarArquivamento(ref arquivamento, ArquivamentoEtapas.PdfSalvo);
        }

        var caso = await SearchAndSyncEpolCaseAsync(numeroEpol, history, token, ApplyManifestacaoPrazoCaseInfo);
        if (!string.Equals(caso.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
            return ResultadoArquivamento(ref arquivamento, caso.Observation);

        // The case page is opened even when the ePol step is already done, because the step checks
        // come after it.
        var epolAutomation = await EnsureEpolCaseAutomationAsync(browser, EpolCaseLinkTextBox.Text, token, requestOnDemandIfBlocked: false);
        if (ArquivamentoEtapas.Ordem(arquivamento.etapaAtual) < ArquivamentoEtapas.Ordem(ArquivamentoEtapas.EpolAtualizado))
        {
            // With the update dispensed, nothing is registered in ePol, but the step still
            // advances to EpolAtualizado.
            if (!arquivamento.dispensaAtualizacaoEpol)
            {
                var upload = await _pjeMapeamentoService.RegistrarArquivamentoEpolAsync(epolAutomation, arquivamento.pdfPath, token);
                if (upload.Result != "Sucesso")
                    return ResultadoArquivamento(ref arquivamento, upload.Observation);
            }
            AvancarArquivamento(ref arquivamento, ArquivamentoEtapas.EpolAtualizado);
        }

        if (ArquivamentoEtapas.Ordem(arquivamento.etapaAtual) < ArquivamentoEtapas.Ordem(ArquivamentoEtapas.PjeRemetido))
        {
            // A link checked less than 12 hours ago is opened directly; null makes the helper look
            // up the process by number.
            if (!await AbrirProcessoPjeOuReconsultarAsync(ResolverPjeUrlManifestacaoPrazo(processo, numeroEpol), processo, token))
                return ResultadoArquivamento(ref arquivamento, $"Não foi possível abrir o processo {processo} no PJe.");
            var termo = await _automation.GerarTermoRemessaEscritoPjeAsync(processo, "Termo de Remessa ao Judiciário", "Termo de Remessa ao Judiciário",
                "Nesta data, faço a remessa destes autos ao Poder Judiciário.", token);
            // The termo's Erro is preferred, and Mensagem is used when Erro is null.
            if (!termo.Ok)
                return ResultadoArquivamento(ref arquivamento, termo.Erro ?? termo.Mensagem);
            AvancarArquivamento(ref arquivamento, ArquivamentoEtapas.PjeRemetido);
        }
        // Reached with or without work done here. The result is "remetido" only when the step is
        // PjeRemetido.
        return ResultadoArquivamento(ref arquivamento);
    }

    /// <summary>
    /// Same as AvancarCota, except that the case type and the dispensed flag are saved with the
    /// step and the error slot is cleared with null.
    /// </summary>
    private static void AvancarArquivamento(ref ArquivamentoProgresso arquivamento, string etapa)
    {
        arquivamento.etapaAtual = etapa;
        arquivamento.window._arquivamentoCheckpointStore.Save(arquivamento.documentoPjeId, arquivamento.req.Processo, arquivamento.numeroEpol,
            etapa, arquivamento.pdfPath, null, arquivamento.tipoCasoEpol, arquivamento.dispensaAtualizacaoEpol);
    }

    /// <summary>
    /// Mirrors ResultadoCota. Partial success starts once ePol has been updated (or the update
    /// dispensed), and PrazoDias is left unset.
    /// </summary>
    private static SyncManifestacaoEpolResult ResultadoArquivamento(ref ArquivamentoProgresso arquivamento, string? erro = null)
    {
        if (erro is not null)
        {
            arquivamento.window._arquivamentoCheckpointStore.Save(arquivamento.documentoPjeId, arquivamento.req.Processo, arquivamento.numeroEpol,
                arquivamento.etapaAtual, arquivamento.pdfPath, erro, arquivamento.tipoCasoEpol, arquivamento.dispensaAtualizacaoEpol);
            arquivamento.window._logger.Warning($"[Arquivamento] ePol {arquivamento.numeroEpol}, etapa {arquivamento.etapaAtual}: {erro}");
        }

        var remetido = arquivamento.etapaAtual == ArquivamentoEtapas.PjeRemetido;
        return new SyncManifestacaoEpolResult
        {
            Ok = remetido,
            ExpedienteMovido = remetido,
            SucessoParcial = !remetido && ArquivamentoEtapas.Ordem(arquivamento.etapaAtual) >= ArquivamentoEtapas.Ordem(ArquivamentoEtapas.EpolAtualizado),
            Erro = erro ?? "",
            Etapa = arquivamento.etapaAtual,
            DocumentoPjeId = arquivamento.documentoPjeId
        };
    }

    /// <summary>Saves the PJe document at the URL as a PDF by the browser's silent print; null when saved, else the error.</summary>
    private static async Task<string?> SalvarDocumentoPjeComoPdfAsync(BrowserWindow browser, string url, string pdfPath, CancellationToken token)
    {
        // A blank URL returns an error without touching the browser.
        if (string.IsNullOrWhiteSpace(url))
            return "URL do documento PJe não informada.";
        try
        {
            // The browser's boolean becomes null on success or a fixed message on failure.
            return await browser.OpenAndSaveDirectPdfPopupAsync(url, pdfPath, token) ? null : "Não foi possível salvar o PDF do documento PJe.";
        }
        finally
        {
            // The protocol popup is closed whether the save succeeded, failed or threw.
            browser.FecharPopupProtocoloSeAtivo();
        }
    }

    /// <summary>
    /// Moves the PJe expediente to the delegado's inbox, as the End-to-End does; null when moved (or
    /// no longer in the inbox), else the error.
    /// </summary>
    private async Task<string?> MoverExpedientePjeAsync(
        BrowserWindow browser, IBrowserAutomationService epolAutomation, string numeroEpol, string processo, string subsecao, string delegado, CancellationToken token)
    {
        // The current page is kept while _mapeamentoPjeEmCurso is set, and the process window is
        // preferred.
        await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: _mapeamentoPjeEmCurso, preferProcessoWindow: true);
        // The login wait runs only when Chrome CDP is not in use.
        if (!UseChromeCdp())
            await browser.WaitForPjeLoginCompletionAsync(token);
        // The pattern both checks for null and binds the session used by the orchestrator.
        if (browser.PjeAutomationService is not { } pjeAutomation)
            return "Sessão de automação PJe (WebView2) não está pronta.";

        var integracao = await _automacaoEndToEndOrchestrator.ExecutarFluxoMoverParaDelegadoAsync(
            new IntegracaoMovimentacaoContexto
            {
                NumeroCasoEpol = numeroEpol,
                NumeroProcessoPje = processo,
                Subsecao = ResolverSubsecaoEndToEnd(processo, numeroEpol, subsecao),
                DelegadoEpol = delegado
            },
            epolAutomation,
            pjeAutomation,
            token);
        // Any failing step other than "localizar_processo" returns MotivoErro, or a fixed message
        // when MotivoErro is blank.
        return integracao.Sucesso || string.Equals(integracao.EtapaFalha, "localizar_processo", StringComparison.OrdinalIgnoreCase)
            ? null
            : string.IsNullOrWhiteSpace(integracao.MotivoErro) ? "Expediente não movido no PJe." : integracao.MotivoErro;
    }

    /// <summary>
    /// Answers the mapping page's "consultar-status-epol": opens the case (by number, else by the
    /// given link), reads its state and records it in the mapping. Unless the page keeps the ePol
    /// for a following sync, the PJe tab is shown again.
    /// </summary>
    private async Task<ConsultarStatusEpolResult> HandleConsultarStatusEpolRequestedAsync(ConsultarStatusEpolRequest req)
    {
        // Refused without a running operation, just like the sync request.
        if (_cts is null)
            return new ConsultarStatusEpolResult { Erro = "Nenhuma operação em execução: pedido da página recusado.", Processo = req.Processo };
        var token = _cts?.Token ?? CancellationToken.None;
        // Here the index is searched before the mapping, the reverse of the order in the sync
        // handler. Both searches use the process only.
        var numeroEpol = !string.IsNullOrWhiteSpace(req.NumeroEpol)
            ? req.NumeroEpol.Trim()
            : BuscarItemIndice(req.Processo, null)?.NumeroEpol ?? BuscarItemMapeamento(req.Processo, null)?.NumeroEpolExibicao ?? "";
        var resultado = new ConsultarStatusEpolResult { NumeroEpol = numeroEpol, Processo = req.Processo, EpolUrl = req.EpolUrl };
        EpolCaseInfo? info = null;
        var url = req.EpolUrl;
        if (!string.IsNullOrWhiteSpace(numeroEpol))
        {
            var history = new OperationHistoryRecord { OperationType = "Consultar status ePol", EpolNumber = numeroEpol, ProcessNumber = req.Processo };
            // The callback copies the case info and URL into the locals; any URL sent by the page
            // is replaced.
            var caso = await SearchAndSyncEpolCaseAsync(numeroEpol, history, token, (caseInfo, caseUrl) => (info, url) = (caseInfo, caseUrl));
            (history.Result, history.Observation) = (caso.Result, caso.Observation);
            _historyStore.Append(history);
            // A sync that is not "Sucesso" discards any info the callback stored, so only a
            // confirmed read reaches the mapping.
            if (!string.Equals(caso.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                info = null;
            // The observation is kept as a provisional error. It is either put into the failure
            // message or cleared on success.
            resultado.Erro = caso.Observation;
        }
        else if (!string.IsNullOrWhiteSpace(url))
        {
            // An invalid link falls back to the raw URL the page sent.
            url = CanonicalizarEpolCaseInfoUrl(url) ?? url;
            var epolAutomation = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), url, token);
            _automation.SetBrowserAutomation(epolAutomation);
            // The case page must be stable before the data is captured; the Peças tab is not
            // selected.
            await WaitForStableEpolCasePageAsync(epolAutomation, token, selectPecasTab: false);
            info = await _automation.CapturarDadosCasoEpolAsync(token, autoSelectTipoAndExecute: false);
        }

        // A case read without a state counts as a failure, just like no read at all.
        if (info is null || string.IsNullOrWhiteSpace(info.Estado))
        {
            // The message depends on whether the page gave any way to find the case, a number or a
            // link. Otherwise the earlier observation is appended after a fixed message.
            resultado.Erro = string.IsNullOrWhiteSpace(numeroEpol) && string.IsNullOrWhiteSpace(url)
                ? $"Caso ePol do processo {req.Processo} não identificado."
                : "Situação do caso ePol não lida. " + resultado.Erro;
            return resultado;
        }

        // The mapping is updated with the number read from ePol, which may be blank, and with the
        // final URL.
        AtualizarMapeamentoComStatusEpolConsultado(req.Processo, info.NumeroEpol, info, url);
        // With ManterEpolAtivoParaSincronizacao set, the ePol page stays open for the sync request
        // that follows.
        if (!req.ManterEpolAtivoParaSincronizacao)
            await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: true);

        resultado.Ok = true;
        resultado.Erro = "";
        resultado.StatusEpol = info.Estado;
        // EmAndamentoEpol comes from the state text alone, through EstadoEpolIndicaCasoAtivo.
        resultado.EmAndamentoEpol = EstadoEpolIndicaCasoAtivo(info.Estado);
        // Blank values read from ePol fall back to the number and process that were used for the
        // search.
        resultado.NumeroEpol = string.IsNullOrWhiteSpace(info.NumeroEpol) ? numeroEpol : info.NumeroEpol;
        resultado.Processo = string.IsNullOrWhiteSpace(info.Processo) ? req.Processo : info.Processo;
        resultado.EpolUrl = url;
        return resultado;
    }
}
