/*
 * Finishes a PJe filing whose form is already filled. It clicks Protocolar, waits for the
 * post-protocol screen, and reads the protocol data. Then, as the settings allow, it saves the
 * receipt PDF and posts it to ePol, updates the ePol case progress, writes the remittance term in
 * PJe, moves the ePol case, and concludes the pending ePol2 task.
 * FinalizarCadastroPjeEAtualizarEpolAsync runs these helpers in that order, and the first failure
 * ends the run with a step code and flags showing what had finished. The shared _automation target
 * is switched between the PJe tab, the ProcessoPje tab and the ePol pages, so each step points it
 * at the right page before calling it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.WebSockets;
using Microsoft.Web.WebView2.Core;
using SolvaLio.Controls;
using SolvaLio.Models;
using SolvaLio.Services;
using Process = System.Diagnostics.Process;

namespace SolvaLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a result whose first flag is true when every enabled step finished; a failed task
    /// conclusion still counts as success but is marked partial. Protocol and extraction always
    /// run. The settings then pick the receipt branch or the plain ePol update, and decide whether
    /// the term, the movement and the task steps run.
    /// </summary>
    private async Task<FinalizarCadastroPjeResult> FinalizarCadastroPjeEAtualizarEpolAsync(string epolNumber, OperationHistoryRecord history, CadastroMovimentacaoSnapshot movimentacaoCadastro, CancellationToken token)
    {
        // Every message of this run is gathered here and returned in the result. The local Log
        // writes each message both here and to the window log.
        var log = new List<string>();
        // This is resolved before the try block, so an exception thrown here reaches the caller
        // instead of becoming an EXCECAO result.
        var termoConfig = ResolveCadastroTermoRemessaPjeConfig(movimentacaoCadastro);
        // These locals are captured by Fail and by the catch block, so any early return or
        // exception still reports how far the flow got.
        PjeProtocoloResult? dadosPJe = null;
        bool telaProtocoloFechada = false;
        bool epolAtualizado = false;
        bool comprovanteSalvo = false;
        bool comprovanteDisponibilizadoEpol = false;
        bool termoRemessaGerado = false;
        bool movimentacaoEpolExecutada = false;
        string? movimentacaoEpolResultado = null;
        // Null means the task step was never attempted; false means it was attempted and not
        // concluded.
        bool? tarefaEpolAtualizada = null;
        string? tarefaEpolResultado = null;
        bool sucessoParcial = false;
        string? caminhoComprovante = null;
        PjeTermoRemessaResult? termoRemessaFinal = null;

        try
        {
            var winBrowserPosProtocolo = await PrepararPjeParaProtocoloAsync(Log);
            var protocolar = await ClicarProtocolarAsync(winBrowserPosProtocolo, Log, token);
            // A failed click ends the run before any data exists, so every progress flag is false.
            if (!protocolar.Ok) return Fail("CLICAR_PROTOCOLAR", protocolar.Erro, false, false, false, false, null);

            // The wait runs only when the button was really clicked, the setting asks for it, and
            // the internal WebView2 browser is in use. If the screen was already open, no click
            // happened and nothing is waited for.
            if (protocolar.BotaoClicado && _settings.PjeWaitProcessoPjeAfterProtocol && !UseChromeCdp())
            {
                var erroTransicao = await AguardarTelaPosProtocoloAsync(winBrowserPosProtocolo, Log, token);
                if (erroTransicao is not null)
                    return Fail("AGUARDAR_PROCESSO_PJE", erroTransicao, false, false, false, false, null);
            }
            else if (protocolar.BotaoClicado && UseChromeCdp())
            {
                // Under Chrome/CDP no wait was armed, so extraction simply runs on the current
                // tab.
                Log("Modo Chrome/CDP ativo; a continuidade pós-protocolo será tentada na guia atual.");
            }
            else if (protocolar.BotaoClicado)
            {
                // This branch is the internal browser with the wait setting off. The wait armed in
                // PrepararPjeParaProtocoloAsync is cancelled because nothing will await it.
                winBrowserPosProtocolo?.CancelarEsperaPosProtocolo();
            }

            // Extraction runs in every mode. It reads from whatever target
            // AguardarTelaPosProtocoloAsync may have pointed _automation at.
            dadosPJe = await ExtrairDadosProtocoloAsync(Log, token);
            if (!dadosPJe.Ok) return Fail("EXTRAIR_DADOS_PJE", dadosPJe.Erro, false, false, false, false, null);

            // Without the receipt option, the popup is closed and ePol is optionally updated. With
            // it, the receipt is saved and uploaded before any progress update.
            if (!_settings.PjeDisponibilizarComprovanteEpol)
            {
                var winBrowser = await EnsureBrowserWindowAsync();
                // The popup is closed only if it is open. A failed close does not stop the flow;
                // it only leaves telaProtocoloFechada false.
                if (winBrowser.PopupProtocoloAtivo)
                {
                    Log("Fechando a janela de resultado da protocolação (popup inicial).");
                    var finalizacao = await _automation.FecharTelaProtocoloPjeAsync(token);
                    telaProtocoloFechada = finalizacao.Ok && finalizacao.Fechado;
                }

                if (!_settings.PjeUpdateEpolAfterProtocol)
                {
                    Log("Atualização automática do ePol desativada nas configurações.");
                }
                else
                {
                    var searchEpol = await SincronizarCasoEpolDoCadastroAsync(epolNumber, history, isFinalClosureAttempt: false, token);
                    // Any result other than "Sucesso" (case-insensitive) fails the step, with the
                    // search observation as the error.
                    if (!string.Equals(searchEpol.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                        return Fail("SINCRONIZAR_CASO_EPOL", searchEpol.Observation, true, telaProtocoloFechada, false, false, null);

                    var epolUpdateResult = await AtualizarAndamentoCasoEpolAsync(dadosPJe, Log, token);
                    epolAtualizado = epolUpdateResult.Ok;
                    if (!epolAtualizado)
                        return Fail("ATUALIZAR_EPOL", epolUpdateResult.Erro, true, telaProtocoloFechada, false, false, null);
                }
            }
            else
            {
                // The receipt is saved whatever the update setting says.
                var comprovante = await SalvarComprovanteProtocoloAsync(dadosPJe, log, Log, token);
                caminhoComprovante = comprovante.Caminho;
                telaProtocoloFechada = comprovante.TelaFechada;
                if (comprovante.Etapa is not null)
                    return Fail(comprovante.Etapa, comprovante.Erro, true, false, false, false, null);
                // This is reached only when the helper returned a null step, which it does only
                // after the PDF was validated.
                comprovanteSalvo = true;

                // In this branch the disabled setting only logs. The case sync and the receipt
                // upload below still run; only the progress update further down is skipped.
                if (!_settings.PjeUpdateEpolAfterProtocol)
                {
                    Log("Atualização automática do ePol desativada nas configurações.");
                }

                // The case is synced before the upload, so the receipt goes to the case found for
                // epolNumber.
                var searchEpol = await SincronizarCasoEpolDoCadastroAsync(epolNumber, history, isFinalClosureAttempt: true, token);
                if (!string.Equals(searchEpol.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                    return Fail("SINCRONIZAR_CASO_EPOL", searchEpol.Observation, true, telaProtocoloFechada, false, false, null);

                Log("Disponibilizando comprovante de protocolo no ePol.");
                // The null-forgiving path is sound here: a successful save returns a path that
                // ValidarPdfSalvo already found non-empty and existing.
                var disponibilizar = await DisponibilizarComprovanteProtocoloEpolAsync(
                    epolNumber,
                    caminhoComprovante!,
                    dadosPJe,
                    history,
                    token);
                if (!string.Equals(disponibilizar.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                    return Fail("DISPONIBILIZAR_COMPROVANTE_EPOL", disponibilizar.Observation, true, telaProtocoloFechada, false, false, null);

                comprovanteDisponibilizadoEpol = true;
                Log("Comprovante de protocolo disponibilizado no ePol.");

                if (_settings.PjeUpdateEpolAfterProtocol)
                {
                    var epolUpdateResult = await AtualizarAndamentoCasoEpolAsync(dadosPJe, Log, token);
                    epolAtualizado = epolUpdateResult.Ok;
                    if (!epolAtualizado)
                        return Fail("ATUALIZAR_EPOL", epolUpdateResult.Erro, true, telaProtocoloFechada, false, false, null);
                }
            }

            // A missing process number is sent as an empty string, and the PJe search in the
            // helper decides whether that fails.
            if (_settings.PjeGenerateRemittanceTermAfterProtocol)
            {
                var termo = await GerarTermoRemessaPjeAsync(dadosPJe.NumeroProcesso ?? "", termoConfig, log, Log, token);
                termoRemessaFinal = termo.Termo;
                if (termo.Etapa is not null)
                    return Fail(termo.Etapa, termo.Erro, true, telaProtocoloFechada, epolAtualizado, false, termoRemessaFinal);
                termoRemessaGerado = true;
            }
            else
            {
                Log("Geração automática do termo de remessa PJe desativada nas opções do fluxo de cadastro.");
            }

            if (_settings.CadastroMovimentarEpolAposAndamento)
            {
                // The movement needs the snapshot's movement type, term and entry deadline.
                // Without it the step fails before touching ePol.
                if (movimentacaoCadastro is null)
                    return Fail(
                        "VALIDAR_MOVIMENTACAO_EPOL",
                        "As opções da movimentação pós-cadastro não foram preservadas.",
                        true,
                        telaProtocoloFechada,
                        epolAtualizado,
                        termoRemessaGerado,
                        termoRemessaFinal);

                Log("Iniciando a última etapa: movimentação do caso ePol.");
                var movimentacaoResultado = await MovimentarEpolAposCadastroAsync(
                    epolNumber,
                    dadosPJe,
                    history,
                    movimentacaoCadastro,
                    Log,
                    token);
                // Both values are stored before the Ok check, so a failed movement still reports
                // whether the exit ran and what it said.
                movimentacaoEpolExecutada = movimentacaoResultado.MovimentacaoExecutada;
                movimentacaoEpolResultado = movimentacaoResultado.Mensagem;
                if (!movimentacaoResultado.Ok)
                    return Fail(
                        movimentacaoResultado.EtapaErro ?? "MOVIMENTAR_EPOL",
                        movimentacaoResultado.Mensagem,
                        true,
                        telaProtocoloFechada,
                        epolAtualizado,
                        termoRemessaGerado,
                        termoRemessaFinal);
                // Only a movement that really ran marks the case as renewed. The link comes from
                // the text box, which the movement sync may have replaced with the canonical URL.
                if (movimentacaoResultado.MovimentacaoExecutada)
                {
                    MarkVencidoRenovacaoConcluida(epolNumber, EpolCaseLinkTextBox.Text);
                    Log("[Cadastro/Movimentação] Caso marcado como renovado na lista de casos ePol.");
                }
            }
            else
            {
                Log("Movimentação automática do ePol desativada nas opções do fluxo de cadastro.");
            }

            // Apreciação on either the movement label or the term label makes the task eligible
            // when movement is enabled.
            bool deveAtualizarTarefa = movimentacaoCadastro is not null &&
                (EpolMovimentacaoRulesService.EhApreciacao(movimentacaoCadastro.MovementTypeLabel) ||
                 EpolMovimentacaoRulesService.EhApreciacao(movimentacaoCadastro.RemittanceTermLabel));

            // The task runs when the snapshot asks for it, or when movement is enabled and the
            // labels indicate apreciação. For example, with movement disabled,
            // SalvarTarefaPosRemessa false and an apreciação label, the task is skipped.
            if (movimentacaoCadastro is not null &&
                (movimentacaoCadastro.SalvarTarefaPosRemessa ||
                 (_settings.CadastroMovimentarEpolAposAndamento && deveAtualizarTarefa)))
            {
                Log(_settings.CadastroMovimentarEpolAposAndamento
                    ? "Iniciando conclusão da tarefa após a movimentação."
                    : "Movimentação desativada. Iniciando conclusão da tarefa após a atualização do ePol.");
                var resultadoTarefa = await ConcluirTarefaAposCadastroAsync(epolNumber, movimentacaoCadastro, Log, token);
                tarefaEpolAtualizada = resultadoTarefa.Atualizada;
                tarefaEpolResultado = resultadoTarefa.Mensagem;
                // A task that could not be concluded does not fail the run. It sets
                // sucessoParcial, which the final result turns into an error message and the step
                // code CONCLUIR_TAREFA_EPOL while Ok stays true.
                sucessoParcial = resultadoTarefa.SucessoParcial;
            }
            else
            {
                Log("Conclusão automática de tarefa não solicitada para este cadastro.");
            }

            Log(sucessoParcial
                ? "Fluxo finalizado com sucesso parcial: as etapas anteriores foram concluídas, mas a tarefa requer ação manual."
                : "Fluxo finalizado com sucesso.");
            return new FinalizarCadastroPjeResult(
                true,
                true,
                telaProtocoloFechada,
                epolAtualizado,
                termoRemessaGerado,
                dadosPJe,
                log,
                sucessoParcial ? tarefaEpolResultado : null,
                termoRemessaFinal,
                comprovanteSalvo,
                caminhoComprovante,
                comprovanteDisponibilizadoEpol,
                sucessoParcial ? "CONCLUIR_TAREFA_EPOL" : null,
                movimentacaoEpolExecutada,
                movimentacaoEpolResultado,
                sucessoParcial,
                tarefaEpolAtualizada,
                tarefaEpolResultado);
        }
        catch (Exception ex)
        {
            // Cancellation lands here too, since only ConcluirTarefaAposCadastroAsync rethrows it,
            // so a cancelled run returns an EXCECAO result instead of throwing. Extraction counts
            // as done only if dadosPJe was read and was Ok.
            return new FinalizarCadastroPjeResult(
                false,
                dadosPJe?.Ok ?? false,
                telaProtocoloFechada,
                epolAtualizado,
                termoRemessaGerado,
                dadosPJe,
                log,
                ex.Message,
                termoRemessaFinal,
                comprovanteSalvo,
                caminhoComprovante,
                comprovanteDisponibilizadoEpol,
                "EXCECAO",
                movimentacaoEpolExecutada,
                movimentacaoEpolResultado,
                sucessoParcial,
                tarefaEpolAtualizada,
                tarefaEpolResultado);
        }

        // A local function, so it can append to this run's log list while also showing each
        // message in the window.
        void Log(string message)
        {
            log.Add(message);
            AddLog(message);
        }

        // The screen, ePol and term flags are passed in explicitly at each failure point. The
        // receipt, movement and task fields are read from the captured locals as they stand.
        FinalizarCadastroPjeResult Fail(string etapa, string? erro, bool dadosExtraidos, bool telaFechada, bool epolOk, bool termoGerado, PjeTermoRemessaResult? termoRemessa)
            => new(false, dadosExtraidos, telaFechada, epolOk, termoGerado, dadosPJe, log, erro, termoRemessa, comprovanteSalvo, caminhoComprovante, comprovanteDisponibilizadoEpol, etapa, movimentacaoEpolExecutada, movimentacaoEpolResultado, sucessoParcial, tarefaEpolAtualizada, tarefaEpolResultado);
    }

    /// <summary>Opens the PJe tab for the Protocolar click; the internal browser also arms the post-protocol wait.</summary>
    private async Task<BrowserWindow?> PrepararPjeParaProtocoloAsync(Action<string> Log)
    {
        Log("Preparando aba PJe para protocolo.");
        // The filled form holding the Protocolar button stays open: no reload of the PJe home.
        await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: true);
        // This stays null under Chrome/CDP, which is why every caller uses null-conditional calls
        // on it.
        BrowserWindow? winBrowserPosProtocolo = null;
        if (!UseChromeCdp())
        {
            winBrowserPosProtocolo = await EnsureBrowserWindowAsync();
            // The wait is armed here, before ClicarProtocolarAsync clicks. It is cancelled later
            // when no wait will follow.
            winBrowserPosProtocolo.PrepararEsperaPosProtocolo();
        }
        return winBrowserPosProtocolo;
    }

    private async Task<ProtocolarCadastroPjeResult> ClicarProtocolarAsync(BrowserWindow? winBrowserPosProtocolo, Action<string> Log, CancellationToken token)
    {
        Log("Clicando no botão Protocolar.");
        var protocolar = await _automation.ProtocolarCadastroPjeAsync(token);
        // A failed click or a missing button disarms the post-protocol wait, so no armed wait is
        // left behind.
        if (!protocolar.Ok) { winBrowserPosProtocolo?.CancelarEsperaPosProtocolo(); return protocolar; }
        if (!protocolar.BotaoClicado)
        {
            winBrowserPosProtocolo?.CancelarEsperaPosProtocolo();
        }
        // BotaoClicado false with Ok true means the post-protocol screen was already showing, so
        // no click was needed.
        Log(protocolar.BotaoClicado
            ? "Botão Protocolar acionado no PJe."
            : "Tela pós-protocolo já estava aberta. Seguindo para extração dos dados.");
        return protocolar;
    }

    /// <summary>
    /// Waits for the post-protocol popup or ProcessoPje tab and points the automation at the tab;
    /// null when it appeared, else the timeout message.
    /// </summary>
    private async Task<string?> AguardarTelaPosProtocoloAsync(BrowserWindow? winBrowserPosProtocolo, Action<string> Log, CancellationToken token)
    {
        // Under Chrome/CDP no prepared window is passed in, so the current internal window is
        // used.
        var winBrowser = winBrowserPosProtocolo ?? await EnsureBrowserWindowAsync();
        Log("Aguardando abertura da tela pós-protocolo.");
        // The configured timeout is clamped to 5–180 seconds. For example, 300 becomes 180 and 0
        // becomes 5.
        if (!await winBrowser.AguardarTransicaoPosProtocoloAsync(TimeSpan.FromSeconds(Math.Clamp(_settings.PjeProtocolTimeoutSeconds, 5, 180)), token))
            return $"A tela pós-protocolo não abriu dentro do timeout. Aba ativa: {winBrowser.CurrentUrl}. PJe: {winBrowser.PjeCurrentUrl}. ProcessoPje: {winBrowser.ProcessoPjeCurrentUrl}.";

        // A popup leaves the current automation target alone. For the tab, the PJe session is
        // synced first and then _automation is pointed at the ProcessoPje tab for extraction.
        if (winBrowser.PopupProtocoloAtivo)
        {
            Log("Janela auxiliar pós-protocolo detectada.");
        }
        else
        {
            Log("Aba ProcessoPje detectada.");
            await winBrowser.SincronizarSessaoPjeParaAbaProcessoAsync();
            Log("Sessão do PJe sincronizada com ProcessoPje.");
            if (winBrowser.ProcessoPjeAutomationService != null)
                _automation.SetWebViewAutomation(winBrowser.ProcessoPjeAutomationService);
        }
        return null;
    }

    private async Task<PjeProtocoloResult> ExtrairDadosProtocoloAsync(Action<string> Log, CancellationToken token)
    {
        Log("Aguardando tela pós-protocolo.");
        // Extraction uses the current _automation target, which is either the PJe page or the
        // ProcessoPje tab set just before.
        var dadosPJe = await _automation.ExtrairDadosProtocoloPjeAsync(token);
        if (!dadosPJe.Ok) return dadosPJe;

        // Stored in a field as well as returned, so the manual-filing flow can reuse the extracted
        // data.
        _cadastroManualDadosPJe = dadosPJe;
        // The manual-filing fields are UI state, so they are filled on the dispatcher thread.
        // A representation number with no matching case leaves the case fields untouched. A
        // null number is searched as an empty string.
        Dispatcher.Invoke(() =>
        {
            CadastroManualProcessoTextBox.Text = dadosPJe.NumeroProcesso ?? "";
            CadastroManualOrgaoTextBox.Text = dadosPJe.OrgaoJulgador ?? "";
            var matchingCase = FindCaseByNumber(dadosPJe.NumeroRepresentacao ?? "");
            if (matchingCase is not null)
            {
                PreencherManualFromCase(matchingCase);
                AppendCadastroManualTrace($"Informações do caso ePol preenchidas para {dadosPJe.NumeroRepresentacao}.");
            }
        });
        return dadosPJe;
    }

    /// <summary>
    /// The callback applies the found case to the window without creating a new record, and
    /// switches to the ePol tab.
    /// </summary>
    private Task<AutomationPlaceholderResult> SincronizarCasoEpolDoCadastroAsync(string epolNumber, OperationHistoryRecord history, bool isFinalClosureAttempt, CancellationToken token)
        => SearchAndSyncEpolCaseAsync(
            epolNumber,
            history,
            token,
            (info, _) => ApplyEpolCaseInfo(info, createIfMissing: false, switchToEpolAba: true),
            sendRemittance: true,
            promptOnMissingCase: true,
            isFinalClosureAttempt: isFinalClosureAttempt);

    private async Task<EpolUpdateResult> AtualizarAndamentoCasoEpolAsync(PjeProtocoloResult dadosPJe, Action<string> Log, CancellationToken token)
    {
        var winBrowser = await EnsureBrowserWindowAsync();
        // The case page is opened from the link text box, and _automation is pointed at it.
        // Earlier steps left it on a PJe page.
        var epolAutomation = await EnsureEpolCaseAutomationAsync(winBrowser, EpolCaseLinkTextBox.Text, token);
        _automation.SetBrowserAutomation(epolAutomation);
        Log("Atualizando ePol.");
        Log("[EPol/Caso] Atualizando Andamento Processual.");
        var epolUpdateResult = await _automation.AtualizarAndamentoProcessualEpolAsync(dadosPJe, token);
        if (epolUpdateResult.Ok)
            Log("Andamento Processual do ePol atualizado e salvo.");
        return epolUpdateResult;
    }

    /// <summary>
    /// Saves the protocol receipt as a validated PDF and closes the viewer. Etapa is null on
    /// success; on failure it names the step, with Erro as its message.
    /// </summary>
    private async Task<(string? Etapa, string? Erro, string? Caminho, bool TelaFechada)> SalvarComprovanteProtocoloAsync(PjeProtocoloResult dadosPJe, List<string> log, Action<string> Log, CancellationToken token)
    {
        string? caminhoComprovante = null;
        bool telaProtocoloFechada = false;
        // Under Chrome/CDP the receipt step fails at once, since the download capture below exists
        // only in the internal browser.
        if (UseChromeCdp())
            return ("SALVAR_COMPROVANTE", "O salvamento automático do comprovante pós-protocolo exige o navegador interno WebView2.", caminhoComprovante, false);

        var winBrowser = await EnsureBrowserWindowAsync();
        if (winBrowser.PopupProtocoloAtivo)
        {
            Log("Fechando a janela de resultado da protocolação (popup inicial) para acessar o botão SALVAR COMPROVANTE.");
            var finalizacao = await _automation.FecharTelaProtocoloPjeAsync(token);
            if (!finalizacao.Ok)
                return ("FECHAR_TELA_PROTOCOLO", "Não foi possível fechar a janela auxiliar de resultado: " + finalizacao.Erro, caminhoComprovante, false);

            // After closing, the loop polls up to six times, 500 ms apart (about 3 seconds), for
            // the popup to go away. It carries on even if the popup is still open.
            for (int tentativa = 0; tentativa < 6 && winBrowser.PopupProtocoloAtivo; tentativa++)
            {
                await Task.Delay(500, token);
            }
        }

        var receiptFileName = BuildPjeComprovanteFileName(dadosPJe);
        var receiptDirectory = ResolvePjeProtocolReceiptDirectory();
        Log("Procurando botão SALVAR COMPROVANTE.");
        // The download capture is armed before the click so the file triggered by the click is
        // caught. Its task is awaited only after the click and the PDF viewer step.
        var automaticDownloadTask = winBrowser.PrepareNextAutomaticDownloadAsync(receiptFileName, receiptDirectory, token);
        PjeComprovanteProtocoloResult salvar;
        try
        {
            Log("Clicando em SALVAR COMPROVANTE.");
            salvar = await _automation.AcionarSalvarComprovanteProtocoloPjeAsync(receiptFileName, token);
        }
        catch
        {
            winBrowser.ClearPreparedAutomaticDownload();
            throw;
        }

        // These automation entries go only into the run log, not to the window log.
        foreach (var item in salvar.Log ?? Array.Empty<string>())
            log.Add(item);

        if (!salvar.Ok)
        {
            winBrowser.ClearPreparedAutomaticDownload();
            return ("SALVAR_COMPROVANTE", salvar.Erro, caminhoComprovante, false);
        }

        // A popup that is open after the click is treated as the PDF viewer, and its own save
        // button is pressed.
        if (winBrowser.PopupProtocoloAtivo)
        {
            Log("Popup do visualizador de PDF detectado. Clicando no botão #save interno.");
            var salvandoPdf = await _automation.AcionarSalvarNoPdfViewerAsync(token);
            // Only an explicit "Falha" aborts the save. Any other result goes on to wait for the
            // download.
            if (string.Equals(salvandoPdf.Result, "Falha", StringComparison.OrdinalIgnoreCase))
            {
                winBrowser.ClearPreparedAutomaticDownload();
                return ("SALVAR_COMPROVANTE", salvandoPdf.Observation, caminhoComprovante, false);
            }
        }

        Log("Aguardando download/diálogo de salvamento.");
        try
        {
            // The wait is clamped to 5–300 seconds. A timeout or cancellation throws, and the
            // catch below turns it into a SALVAR_COMPROVANTE failure.
            caminhoComprovante = await automaticDownloadTask.WaitAsync(
                TimeSpan.FromSeconds(Math.Clamp(_settings.PjeProtocolDownloadTimeoutSeconds, 5, 300)),
                token);
        }
        catch (Exception ex)
        {
            winBrowser.ClearPreparedAutomaticDownload();
            return ("SALVAR_COMPROVANTE", "Não foi possível salvar o comprovante automaticamente: " + ex.Message, caminhoComprovante, false);
        }

        Log("Comprovante salvo em: " + caminhoComprovante + ".");
        Log("Validando arquivo PDF salvo.");
        // A failed check returns the path it found, so the caller can still report where the file
        // landed.
        if (!ValidarPdfSalvo(caminhoComprovante, out var erroPdfSalvo))
            return ("VALIDAR_COMPROVANTE", erroPdfSalvo, caminhoComprovante, false);

        // Kept in a field so the manual-filing flow can find the saved receipt.
        _cadastroManualCaminhoComprovante = caminhoComprovante;

        // The viewer is closed only if it is still open. A failed close does not fail the save; it
        // only leaves TelaFechada false.
        if (winBrowser.PopupProtocoloAtivo)
        {
            Log("Fechando a janela do visualizador de PDF.");
            var finalizacao = await _automation.FecharTelaProtocoloPjeAsync(token);
            telaProtocoloFechada = finalizacao.Ok && finalizacao.Fechado;
            Log("Tela do visualizador de PDF fechada. Voltando para o caso no ePol.");
        }
        return (null, null, caminhoComprovante, telaProtocoloFechada);
    }

    /// <summary>
    /// Opens the distributed process in PJe and writes the remittance term there. Etapa is null when
    /// the term was generated; else it names the failed step, with Erro as its message.
    /// </summary>
    private async Task<(string? Etapa, string? Erro, PjeTermoRemessaResult? Termo)> GerarTermoRemessaPjeAsync(string numeroProcesso, (string TipoDocumento, string Descricao, string Texto, bool Apreciacao) termoConfig, List<string> log, Action<string> Log, CancellationToken token)
    {
        Log("Voltando a pagina inicial do PJe para pesquisar o processo distribuido.");
        // The current page is kept rather than reloaded, and the process search below then opens
        // the distributed process.
        await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: true);
        var consulta = await ConsultarProcessoNaAbaProcessoPjeAsync(
            new ConsultaRequest(numeroProcesso, "1º Grau"),
            token);
        Log(consulta.Observation);
        // If the distributed process cannot be found, no term is attempted and no partial term is
        // returned.
        if (!ConsultaPjeOk(consulta))
            return ("CONSULTAR_PROCESSO_PJE_TERMO", consulta.Observation, null);

        Log(termoConfig.Apreciacao
            ? "Gerando termo de remessa PJe para apreciacao."
            : "Gerando termo de remessa PJe.");
        var termoRemessaFinal = await _automation.GerarTermoRemessaEscritoPjeAsync(
            numeroProcesso,
            termoConfig.TipoDocumento,
            termoConfig.Descricao,
            termoConfig.Texto,
            token);
        Log(termoRemessaFinal.Mensagem);
        // The term automation's own entries go only into the run log.
        foreach (var item in termoRemessaFinal.Log ?? Array.Empty<string>())
            log.Add(item);
        // When the automation gives no error text, its message is used as the error instead.
        return termoRemessaFinal.Ok
            ? (null, null, termoRemessaFinal)
            : ("GERAR_TERMO_REMESSA_PJE", termoRemessaFinal.Erro ?? termoRemessaFinal.Mensagem, termoRemessaFinal);
    }

    private async Task<CadastroMovimentacaoResultado> MovimentarEpolAposCadastroAsync(
        string epolNumber,
        PjeProtocoloResult dadosPJe,
        OperationHistoryRecord history,
        CadastroMovimentacaoSnapshot snapshot,
        Action<string> addLog,
        CancellationToken token)
    {
        EpolCaseInfo? caseInfo = null;
        string caseLink = "";
        addLog("[Cadastro/Movimentação] Sincronizando novamente o caso correto no ePol.");
        var searchEpol = await SearchAndSyncEpolCaseAsync(
            epolNumber,
            history,
            token,
            (info, resolvedUrl) =>
            {
                caseInfo = info;
                // The resolved URL is canonicalized when possible, and the result is written to
                // the link text box for later steps.
                caseLink = CanonicalizarEpolCaseInfoUrl(resolvedUrl) ?? resolvedUrl;
                ApplyEpolCaseInfo(info, createIfMissing: false, switchToEpolAba: true);
                EpolCaseLinkTextBox.Text = caseLink;
            },
            sendRemittance: true,
            promptOnMissingCase: true,
            isFinalClosureAttempt: true);
        // Uses the same sync as the final-closure attempt in the receipt branch, so the movement
        // acts on a freshly confirmed case.
        if (!string.Equals(searchEpol.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
            return new CadastroMovimentacaoResultado(false, false, searchEpol.Observation, "SINCRONIZAR_CASO_EPOL_MOVIMENTACAO");

        // If the callback produced no link, the text box value is used, canonicalized when
        // possible.
        if (string.IsNullOrWhiteSpace(caseLink))
            caseLink = CanonicalizarEpolCaseInfoUrl(EpolCaseLinkTextBox.Text.Trim()) ?? EpolCaseLinkTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(caseLink))
            return new CadastroMovimentacaoResultado(false, false, "O link do caso ePol não foi definido após a sincronização.", "SINCRONIZAR_CASO_EPOL_MOVIMENTACAO");

        // The entry is allowed here. ExecutarSaidaEEntradaEpolAsync still runs it only for a
        // deadline request.
        return await ExecutarSaidaEEntradaEpolAsync(epolNumber, caseLink, dadosPJe.NumeroProcesso, snapshot, true, history, addLog, token);
    }

    /// <summary>
    /// The ePol exit of the snapshot on the confirmed case and, when executarEntrada allows it and
    /// the adjusted exit is a deadline request, the entry; each is validated against the new state.
    /// </summary>
    private async Task<CadastroMovimentacaoResultado> ExecutarSaidaEEntradaEpolAsync(
        string epolNumber,
        string caseLink,
        string? processo,
        CadastroMovimentacaoSnapshot snapshot,
        bool executarEntrada,
        OperationHistoryRecord history,
        Action<string> addLog,
        CancellationToken token)
    {
        var browser = await EnsureBrowserWindowAsync();
        // Only this first setup passes preservarFluxoFinalAposCadastro. The setup before the entry
        // uses the default.
        var epolAutomation = await EnsureEpolCaseAutomationAsync(browser, caseLink, token, preservarFluxoFinalAposCadastro: true);
        _automation.SetBrowserAutomation(epolAutomation);
        // The step waits for a stable page with the movement tab open, then checks that the page
        // shows the expected case.
        await WaitForStableEpolCasePageAsync(epolAutomation, token, ensureMovimentacaoTab: true);

        var (caseInfo, erroCaso) = await ConfirmarCasoEpolAbertoAsync(epolAutomation, epolNumber, token);
        if (erroCaso is not null)
            return new CadastroMovimentacaoResultado(false, false, erroCaso, "CONFIRMAR_CASO_EPOL_MOVIMENTACAO");

        ApplyEpolCaseInfo(caseInfo, createIfMissing: false, switchToEpolAba: true);
        // The PJe process number is put into the movement input before the exit runs; null becomes
        // empty.
        MovimentacaoProcessInput.ProcessNumber = processo ?? "";
        var saidaRequest = new EpolMovimentacaoRequest(
            caseLink,
            snapshot.MovementType,
            snapshot.MovementTypeLabel,
            snapshot.RemittanceTerm,
            snapshot.RemittanceTermLabel);
        // The requested exit may be changed to fit the case state read from the page, and every
        // later check uses this adjusted request.
        saidaRequest = AjustarSaidaEpolPorTipoOuTermo(saidaRequest, caseInfo.Estado);
        executarEntrada = executarEntrada && ShouldExecutarEntradaAutomatica(saidaRequest);

        // The history record takes the ePol number shown on the page when there is one, otherwise
        // the number given.
        history.EpolNumber = string.IsNullOrWhiteSpace(caseInfo.NumeroEpol) ? epolNumber : caseInfo.NumeroEpol;
        history.ProcessNumber = processo ?? "";
        // For example, state "X", label "Y" and 15 days give "X | Y | Entrada 15 dias"; without
        // the entry it reads "X | Y | Somente saída".
        history.Observation = executarEntrada
            ? $"{caseInfo.Estado} | {saidaRequest.MovementTypeLabel} | Entrada {snapshot.EntradaPrazoDias} dias"
            : caseInfo.Estado + " | " + saidaRequest.MovementTypeLabel + " | Somente saída";

        addLog("[Cadastro/Movimentação] Executando saída: " + saidaRequest.MovementTypeLabel + ".");
        var executar = await _automation.ExecutarMovimentacaoEpolAsync(saidaRequest, token);
        // A failed exit reports MovimentacaoExecutada false. Every later failure reports true,
        // since the exit already happened in ePol.
        if (!ResultadoAutomacaoConcluido(executar))
            return new CadastroMovimentacaoResultado(false, false, executar.Observation, "MOVIMENTAR_EPOL_SAIDA");

        var postSaidaValidation = await ValidarEstadoEpolAposSaidaAsync(browser, saidaRequest, token);
        if (postSaidaValidation is not null)
            return new CadastroMovimentacaoResultado(false, true, postSaidaValidation.Observation, "VALIDAR_MOVIMENTACAO_EPOL_SAIDA");

        var mensagem = "Movimentação pós-cadastro concluída: saída registrada no ePol.";
        if (executarEntrada)
        {
            // A deadline below one day cannot be entered. The exit stays done, and the message
            // points the user to the manual entry step.
            if (snapshot.EntradaPrazoDias < 1)
                return new CadastroMovimentacaoResultado(false, true, "A saída foi concluída, mas o prazo da entrada não foi preservado. Execute somente a entrada pela etapa manual.", "MOVIMENTAR_EPOL_ENTRADA");

            addLog($"[Cadastro/Movimentação] Pedido de prazo identificado. Executando entrada de {snapshot.EntradaPrazoDias} dias.");
            // The case automation is set up again after the exit and re-targeted before the entry
            // request.
            epolAutomation = await EnsureEpolCaseAutomationAsync(browser, caseLink, token);
            _automation.SetBrowserAutomation(epolAutomation);
            var entradaRequest = new EpolEntradaMovimentacaoRequest(caseLink, processo ?? "", snapshot.EntradaPrazoDias, caseInfo.Estado);
            var entrada = await _automation.ExecutarEntradaEpolAsync(entradaRequest, token);
            if (!ResultadoAutomacaoConcluido(entrada))
                return new CadastroMovimentacaoResultado(false, true, "A saída foi concluída, mas a entrada falhou: " + entrada.Observation, "MOVIMENTAR_EPOL_ENTRADA");

            // The entry check gets the state read before the exit, not the state after it.
            var postEntradaValidation = await ValidarEstadoEpolAposEntradaAsync(browser, entradaRequest, caseInfo.Estado, token);
            if (postEntradaValidation is not null)
                return new CadastroMovimentacaoResultado(false, true, postEntradaValidation.Observation, "VALIDAR_MOVIMENTACAO_EPOL_ENTRADA");
            mensagem = "Movimentação pós-cadastro concluída: saída e entrada do prazo executadas no ePol.";
        }

        addLog(mensagem);
        return new CadastroMovimentacaoResultado(true, true, mensagem);
    }

    private async Task<CadastroTarefaResultado> ConcluirTarefaAposCadastroAsync(
        string epolNumber,
        CadastroMovimentacaoSnapshot snapshot,
        Action<string> addLog,
        CancellationToken token)
    {
        // This check is wider than the caller's. It also accepts movement types that allow a
        // post-remittance task update.
        bool deveAtualizarTarefa = EpolMovimentacaoRulesService.EhApreciacao(snapshot.MovementTypeLabel)
            || EpolMovimentacaoRulesService.EhApreciacao(snapshot.RemittanceTermLabel)
            || EpolMovimentacaoRulesService.TipoPermiteAtualizacaoTarefaPosRemessa(snapshot.MovementType, snapshot.MovementTypeLabel);
        
        if (!deveAtualizarTarefa)
        {
            var mensagemNaoAplicavel = $"O tipo '{snapshot.MovementTypeLabel}' não admite atualização da tarefa pós-remessa.";
            addLog("[Cadastro/Tarefa] " + mensagemNaoAplicavel);
            // The result has a null status and no third argument, unlike the failure paths below,
            // which pass true.
            return new CadastroTarefaResultado(null, mensagemNaoAplicavel);
        }

        try
        {
            var browser = await EnsureBrowserWindowAsync();
            addLog("[Cadastro/Tarefa] Procurando a tarefa pendente no ePol2.");
            await EnsureEpolTarefasAutomationAsync(browser, token);
            var tarefa = await _automation.ConcluirTarefaPosRemessaAsync(epolNumber, snapshot.MovementTypeLabel, snapshot.RemittanceTermLabel, save: true, token);
            // The task counts as concluded only when the call succeeded, the task was found and it
            // was saved.
            if (tarefa.Ok && tarefa.TarefaEncontrada && tarefa.Salvo)
            {
                var mensagemConcluida = tarefa.Mensagem ?? "Tarefa pendente concluída no ePol2.";
                addLog("[Cadastro/Tarefa] " + mensagemConcluida);
                return new CadastroTarefaResultado(true, mensagemConcluida);
            }

            // The manual-action message uses the error first, then the message, then a default
            // text.
            var mensagemManual = tarefa.Erro ?? tarefa.Mensagem ?? "A tarefa pendente não foi concluída.";
            addLog("[Cadastro/Tarefa] As etapas anteriores foram concluídas, mas a tarefa requer ação manual: " + mensagemManual);
            return new CadastroTarefaResultado(false, mensagemManual, true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not turned into partial success. It goes up to the outer flow's
            // catch.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception is reported as partial success, since the earlier steps are
            // already done in ePol.
            addLog("[Cadastro/Tarefa] As etapas anteriores foram concluídas, mas ocorreu erro ao concluir a tarefa: " + ex.Message);
            return new CadastroTarefaResultado(false, ex.Message, true);
        }
    }

    /// <summary>
    /// This is a case-insensitive substring match, so "Sucesso parcial" and any result containing
    /// "Conclu", such as "Concluído", count as done.
    /// </summary>
    private static bool ResultadoAutomacaoConcluido(AutomationPlaceholderResult result)
        => result.Result.Contains("Sucesso", StringComparison.OrdinalIgnoreCase)
           || result.Result.Contains("Conclu", StringComparison.OrdinalIgnoreCase);

    private string ResolvePjeProtocolReceiptDirectory()
    {
        // A configured directory is passed through AppPaths.Ensure. With none set, the Downloads
        // directory is used.
        if (!string.IsNullOrWhiteSpace(_settings.PjeProtocolReceiptDirectory))
            return AppPaths.Ensure(_settings.PjeProtocolReceiptDirectory);

        return AppPaths.DownloadsDirectory;
    }

    private static string BuildPjeComprovanteFileName(PjeProtocoloResult dadosPJe)
    {
        // Null fields interpolate as empty text. For example, "123/45" and "Vara  A" give "123 45
        // - Vara A" after the cleanup below.
        var baseName = $"{dadosPJe.NumeroProcesso} - {dadosPJe.OrgaoJulgador}";
        // Every character not allowed in a file name becomes a space. The next step collapses runs
        // of whitespace into one space.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            baseName = baseName.Replace(invalid, ' ');

        baseName = System.Text.RegularExpressions.Regex.Replace(baseName, @"\s+", " ").Trim();
        if (string.IsNullOrWhiteSpace(baseName))
            baseName = "comprovante-protocolo-pje";

        // The name is cut to 180 characters and trimmed again, so ".pdf" never follows a trailing
        // space.
        if (baseName.Length > 180)
            baseName = baseName[..180].Trim();

        return baseName + ".pdf";
    }

    private static bool ValidarPdfSalvo(string? path, out string erro)
    {
        erro = "";
        // The checks run from cheapest to most costly. The file is opened only after its path,
        // existence, extension and size pass.
        if (string.IsNullOrWhiteSpace(path))
        {
            erro = "Caminho do comprovante nao foi retornado.";
            return false;
        }

        if (!File.Exists(path))
        {
            erro = "Arquivo do comprovante nao foi localizado: " + path;
            return false;
        }

        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
        {
            erro = "Arquivo salvo nao possui extensao .pdf: " + path;
            return false;
        }

        var info = new FileInfo(path);
        if (info.Length <= 0)
        {
            erro = "Arquivo PDF salvo esta vazio: " + path;
            return false;
        }

        // Anything under 100 bytes is rejected as too small to be a real receipt. A 0-byte file is
        // caught just above with its own message.
        if (info.Length < 100)
        {
            erro = $"Arquivo PDF salvo possui tamanho inesperadamente baixo ({info.Length} bytes): {path}";
            return false;
        }

        Span<byte> header = stackalloc byte[4];
        using var stream = File.OpenRead(path);
        // Read may return fewer than four bytes. Such a file fails, just like one whose first
        // bytes are not the "%PDF" signature.
        var read = stream.Read(header);
        if (read < 4 || header[0] != (byte)'%' || header[1] != (byte)'P' || header[2] != (byte)'D' || header[3] != (byte)'F')
        {
            erro = "Arquivo salvo nao parece ser um PDF valido: " + path;
            return false;
        }

        return true;
    }
}
