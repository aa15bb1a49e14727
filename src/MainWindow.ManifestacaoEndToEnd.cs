/*
 * Resolves a deadline manifestation for one ePol case from start to finish. It syncs the case,
 * checks the last piece, and makes sure the manifestation is available in ePol, either because the
 * Judiciary already loaded it or by downloading it from PJe and uploading it. It then moves the
 * PJe expediente to the delegate's box. Two click handlers start the flow through
 * ExecuteOperationAsync; the mapping-row handler also resumes archiving and Cota Ministerial items
 * through HandleSyncManifestacaoEpolRequestedAsync. The main method and the PJe download helper
 * share one convention: an action text starting with "ePol preservado" means the manifestation was
 * not made available in ePol.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SolvaLio.Controls;
using SolvaLio.Models;
using SolvaLio.Services;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfDataObject = System.Windows.DataObject;
using WpfDataFormats = System.Windows.DataFormats;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfImageViewerWindow = SolvaLio.Controls.ImageViewerWindow;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;

namespace SolvaLio;

public partial class MainWindow
{
    /// <summary>
    /// Gets its result in a fixed order: sync and screen the case, extract the delegate, validate
    /// the last piece, settle the ePol side, then move the process in PJe. Early exits before any
    /// ePol change pass true as the second flag of the result; later failures pass false and carry
    /// the process number. The preferred document URL, id and deadline are forwarded only to
    /// BaixarECarregarManifestacaoPrazoDoPjeAsync, and the preferred subsection only to
    /// ResolverSubsecaoEndToEnd. The handlers in this file pass none of them.
    /// </summary>
    private async Task<ManifestacaoPrazoEndToEndResultado> ExecutarManifestacaoPrazoEndToEndParaCasoAsync(
        string numeroEpol,
        string? numeroProcessoPreferencial,
        BrowserWindow browser,
        OperationHistoryRecord history,
        CancellationToken token,
        string? documentoUrlPreferencial = null,
        string? documentoPjeIdPreferencial = null,
        int prazoPreferencial = 0,
        string? subsecaoPreferencial = null)
    {
        // The case state checked below is read from history.Observation after this call, so the
        // sync must run before that check.
        var caso = await SearchAndSyncEpolCaseAsync(
            numeroEpol,
            history,
            token,
            ApplyManifestacaoPrazoCaseInfo,
            autoSyncManifestacoesFeitas: true,
            autoIdentificarTerminoMinisterial: true,
            autoResolverCotaMinisterialPendente: true,
            allowDelegadoInputUpdate: false);

        // The sync result is compared to "Sucesso" ignoring case; any other text skips the case
        // and appends the sync's observation to the message.
        if (!string.Equals(caso.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
        {
            var mensagem = $"[End-to-End] ePol {numeroEpol} pulado: não foi possível abrir/sincronizar o caso. {caso.Observation}";
            _logger.Warning(mensagem);
            return new ManifestacaoPrazoEndToEndResultado(false, true, mensagem, "", "");
        }

        var estadoEpol = history.Observation;
        // A case already in definitive remittance is skipped before the browser automation is
        // touched.
        if (_epolMovimentacaoRules.EstadoRemessaDefinitiva(estadoEpol))
        {
            var mensagem = $"[End-to-End] ePol {numeroEpol} pulado: caso em remessa definitiva ({estadoEpol}).";
            _logger.Warning(mensagem);
            return new ManifestacaoPrazoEndToEndResultado(false, true, mensagem, "", "");
        }

        // Picks between the caller's preferred process number and the one recorded in history; an
        // empty or blank choice ends the flow because PJe cannot be searched without it.
        var processo = EscolherProcessoEndToEnd(numeroProcessoPreferencial, history.ProcessNumber);
        if (string.IsNullOrWhiteSpace(processo))
        {
            var mensagem = $"[End-to-End] ePol {numeroEpol} pulado: processo PJe nao foi identificado no caso ePol.";
            _logger.Warning(mensagem);
            return new ManifestacaoPrazoEndToEndResultado(false, true, mensagem, "", "");
        }

        // Passes false so a blocked ePol session is not requested on demand here.
        var epolAutomation = await EnsureEpolCaseAutomationAsync(browser, EpolCaseLinkTextBox.Text, token, requestOnDemandIfBlocked: false);
        var acaoEpol = "ePol preservado";

        // The delegate is required for the PJe move context below. Its absence is reported as a
        // failure rather than a skip because the process is already known.
        var delegadoEpol = await _epolExtrator.ExtrairDelegadoDoCasoAsync(epolAutomation);
        if (string.IsNullOrWhiteSpace(delegadoEpol))
        {
            var mensagem = $"[End-to-End] ePol {numeroEpol}: não foi possível identificar o delegado antes de alterar o caso.";
            _logger.Warning(mensagem);
            return new ManifestacaoPrazoEndToEndResultado(false, false, mensagem, processo, "");
        }

        _logger.Info("[End-to-End] Validando a última peça após varrer todas as páginas do caso ePol.");
        // Finds the highest folio of the case. Its outcome decides whether ePol may be changed at
        // all.
        var maiorFolha = await _epolPecasDownloadService.CalcularMaiorFolhaAsync(epolAutomation, null, false, token, true);
        // Both this branch and the next keep acaoEpol starting with "ePol preservado". That makes
        // epolConcluido false later, but the flow still falls through to the PJe move.
        if (!maiorFolha.Ok)
        {
            var mensagemFolha = maiorFolha.Erro ?? "Não foi possível identificar a última peça do ePol.";
            _logger.Warning($"[End-to-End] {mensagemFolha} Abortando disponibilização/upload no ePol e seguindo para mover o PJe.");
            acaoEpol = "ePol preservado porque a última peça não foi identificada";
            // Continua para mover o PJe, garantindo o arquivamento.
        }
        else if (!UltimaPecaPermiteResolverManifestacao(maiorFolha))
        {
            var mensagemFolha = $"Última peça do ePol é '{maiorFolha.UltimaPecaNome}', que não é Certidão Movimentação nem Comprovante de Protocolo.";
            _logger.Warning($"[End-to-End] {mensagemFolha} Abortando disponibilização/upload no ePol e seguindo para mover o PJe.");
            acaoEpol = "ePol preservado porque a última peça não é Certidão Movimentação nem Comprovante de Protocolo";
            // Continua para mover o PJe, garantindo o arquivamento.
        }
        else
        {
            _logger.Success($"[End-to-End] Última peça validada: {maiorFolha.UltimaPecaNome}");
            _logger.Info($"[End-to-End] Verificando manifestação Carregada pelo Judiciário no ePol {numeroEpol} nos últimos 7 dias.");
            // Searches ePol for a manifestation loaded by the Judiciary and tries to make it
            // available. The outcomes are checked in order: already available, made available now,
            // found but failed, search incomplete, and absent, where only absent leads to the PJe
            // download.
            var certidaoResultado = await _certidaoMovimentacaoService.DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(
                epolAutomation,
                numeroEpol,
                token,
                processo);
            if (certidaoResultado.Ok && certidaoResultado.JaDisponibilizada)
            {
                acaoEpol = "manifestação de prazo deferida já estava disponibilizada no ePol";
                _logger.Info($"[End-to-End] Manifestação de prazo deferida já estava disponibilizada no ePol {numeroEpol}. Nenhum download ou upload foi necessário.");
            }
            else if (certidaoResultado.Ok && certidaoResultado.Disponibilizado)
            {
                acaoEpol = "manifestação carregada pelo Judiciário disponibilizada no ePol";
            }
            else
            {
                // A manifestation that exists but could not be made available stops the flow, so
                // no second copy is downloaded and uploaded.
                if (certidaoResultado.Encontrada)
                {
                    // Message fallback chain: Erro first, then Mensagem, then a fixed text when
                    // both are null.
                    var falha = certidaoResultado.Erro ?? certidaoResultado.Mensagem ?? "A manifestação foi encontrada no ePol, mas não pôde ser disponibilizada.";
                    var registroFalha = $"[End-to-End] ePol {numeroEpol}: {falha}";
                    _logger.Warning(registroFalha);
                    return new ManifestacaoPrazoEndToEndResultado(false, false, registroFalha, processo, "");
                }

                // When the search could not cover the whole period, absence is not proven, so
                // download and upload are refused.
                if (!certidaoResultado.BuscaCompleta)
                {
                    var motivoIncompleto = certidaoResultado.Erro ?? certidaoResultado.Mensagem ?? "Não foi possível confirmar a ausência da manifestação recente no ePol.";
                    var registroIncompleto = $"[End-to-End] ePol {numeroEpol}: {motivoIncompleto} Download e upload bloqueados para evitar duplicidade.";
                    _logger.Warning(registroIncompleto);
                    return new ManifestacaoPrazoEndToEndResultado(false, false, registroIncompleto, processo, "");
                }

                var motivoAusencia = certidaoResultado.Erro ?? certidaoResultado.Mensagem ?? "Manifestação carregada pelo Judiciário não encontrada nos últimos 7 dias.";
                _logger.Info($"[End-to-End] {motivoAusencia} Buscando documento recente no PJe.");
                // Downloads the recent PJe document and uploads it to ePol. The returned AcaoEpol
                // becomes the ePol action whether or not it succeeded, unless the flow returns.
                var resolverPjeResultado = await BaixarECarregarManifestacaoPrazoDoPjeAsync(
                    browser,
                    epolAutomation,
                    numeroEpol,
                    processo,
                    history,
                    token,
                    documentoUrlPreferencial,
                    documentoPjeIdPreferencial,
                    prazoPreferencial);

                // Three outcomes: success, a soft failure where ePol stays untouched but PJe is
                // still moved, and a hard failure that returns without moving PJe.
                if (resolverPjeResultado.Sucesso)
                {
                    acaoEpol = resolverPjeResultado.AcaoEpol;
                }
                else if (resolverPjeResultado.PreservarEpolEMoverPje)
                {
                    // Não havia documento recente de prazo deferido no PJe.
                    // Não é uma falha real; mover o expediente mesmo assim e registrar que o ePol foi preservado.
                    acaoEpol = resolverPjeResultado.AcaoEpol;
                    _logger.Warning(resolverPjeResultado.Mensagem);
                    // Continua normalmente para o movimento do PJe.
                }
                else
                {
                    _logger.Warning(resolverPjeResultado.Mensagem);
                    return new ManifestacaoPrazoEndToEndResultado(false, false, resolverPjeResultado.Mensagem, processo, "");
                }
            }
        }

        var subsecaoEpol = ResolverSubsecaoEndToEnd(processo, numeroEpol, subsecaoPreferencial);
        // Every kept ePol action starts with "ePol preservado"; any other means the manifestation is in ePol.
        var epolConcluido = !acaoEpol.StartsWith("ePol preservado", StringComparison.Ordinal);
        // VerificarManifestacaoNoEpol and DryRun=false make the orchestrator run a real move with
        // the manifestation check enabled, using the delegate extracted above.
        var contextoIntegracao = new IntegracaoMovimentacaoContexto
        {
            NumeroCasoEpol = numeroEpol,
            NumeroProcessoPje = processo,
            Subsecao = subsecaoEpol,
            DelegadoEpol = delegadoEpol,
            VerificarManifestacaoNoEpol = true,
            DryRun = false
        };

        // Opens the first-grade PJe, keeping the current page while a PJe mapping is in progress
        // and preferring the process window.
        await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: _mapeamentoPjeEmCurso, preferProcessoWindow: true);
        // The login/certificate wait runs only on the WebView2 path; with Chrome CDP it is
        // skipped.
        if (!UseChromeCdp())
        {
            _logger.Info("[End-to-End] Aguardando login/certificado do PJe antes de abrir a caixa.");
            await browser.WaitForPjeLoginCompletionAsync(token);
        }

        var pjeAutomation = browser.PjeAutomationService;
        if (pjeAutomation is null)
        {
            _logger.Error("Sessão de automação PJe (WebView2) não está pronta.");
            // Passes epolConcluido so the caller can tell that the ePol side already finished even
            // though PJe could not be used.
            return new ManifestacaoPrazoEndToEndResultado(false, false, "Sessão de automação PJe (WebView2) não está pronta.", processo, "", epolConcluido);
        }

        // Locates the process in the PJe box and moves it toward the delegate. Failures carry the
        // stage name in EtapaFalha.
        var integracao = await _automacaoEndToEndOrchestrator.ExecutarFluxoMoverParaDelegadoAsync(
            contextoIntegracao,
            epolAutomation,
            pjeAutomation,
            token);

        if (!integracao.Sucesso)
        {
            // Only the stage name "localizar_processo" (case-insensitive) turns a failure into
            // success; the success results omit the epolConcluido argument.
            if (string.Equals(integracao.EtapaFalha, "localizar_processo", StringComparison.OrdinalIgnoreCase))
            {
                // Processo não localizado na caixa de entrada: provavelmente já movido manualmente.
                // Não há nada a fazer: sucesso idempotente.
                var msgJaMovido = $"[End-to-End] Processo {processo} não localizado na caixa de entrada do PJe (provavelmente já movido manualmente). Tratando como concluído.";
                _logger.Success(msgJaMovido);
                return new ManifestacaoPrazoEndToEndResultado(true, false, msgJaMovido, processo, integracao.CaixaDestinoPje);
            }

            // A blank MotivoErro is replaced by a fixed text so the history never records an empty
            // reason.
            var motivo = string.IsNullOrWhiteSpace(integracao.MotivoErro)
                ? "Sincronização End-to-End não concluída."
                : integracao.MotivoErro;
            _logger.Warning($"[End-to-End] Falha ao mover {processo}: {motivo}");
            return new ManifestacaoPrazoEndToEndResultado(false, false, motivo, processo, integracao.CaixaDestinoPje, epolConcluido);
        }

        // The summary joins the ePol action text with the destination box, so preserved cases say
        // why ePol was left alone.
        var msg = $"End-to-End concluido: {acaoEpol} e expediente movido para {integracao.CaixaDestinoPje}.";
        return new ManifestacaoPrazoEndToEndResultado(true, false, msg, processo, integracao.CaixaDestinoPje);
    }

    /// <summary>
    /// Resolves the case typed in the ePol input box. It validates the number, then runs the
    /// end-to-end flow inside ExecuteOperationAsync, which supplies the cancellation token bound to
    /// the stop button.
    /// </summary>
    private async void RunManifestacaoPrazoResolver_Click(object sender, RoutedEventArgs e)
    {
        // Clears any earlier error mark before validating, so a valid retry does not stay
        // highlighted.
        ManifestacaoPrazoEpolInput.SetError(false);
        if (!ManifestacaoPrazoEpolInput.IsValid)
        {
            ManifestacaoPrazoEpolInput.SetError(true);
            ShowValidationError("Informe um numero ePol valido para resolver a manifestacao.");
            return;
        }

        var numeroEpol = ManifestacaoPrazoEpolInput.EpolNumber;
        // The history record is passed into the flow, which reads and writes it, for example the
        // state read from Observation after the sync.
        var history = new OperationHistoryRecord
        {
            OperationType = EpolPrazoManager.TipoResolucaoEndToEnd,
            EpolNumber = numeroEpol,
            Observation = "Resolucao individual via botao"
        };

        await ExecuteOperationAsync(
            RobotState.Moving,
            ManifestacaoPrazoStopButton,
            history,
            async token =>
            {
                var browser = await EnsureBrowserWindowAsync();
                // No preferred process is passed, so the process number must come from what the
                // sync put into history.
                var resultado = await ExecutarManifestacaoPrazoEndToEndParaCasoAsync(numeroEpol, null, browser, history, token);
                // Copies the process number back only when one was resolved, so a skip before
                // identification keeps the history's previous value.
                if (!string.IsNullOrWhiteSpace(resultado.ProcessNumber))
                {
                    history.ProcessNumber = resultado.ProcessNumber;
                }

                if (resultado.Sucesso)
                {
                    // A successful resolution removes the matching row from the PJe mapping by
                    // ePol number or process.
                    RemoverItemMapeamentoPorNumeroEpolOuProcesso(numeroEpol, resultado.ProcessNumber);
                    return new AutomationPlaceholderResult("Sucesso", resultado.Mensagem);
                }

                // Skips map to "Ignorado" and every other failure to "Falha".
                return new AutomationPlaceholderResult(resultado.Pulado ? "Ignorado" : "Falha", resultado.Mensagem);
            });
    }

    /// <summary>
    /// Handles a mapping row's resolve button. Checks run in order: ambiguous or contextual-review
    /// items only open the process URL, a missing ePol number stops with an error, then archiving
    /// items and Cota Ministerial items resume from their saved stage, and anything else runs the
    /// end-to-end flow. An item with several flags takes the first matching branch.
    /// </summary>
    private async void ResolverManifestacaoMapeamentoRow_Click(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a PjeMapeamentoItem is handled; any other sender is ignored
        // silently.
        if (sender is not Button { Tag: PjeMapeamentoItem item })
        {
            return;
        }

        // Review items are never automated here: the reason is logged and the process page is
        // opened for manual handling, or nothing happens when the URL is blank.
        if (item.EhCotaMinisterialAmbigua || item.EhRevisaoContextual)
        {
            _logger.Warning($"[Contexto Processual] Revisão manual para {item.ProcessoNumero}: {item.JustificativaContextual ?? item.MotivoClassificacaoCota}");
            if (!string.IsNullOrWhiteSpace(item.Url))
            {
                var browser = await EnsureBrowserWindowAsync();
                await browser.OpenPjeProcessUrlAsync(item.Url);
            }

            return;
        }

        var numeroEpol = item.NumeroEpolExibicao;
        if (string.IsNullOrWhiteSpace(numeroEpol))
        {
            ShowValidationError("Numero ePol nao identificado para esta manifestacao.");
            return;
        }

        // An archiving item resumes from its saved stage through the host's arquivamento, which opens
        // the process in the Processo PJe tab for the Termo de Remessa.
        if (item.EhArquivamento)
        {
            // Archiving cannot resume without the process URL, so a blank URL stops before any
            // operation is started.
            if (string.IsNullOrWhiteSpace(item.Url))
            {
                ShowValidationError("URL do processo PJe não identificada para retomar o arquivamento.");
                return;
            }

            var history = new OperationHistoryRecord
            {
                OperationType = "Retomar arquivamento judicial",
                EpolNumber = numeroEpol,
                ProcessNumber = item.ProcessoNumero,
                Observation = $"Documento PJe {item.DocumentoPjeId}; etapa {item.EtapaArquivamento}"
            };

            await ExecuteOperationAsync(
                RobotState.Moving,
                ManifestacaoPrazoStopButton,
                history,
                async token =>
                {
                    // The host finds the saved checkpoint by document id: take it from the saved mapping when the row lost it.
                    var salvo = BuildPjeMapeamentoCache().FirstOrDefault(i => i.ProcessoNumero == item.ProcessoNumero && !string.IsNullOrWhiteSpace(i.DocumentoPjeId));
                    // The ??= assignments fill the id and URL only when they are null. An empty
                    // string already on the row is kept, and the first saved entry with the same
                    // process number and a non-blank id is the source.
                    item.DocumentoPjeId ??= salvo?.DocumentoPjeId;
                    item.DocumentoPjeUrl ??= salvo?.DocumentoPjeUrl;
                    var resultado = await HandleSyncManifestacaoEpolRequestedAsync(PjeMapeamentoService.PedidoSync(item));
                    // Only a completed remittance removes the row. Otherwise the reached stage and
                    // error are merged back into the saved mapping so the next retry can resume.
                    if (resultado.ExpedienteMovido)
                    {
                        RemoverItemMapeamentoPorNumeroEpolOuProcesso(numeroEpol, item.ProcessoNumero);
                        return new AutomationPlaceholderResult("Sucesso", "Arquivamento atualizado no ePol e remetido ao Judiciário.");
                    }

                    // Stage and error are written onto the row before MergeAndSave, so the merged
                    // and re-applied mapping shows where the next retry will resume.
                    item.EtapaArquivamento = resultado.Etapa;
                    item.ErroArquivamento = resultado.Erro;
                    var mergedModel = _pjeMapeamentoStore.MergeAndSave(new[] { item });
                    ApplyPjeMapeamentoData(mergedModel);
                    // A partial success is reported as "Sucesso Parcial"; anything else that did
                    // not move the expediente is "Falha" with the host's error.
                    return new AutomationPlaceholderResult(resultado.SucessoParcial ? "Sucesso Parcial" : "Falha", resultado.Erro);
                });
            return;
        }

        if (item.EhCotaMinisterial)
        {
            // Cota Ministerial items are resumed with a request built field by field from the row
            // instead of PjeMapeamentoService.PedidoSync.
            var history = new OperationHistoryRecord
            {
                OperationType = "Retomar Cota Ministerial",
                EpolNumber = numeroEpol,
                ProcessNumber = item.ProcessoNumero,
                Observation = $"Documento PJe {item.DocumentoPjeId}; etapa {item.EtapaCota}"
            };

            await ExecuteOperationAsync(
                RobotState.Moving,
                ManifestacaoPrazoStopButton,
                history,
                async token =>
                {
                    // Null row fields become empty strings, except DecisaoContextual, which
                    // defaults to "RETOMAR", and the deadline, which defaults to 90. For example,
                    // PrazoCotaDias 60 gives Dias "60 dias" and null gives "90 dias".
                    var request = new SyncManifestacaoEpolRequest
                    {
                        Processo = item.ProcessoNumero,
                        Ipl = numeroEpol,
                        Dias = $"{item.PrazoCotaDias ?? 90} dias",
                        UrlDocumento = item.DocumentoPjeUrl ?? "",
                        Subsecao = item.SubsecaoExibicao,
                        Acao = "resolver_cota",
                        DocumentoPjeId = item.DocumentoPjeId ?? "",
                        MotivoClassificacao = item.MotivoClassificacaoCota ?? "",
                        EventoGatilho = item.EventoGatilho ?? "",
                        DocumentoAncoraTitulo = item.DocumentoAncoraTitulo ?? "",
                        EstadoEpolContexto = item.EstadoEpolContexto ?? "",
                        DecisaoContextual = item.DecisaoContextual ?? "RETOMAR",
                        JustificativaContextual = item.JustificativaContextual ?? "",
                        ConsistenciaPjeEpol = item.ConsistenciaPjeEpol ?? ""
                    };
                    var resultado = await HandleSyncManifestacaoEpolRequestedAsync(request);
                    if (resultado.ExpedienteMovido)
                    {
                        RemoverItemMapeamentoPorNumeroEpolOuProcesso(numeroEpol, item.ProcessoNumero);
                        return new AutomationPlaceholderResult("Sucesso", "Cota Ministerial retomada e concluída.");
                    }

                    // As in the archiving branch, the reached stage and error are saved back so
                    // the row shows progress and can be retried.
                    item.EtapaCota = resultado.Etapa;
                    item.ErroCota = resultado.Erro;
                    var merged = _pjeMapeamentoStore.MergeAndSave(new[] { item });
                    ApplyPjeMapeamentoData(merged);
                    return new AutomationPlaceholderResult(resultado.SucessoParcial ? "Sucesso Parcial" : "Falha", resultado.Erro);
                });
            return;
        }

        // The default path is the same end-to-end flow as the input button, but it passes the
        // row's process number as the preferred process.
        var historyEndToEnd = new OperationHistoryRecord
        {
            OperationType = EpolPrazoManager.TipoResolucaoEndToEnd,
            EpolNumber = numeroEpol,
            ProcessNumber = item.ProcessoNumero,
            Observation = "Resolucao individual pela lista"
        };

        await ExecuteOperationAsync(
            RobotState.Moving,
            ManifestacaoPrazoStopButton,
            historyEndToEnd,
            async token =>
            {
                var browser = await EnsureBrowserWindowAsync();
                var resultado = await ExecutarManifestacaoPrazoEndToEndParaCasoAsync(
                    numeroEpol,
                    item.ProcessoNumero,
                    browser,
                    historyEndToEnd,
                    token);
                if (!string.IsNullOrWhiteSpace(resultado.ProcessNumber))
                {
                    historyEndToEnd.ProcessNumber = resultado.ProcessNumber;
                }

                if (resultado.Sucesso)
                {
                    RemoverItemMapeamentoPorNumeroEpolOuProcesso(numeroEpol, resultado.ProcessNumber);
                    return new AutomationPlaceholderResult("Sucesso", resultado.Mensagem);
                }

                return new AutomationPlaceholderResult(resultado.Pulado ? "Ignorado" : "Falha", resultado.Mensagem);
            });
    }

    /// <summary>
    /// Allows resolution when the last ePol piece is flagged as a Certidão Movimentação, or when
    /// its name contains both "Comprovante" and "Protocolo" ignoring case. For example,
    /// "Comprovante de Protocolo" passes and "Comprovante de Envio" fails. A null name is treated
    /// as empty and fails.
    /// </summary>
    private static bool UltimaPecaPermiteResolverManifestacao(EpolMaiorFolhaResultado resultado)
    {
        if (resultado.UltimaPecaEhCertidaoMovimentacao)
        {
            return true;
        }

        var nome = resultado.UltimaPecaNome ?? "";
        return nome.Contains("Comprovante", StringComparison.OrdinalIgnoreCase)
            && nome.Contains("Protocolo", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches the recent deferred-deadline document from the Processo PJe tab, saves it to
    /// Downloads as "&lt;ePol&gt; - &lt;N&gt; dias.pdf", rechecks ePol, and uploads it only when
    /// the manifestation is still proven absent. Only the no-recent-document exit sets the second
    /// flag of the result, which the caller treats as preserve ePol but still move PJe. Every other
    /// failure stops the caller.
    /// </summary>
    private async Task<ManifestacaoPrazoEpolResolverResultado> BaixarECarregarManifestacaoPrazoDoPjeAsync(
        BrowserWindow browser,
        IBrowserAutomationService epolAutomation,
        string numeroEpol,
        string processo,
        OperationHistoryRecord history,
        CancellationToken token,
        string? documentoUrlPreferencial = null,
        string? documentoPjeIdPreferencial = null,
        int prazoPreferencial = 0)
    {
        // With Chrome CDP this path returns a hard failure at once, since it needs the internal
        // browser's Processo PJe tab.
        if (UseChromeCdp())
        {
            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Download da manifestacao pelo fluxo Resolver ainda depende da aba Processo PJe do navegador interno.",
                "ePol preservado");
        }

        var pjeAberto = await AbrirProcessoPjeOuReconsultarAsync(
            ResolverPjeUrlManifestacaoPrazo(processo, numeroEpol),
            processo,
            token);
        if (!pjeAberto)
        {
            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Nao foi possivel abrir o processo " + processo + " no PJe para baixar a manifestacao.",
                "ePol preservado");
        }

        // The tab must exist and expose a WebView2 automation service before _automation is bound
        // to it.
        await browser.EnsureProcessoPjeTabAsync();
        if (browser.ProcessoPjeAutomationService is null)
        {
            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Aba Processo PJe aberta, mas automacao WebView2 nao esta pronta.",
                "ePol preservado");
        }

        // Points the shared _automation at the Processo PJe tab, so the document trigger below
        // runs in that tab.
        _automation.SetWebViewAutomation(browser.ProcessoPjeAutomationService);
        // Deadline precedence: a positive preferred value, then the mapped deadline, then 90. For
        // example, preferred 0 with no mapped value gives 90, and preferred 0 with mapped 60 gives
        // 60.
        var prazoSugerido = prazoPreferencial > 0
            ? prazoPreferencial
            : ResolverPrazoManifestacaoMapeada(processo, numeroEpol) ?? 90;
        var tempName = SanitizeFileNamePart(numeroEpol) + " - download temporario.pdf";
        // True only for an absolute http or https URL whose path contains "listProcessoCompleto",
        // "documento" or "resource", ignoring case. Relative, null or other-scheme URLs fall back
        // to searching the page.
        var usarImpressaoDiretaRecente =
            Uri.TryCreate(documentoUrlPreferencial, UriKind.Absolute, out var documentoUriPreferencial)
            && (documentoUriPreferencial.Scheme == Uri.UriSchemeHttp
                || documentoUriPreferencial.Scheme == Uri.UriSchemeHttps)
            && (documentoUriPreferencial.AbsolutePath.Contains(
                    "listProcessoCompleto",
                    StringComparison.OrdinalIgnoreCase)
                || documentoUriPreferencial.AbsolutePath.Contains(
                    "documento",
                    StringComparison.OrdinalIgnoreCase)
                || documentoUriPreferencial.AbsolutePath.Contains(
                    "resource",
                    StringComparison.OrdinalIgnoreCase));

        // Stays null on the direct-print path. The null check in the pop-up branch relies on that.
        Task<string>? automaticDownloadTask = null;
        PjeManifestacaoPrazoDownloadResult downloadResult;
        if (usarImpressaoDiretaRecente)
        {
            _logger.Info(
                $"[End-to-End] Reutilizando documento PJe já identificado na análise contextual: {documentoPjeIdPreferencial ?? "(sem ID)"}.");
            // Built locally from the suggested deadline and the preferred URL instead of scanning
            // the PJe page, so the URL branch below prints that document directly.
            downloadResult = new PjeManifestacaoPrazoDownloadResult(
                true,
                null,
                true,
                false,
                null,
                null,
                prazoSugerido,
                false,
                documentoUrlPreferencial);
        }
        else
        {
            // The download listener is prepared before the page action is triggered, so it is
            // already waiting when a download starts.
            automaticDownloadTask = browser.PrepareNextAutomaticDownloadAsync(
                tempName,
                AppPaths.DownloadsDirectory,
                token);
            downloadResult = await _automation.AcionarDownloadDocumentoPrazoDeferidoRecenteAsync(prazoSugerido, token);
        }
        // Fails when the lookup failed, or when it neither triggered a download nor produced a
        // URL. The prepared download is cleared first so a later download is not captured under
        // this temp name.
        if (!downloadResult.Ok || (!downloadResult.DownloadAcionado && string.IsNullOrWhiteSpace(downloadResult.DocumentoUrl)))
        {
            browser.ClearPreparedAutomaticDownload();
            // Only the no-recent-document case becomes the soft failure that lets the caller still
            // move PJe.
            if (downloadResult.SemDocumentoRecente)
            {
                return new ManifestacaoPrazoEpolResolverResultado(
                    false,
                    true,
                    "[End-to-End] Nenhum documento recente de prazo deferido foi encontrado no PJe para " + processo + "; ePol preservado.",
                    "ePol preservado porque nao havia documento recente no PJe");
            }

            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Falha ao localizar documento de manifestacao no PJe: " + downloadResult.Erro,
                "ePol preservado");
        }

        string baixado;
        try
        {
            // Both save routes write to the same temp file in Downloads, which is renamed below.
            var popupTempPath = Path.Combine(AppPaths.DownloadsDirectory, tempName);
            // When a URL is known, the prepared download is dropped and the PDF is produced by
            // printing the page silently in WebView2.
            if (!string.IsNullOrWhiteSpace(downloadResult.DocumentoUrl))
            {
                browser.ClearPreparedAutomaticDownload();
                _logger.Info(
                    "[End-to-End] Salvando a manifestacao pela impressao silenciosa do WebView2, sem acionar o download do PDF.js.");
                if (!await browser.OpenAndSaveDirectPdfPopupAsync(
                        downloadResult.DocumentoUrl,
                        popupTempPath,
                        token))
                {
                    return new ManifestacaoPrazoEpolResolverResultado(
                        false,
                        false,
                        "[End-to-End] Nao foi possivel imprimir automaticamente o PDF da manifestacao do PJe.",
                        "ePol preservado");
                }

                baixado = popupTempPath;
            }
            else
            {
                // Races the prepared download, a protocol pop-up and a 20-second delay. If nothing
                // happens within 20 seconds, the delay wins and the pop-up state decides.
                var popupTask = browser.AguardarTrocaParaPopupProtocoloAsync(TimeSpan.FromSeconds(20));
                var timeoutFallbackTask = Task.Delay(TimeSpan.FromSeconds(20), token);
                // The task is null only on the direct-print path. Reaching here with it null means
                // that path produced no usable URL.
                if (automaticDownloadTask is null)
                {
                    return new ManifestacaoPrazoEpolResolverResultado(
                        false,
                        false,
                        "[End-to-End] O documento contextual não forneceu uma URL utilizável para impressão.",
                        "ePol preservado");
                }

                var firstFinished = await Task.WhenAny(automaticDownloadTask, popupTask, timeoutFallbackTask);
                if (ReferenceEquals(firstFinished, automaticDownloadTask))
                {
                    baixado = await automaticDownloadTask;
                }
                else
                {
                    // An already active pop-up counts even when the delay or a cancellation
                    // finished first; the pop-up task is awaited only when it won the race.
                    var popupReady = browser.PopupProtocoloAtivo || (ReferenceEquals(firstFinished, popupTask) && await popupTask);
                    if (!popupReady)
                    {
                        browser.ClearPreparedAutomaticDownload();
                        return new ManifestacaoPrazoEpolResolverResultado(
                            false,
                            false,
                            "[End-to-End] O PJe nao iniciou o download nem abriu o pop-up do documento.",
                            "ePol preservado");
                    }

                    browser.ClearPreparedAutomaticDownload();
                    _logger.Info("[End-to-End] Pop-up do documento detectado. Salvando o PDF gerado via WebView2, sem dialogo do Windows.");
                    if (!await browser.SalvarPopupProtocoloComoPdfAsync(popupTempPath, token))
                    {
                        return new ManifestacaoPrazoEpolResolverResultado(
                            false,
                            false,
                            "[End-to-End] Nao foi possivel salvar automaticamente o PDF do pop-up do PJe.",
                            "ePol preservado");
                    }
                    baixado = popupTempPath;
                }
            }
        }
        finally
        {
            // Runs on every exit from the try, including the early returns and exceptions, so a
            // protocol pop-up is never left open.
            browser.FecharPopupProtocoloSeAtivo();
        }

        // Takes the detected deadline, else the suggested one, and replaces zero or negative
        // values with 90. For example, a detected 0 becomes 90, and a null with suggested 60 stays
        // 60.
        var prazoDias = downloadResult.PrazoDias ?? prazoSugerido;
        if (prazoDias <= 0)
        {
            prazoDias = 90;
        }

        // The file name carries the deadline, for example "<sanitized ePol> - 60 dias.pdf", and
        // the same "60 dias" text is passed to the upload.
        var finalPath = Path.Combine(
            AppPaths.DownloadsDirectory,
            SanitizeFileNamePart(numeroEpol) + " - " + prazoDias + " dias.pdf");
        // The rename is skipped when the saved file already has the final name. Otherwise an older
        // final file is deleted and the move overwrites.
        if (!string.Equals(baixado, finalPath, StringComparison.OrdinalIgnoreCase))
        {
            if (File.Exists(finalPath))
            {
                File.Delete(finalPath);
            }

            File.Move(baixado, finalPath, true);
        }
        _logger.Success($"[End-to-End] Manifestacao salva em Downloads: {finalPath}");

        _logger.Info("[End-to-End] Ativando a aba Caso ePol para carregar e disponibilizar a manifestação.");
        // The ePol case tab must be active again before the ePol automation searches and uploads.
        await browser.EnsureEpolCaseTabAsync();

        _logger.Info("[End-to-End] Revalidando a primeira página recente do ePol antes do upload.");
        // Repeats the ePol search after the download because the Judiciary may have loaded the
        // manifestation meanwhile; uploading then would create a duplicate.
        var resultadoDepoisDownload = await _certidaoMovimentacaoService.DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(
            epolAutomation,
            numeroEpol,
            token,
            processo);
        // Success without upload. DocumentPath still points at the downloaded PDF, which stays in
        // Downloads.
        if (resultadoDepoisDownload.Ok && (resultadoDepoisDownload.Disponibilizado || resultadoDepoisDownload.JaDisponibilizada))
        {
            history.DocumentPath = finalPath;
            return new ManifestacaoPrazoEpolResolverResultado(
                true,
                false,
                $"[End-to-End] A manifestação carregada pelo Judiciário foi localizada na revalidação e disponibilizada no ePol {numeroEpol}; o PDF baixado não foi enviado novamente.",
                "manifestação carregada pelo Judiciário disponibilizada no ePol");
        }

        // A manifestation found but not made available, or a search that was not complete, blocks
        // the upload with the same reasoning as the first check.
        if (resultadoDepoisDownload.Encontrada || !resultadoDepoisDownload.BuscaCompleta)
        {
            var motivo = resultadoDepoisDownload.Erro
                ?? resultadoDepoisDownload.Mensagem
                ?? "A revalidação do ePol não permitiu confirmar com segurança a ausência da manifestação.";
            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Upload bloqueado após revalidação: " + motivo,
                "ePol preservado para evitar duplicidade");
        }

        // Uploads the renamed PDF with the deadline text, for example "90 dias"; the upload result
        // counts as success only when it equals "Sucesso" ignoring case.
        var resultadoUpload = await CarregarManifestacaoPrazoPdfNoEpolAsync(
            epolAutomation,
            numeroEpol,
            finalPath,
            $"{prazoDias} dias",
            token);
        if (!string.Equals(resultadoUpload.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
        {
            return new ManifestacaoPrazoEpolResolverResultado(
                false,
                false,
                "[End-to-End] Falha ao carregar/disponibilizar manifestacao no ePol: " + resultadoUpload.Observation,
                "ePol preservado");
        }

        // DocumentPath is recorded only on the two success exits, never on a blocked or failed
        // upload.
        history.DocumentPath = finalPath;
        return new ManifestacaoPrazoEpolResolverResultado(
            true,
            false,
            "[End-to-End] Manifestacao baixada do PJe e disponibilizada no ePol " + numeroEpol + ".",
            "manifestacao baixada do PJe e disponibilizada no ePol");
    }
}
