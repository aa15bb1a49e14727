/*
 * Drives the Cadastro tab: it reads the tab's controls into a CadastroRequest, validates it, and
 * runs the PJe registration inside ExecuteOperationAsync, optionally making the certidão de
 * remessa available in the ePol case first. Cadastrar captures the exit movement chosen on the
 * Movimentação tab into _cadastroMovimentacaoSnapshot; Finalizar and the Gerar termo step reuse
 * it, and only a successful Finalizar clears it. Each manual step goes through
 * ExecutarEtapaManualCadastroAsync, which checks its requirements and builds the history record
 * that the step then fills. Flow checkboxes mirror the settings and are written back and saved on
 * every click. The combo helpers keep each combo's full item list in Tag for typed filtering.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SolvaLio.Helpers;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

/// <summary>
/// The Cadastro tab: PJe registration of an ePol case up to Protocolar, its finishing flow and
/// manual steps (the step methods of MainWindow.CadastroFinalizacao.cs), flow options and the
/// combo helpers.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The ePol movement chosen when Cadastrar ran, kept for Finalizar.</summary>
    private CadastroMovimentacaoSnapshot? _cadastroMovimentacaoSnapshot;

    /// <summary>
    /// Fixed list of ePol case types for the type combo; it is loaded through SetComboItems just
    /// like the lists taken from the settings.
    /// </summary>
    private static readonly string[] TiposCasoEpol = ["IPL", "NCV", "RE", "MP", "CP"];

    /// <summary>Fills the Cadastro combos and flow options from the settings (startup and after a settings change).</summary>
    private void LoadCadastroOptions()
    {
        // Only the judicial class combo falls back to the inquérito class when its previous value
        // is no longer listed; the other combos get no default.
        SetComboItems(CadastroMatterComboBox, _settings.Matters, defaultToInquerito: false);
        SetComboItems(CadastroJurisdictionComboBox, _settings.Jurisdictions, defaultToInquerito: false);
        SetComboItems(CadastroJudicialClassComboBox, _settings.JudicialClasses, defaultToInquerito: true);
        SetComboItems(CadastroSubjectComboBox, _settings.Subjects, defaultToInquerito: false);
        SetComboItems(CadastroPriorityComboBox, _settings.Priorities, defaultToInquerito: false);
        SetComboItems(CadastroEpolTypeComboBox, TiposCasoEpol, defaultToInquerito: false);
        // The dialog reads InitialDirectory when it opens, so this applies to the next browse.
        CadastroPdfPicker.InitialDirectory = _settings.DefaultPdfDirectory;
        // The secrecy default is applied only when neither radio is checked, so reloading after a
        // settings change keeps the user's current choice.
        if (CadastroSecretYesRadioButton.IsChecked != true && CadastroSecretNoRadioButton.IsChecked != true)
        {
            CadastroSecretYesRadioButton.IsChecked = _settings.DefaultSecretJustice;
            CadastroSecretNoRadioButton.IsChecked = !_settings.DefaultSecretJustice;
        }

        CadastroGerarCertidaoRemessaCheckBox.IsChecked = _settings.CadastroGerarCertidaoRemessaAntesCadastro;
        CadastroGerarTermoPjeCheckBox.IsChecked = _settings.PjeGenerateRemittanceTermAfterProtocol;
        CadastroAtualizarEpolAposProtocoloCheckBox.IsChecked = _settings.PjeUpdateEpolAfterProtocol;
        CadastroDisponibilizarComprovanteCheckBox.IsChecked = _settings.PjeDisponibilizarComprovanteEpol;
        CadastroMovimentarEpolAposAndamentoCheckBox.IsChecked = _settings.CadastroMovimentarEpolAposAndamento;
        DefinirSalvarTarefaPosRemessa(_settings.ClicarSalvarTarefaPosRemessa);
    }

    private void CadastroFluxoOption_Click(object sender, RoutedEventArgs e)
    {
        // Every checkbox is read back, not only the clicked one, so one handler serves all five
        // options; an indeterminate (null) state counts as false.
        _settings.CadastroGerarCertidaoRemessaAntesCadastro = CadastroGerarCertidaoRemessaCheckBox.IsChecked == true;
        _settings.PjeGenerateRemittanceTermAfterProtocol = CadastroGerarTermoPjeCheckBox.IsChecked == true;
        _settings.PjeUpdateEpolAfterProtocol = CadastroAtualizarEpolAposProtocoloCheckBox.IsChecked == true;
        _settings.PjeDisponibilizarComprovanteEpol = CadastroDisponibilizarComprovanteCheckBox.IsChecked == true;
        _settings.CadastroMovimentarEpolAposAndamento = CadastroMovimentarEpolAposAndamentoCheckBox.IsChecked == true;
        _settingsStore.Save(_settings);
    }

    /// <summary>
    /// Fills the PJe "Novo processo" form from the tab up to the Protocolar screen; with the option
    /// on, the certidão de remessa is first made available in the ePol case.
    /// </summary>
    private async void RunCadastro_Click(object sender, RoutedEventArgs e)
    {
        // The request is built before validation, so the checks read the very values later sent to
        // the automation.
        var request = BuildCadastroRequest();
        CadastroEpolInput.SetError(!CadastroEpolInput.IsValid);
        // The first failing check wins, in this order: ePol number, PDF exists, PDF file name
        // matches the ePol number, all six combos filled, reference process. The reference process
        // is optional and is only checked when something was typed. For example, an empty PDF path
        // fails File.Exists and gives "Selecione o PDF da representação." even when the combos are
        // also blank.
        var erro = !CadastroEpolInput.IsValid ? "Informe um número ePol válido (ex.: 2026.1234567)."
            : !File.Exists(request.PdfPath) ? "Selecione o PDF da representação."
            : !EpolDocumentIdentity.TryValidateFileName(request.PdfPath, request.EpolNumber, out var erroPdf) ? erroPdf
            : new[] { request.Matter, request.Jurisdiction, request.JudicialClass, request.Subject, request.Priority, request.EpolType }.Any(string.IsNullOrWhiteSpace)
                ? "Preencha matéria, jurisdição, classe judicial, assunto, prioridade e tipo ePol."
            : !CadastroReferenceProcessInput.IsEmpty && !CadastroReferenceProcessInput.IsValid ? "O processo de referência informado não é válido."
            : null;
        // Any message stops here, before the snapshot is taken or an operation starts.
        if (erro is not null)
        {
            ShowValidationError(erro);
            return;
        }

        // The movement chosen now is what Finalizar executes after the protocol.
        var snapshot = _cadastroMovimentacaoSnapshot = CapturarMovimentacaoSnapshot();
        // The same record is handed to the operation and to the synchronisation step below.
        var history = new OperationHistoryRecord { OperationType = "Cadastro PJe", EpolNumber = request.EpolNumber, DocumentPath = request.PdfPath, Grade = "1º Grau" };
        await ExecuteOperationAsync(RobotState.Registering, CadastroStopButton, history, async token =>
        {
            // With the option on, each failure returns a "Falha" result early, so the PJe form is
            // never opened for a case whose certidão did not go through.
            if (_settings.CadastroGerarCertidaoRemessaAntesCadastro)
            {
                var sincronizacao = await SincronizarCasoEpolDoCadastroAsync(request.EpolNumber, history, isFinalClosureAttempt: false, token);
                if (!string.Equals(sincronizacao.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                    return new AutomationPlaceholderResult("Falha", "Certidão de remessa: " + sincronizacao.Observation);

                // The link is read from the case link box when the operation runs; the same text
                // gives CaseId and LinkCompleto.
                var link = EpolCaseLinkTextBox.Text;
                var epol = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), link, token);
                // EstadoCaso takes the synchronisation's Observation, and the movement type and
                // termo come from the labels in the snapshot captured before the operation. On
                // failure Erro is shown, or Mensagem when Erro is null.
                var certidao = await _certidaoMovimentacaoService.DisponibilizarCertidaoMovimentacaoAsync(epol, new DisponibilizarCertidaoMovimentacaoRequest
                {
                    CaseId = ExtractCaseIdFromLink(link),
                    NumeroEpol = request.EpolNumber,
                    EstadoCaso = sincronizacao.Observation,
                    TipoMovimentacao = snapshot.MovementTypeLabel,
                    Vencimento = await CapturarVencimentoCasoEpolAbertoAsync(epol),
                    TermoRemessa = snapshot.RemittanceTermLabel,
                    LinkCompleto = link
                }, token);
                if (!certidao.Ok)
                    return new AutomationPlaceholderResult("Falha", "Certidão de remessa não disponibilizada: " + (certidao.Erro ?? certidao.Mensagem));
            }

            await OpenPjeForGradeAsync("1º Grau");
            // Each failed step returns its own word ("Cadastro não aberto", …); only "Preenchimento concluído" is success.
            var cadastro = await _automation.CadastrarProcessoAsync(request, token);
            // A non-success keeps its own word as prefix, e.g. Result "Cadastro não aberto"
            // becomes "Falha" with "Cadastro não aberto: <observation>".
            return PJeAutomationService.CadastroConcluido(cadastro) ? cadastro : new AutomationPlaceholderResult("Falha", $"{cadastro.Result}: {cadastro.Observation}");
        });
    }

    /// <summary>
    /// Arguments are positional, so their order must match the CadastroRequest constructor; combo
    /// values arrive trimmed through ComboValue, and unchecked or null checkboxes give false.
    /// </summary>
    private CadastroRequest BuildCadastroRequest() => new(
        ComboValue(CadastroMatterComboBox),
        ComboValue(CadastroJurisdictionComboBox),
        ComboValue(CadastroJudicialClassComboBox),
        FederalPoliceCheckBox.IsChecked == true,
        PublicProsecutorCheckBox.IsChecked == true,
        ComboValue(CadastroEpolTypeComboBox),
        CadastroEpolInput.EpolNumber,
        CadastroReferenceProcessInput.ProcessNumber,
        ComboValue(CadastroSubjectComboBox),
        CadastroSecretYesRadioButton.IsChecked == true,
        ComboValue(CadastroPriorityComboBox),
        CadastroPdfPicker.FilePath);

    /// <summary>The exit movement chosen on the Movimentação tab (labels and their ePol values).</summary>
    private CadastroMovimentacaoSnapshot CapturarMovimentacaoSnapshot()
    {
        var tipo = ComboValue(EpolMovementTypeComboBox);
        var termo = ComboValue(EpolRemittanceTermComboBox);
        // Each ePol value falls back to its label when the rules service returns null. For the
        // deadline all digits are joined before parsing, so "15 dias" gives 15 and text without
        // digits gives an empty string, which fails TryParse and becomes 0.
        return new CadastroMovimentacaoSnapshot(
            EpolMovimentacaoRulesService.ObterValorTipoMovimentacao(tipo) ?? tipo,
            tipo,
            EpolMovimentacaoRulesService.ObterValorTermoRemessa(termo) ?? termo,
            termo,
            int.TryParse(new string(ComboValue(EpolEntryDeadlineDaysComboBox).Where(char.IsDigit).ToArray()), out var dias) ? dias : 0,
            EpolSalvarTarefaPosRemessaCheckBox.IsChecked == true);
    }

    /// <summary>Protocol, receipt, ePol updates, termo de remessa, ePol movement and task: FinalizarCadastroPjeEAtualizarEpolAsync.</summary>
    private async void RunCadastroFinalizar_Click(object sender, RoutedEventArgs e)
    {
        // Only the ePol number is required here; the PDF and the combos are not checked again.
        CadastroEpolInput.SetError(!CadastroEpolInput.IsValid);
        if (!CadastroEpolInput.IsValid)
        {
            ShowValidationError("Informe o número ePol do caso que está sendo cadastrado.");
            return;
        }

        var epolNumber = CadastroEpolInput.EpolNumber;
        // After a restart between Cadastrar and Finalizar the movement is taken from the tab again.
        var snapshot = _cadastroMovimentacaoSnapshot ?? CapturarMovimentacaoSnapshot();
        // The operation name shows whether the ePol movement is part of this run, following the
        // setting at click time.
        var history = new OperationHistoryRecord
        {
            OperationType = _settings.CadastroMovimentarEpolAposAndamento ? "Cadastro PJe + Remessa ePol" : "Cadastro PJe - Finalizar",
            EpolNumber = epolNumber,
            DocumentPath = CadastroPdfPicker.FilePath,
            Grade = "1º Grau"
        };
        await ExecuteOperationAsync(RobotState.Registering, CadastroStopButton, history, async token =>
        {
            var resultado = await FinalizarCadastroPjeEAtualizarEpolAsync(epolNumber, history, snapshot, token);
            // DadosPJe is null when the flow failed before the extraction.
            history.ProcessNumber = resultado.DadosPJe?.NumeroProcesso ?? history.ProcessNumber;
            // When a receipt was saved, its path replaces the PDF path in the history.
            history.DocumentPath = resultado.CaminhoComprovante ?? history.DocumentPath;
            if (!resultado.Ok)
                return new AutomationPlaceholderResult("Falha", $"{resultado.EtapaErro}: {resultado.Erro}");

            // The snapshot is dropped only after success or partial success, so a failed Finalizar
            // retried later uses the same movement.
            _cadastroMovimentacaoSnapshot = null;
            // A partial success reports the ePol task outcome; a full success is trimmed so an
            // empty movement result leaves no trailing space.
            return resultado.SucessoParcial
                ? new AutomationPlaceholderResult("Sucesso Parcial", resultado.TarefaEpolResultado ?? "")
                : new AutomationPlaceholderResult("Sucesso", $"Processo {resultado.DadosPJe?.NumeroProcesso} protocolado. {resultado.MovimentacaoEpolResultado}".Trim());
        });
    }

    // Manual steps: each runs one step method of the finishing flow (MainWindow.CadastroFinalizacao.cs).

    private async void RunCadastroManualPrepararPje_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Preparar PJe", async (_, _) =>
        {
            await PrepararPjeParaProtocoloAsync(AppendCadastroManualTrace);
            return new AutomationPlaceholderResult("Sucesso", "Aba PJe pronta para o protocolo.");
        });

    private async void RunCadastroManualProtocolar_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Protocolar", async (_, token) =>
        {
            // With Chrome CDP no browser window is passed. Ok with BotaoClicado false means the
            // post-protocol screen was already open, which also counts as success.
            var protocolar = await ClicarProtocolarAsync(UseChromeCdp() ? null : await EnsureBrowserWindowAsync(), AppendCadastroManualTrace, token);
            return protocolar.Ok
                ? new AutomationPlaceholderResult("Sucesso", protocolar.BotaoClicado ? "Botão Protocolar acionado." : "Tela pós-protocolo já aberta.")
                : new AutomationPlaceholderResult("Falha", protocolar.Erro ?? "Não foi possível protocolar.");
        });

    private async void RunCadastroManualProcessoPje_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Processo PJe", async (_, token) =>
        {
            // This step is refused under Chrome CDP before anything is waited for.
            if (UseChromeCdp())
                return new AutomationPlaceholderResult("Falha", "A espera da tela pós-protocolo exige o navegador interno WebView2.");
            // A null return means the screen opened; any text is the error shown.
            var erro = await AguardarTelaPosProtocoloAsync(null, AppendCadastroManualTrace, token);
            return new AutomationPlaceholderResult(erro is null ? "Sucesso" : "Falha", erro ?? "Tela pós-protocolo aberta.");
        });

    private async void RunCadastroManualExtrairDados_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Extrair dados", async (history, token) =>
        {
            var dados = await ExtrairDadosProtocoloAsync(AppendCadastroManualTrace, token);
            // The process number goes into the history even on failure, as "" when none was
            // extracted.
            history.ProcessNumber = dados.NumeroProcesso ?? "";
            return dados.Ok
                ? new AutomationPlaceholderResult("Sucesso", $"Processo {dados.NumeroProcesso} - {dados.OrgaoJulgador}.")
                : new AutomationPlaceholderResult("Falha", dados.Erro ?? "Dados do protocolo não extraídos.");
        });

    private async void RunCadastroManualSalvarFechar_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Salvar e fechar", async (history, token) =>
        {
            // A null Etapa from the save means success, which ResultadoEtapa turns into the path
            // message.
            var comprovante = await SalvarComprovanteProtocoloAsync(DadosPjeManuais(), [], AppendCadastroManualTrace, token);
            history.DocumentPath = comprovante.Caminho ?? "";
            return ResultadoEtapa(comprovante.Etapa, comprovante.Erro, "Comprovante salvo em " + comprovante.Caminho + ".");
        });

    private async void RunCadastroManualDisponibilizar_Click(object sender, RoutedEventArgs e)
    {
        // The last receipt path is reused while the file still exists; otherwise the user picks
        // one, starting in the receipt folder. Cancelling ends here, before any operation starts,
        // and a chosen path is kept for later runs.
        var caminho = _cadastroManualCaminhoComprovante;
        if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho))
        {
            var dialogo = new OpenFileDialog { Title = "Comprovante de protocolo", Filter = "PDF (*.pdf)|*.pdf", InitialDirectory = ResolvePjeProtocolReceiptDirectory() };
            if (dialogo.ShowDialog(this) != true) return;
            caminho = _cadastroManualCaminhoComprovante = dialogo.FileName;
        }

        await ExecutarEtapaManualCadastroAsync("Disponibilizar comprovante", async (history, token) =>
        {
            // This is the only step that synchronises with isFinalClosureAttempt true; a
            // non-success result is returned as it is.
            var sincronizacao = await SincronizarCasoEpolDoCadastroAsync(history.EpolNumber, history, isFinalClosureAttempt: true, token);
            if (!string.Equals(sincronizacao.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                return sincronizacao;
            return await DisponibilizarComprovanteProtocoloEpolAsync(history.EpolNumber, caminho, DadosPjeManuais(), history, token);
        }, exigeCasoEProcesso: true);
    }

    private async void RunCadastroManualAtualizarEpol_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Atualizar ePol", async (history, token) =>
        {
            var sincronizacao = await SincronizarCasoEpolDoCadastroAsync(history.EpolNumber, history, isFinalClosureAttempt: false, token);
            if (!string.Equals(sincronizacao.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
                return sincronizacao;
            var atualizacao = await AtualizarAndamentoCasoEpolAsync(DadosPjeManuais(), AppendCadastroManualTrace, token);
            // A failed update is reported under the step name ATUALIZAR_EPOL.
            return ResultadoEtapa(atualizacao.Ok ? null : "ATUALIZAR_EPOL", atualizacao.Erro, "Andamento Processual do ePol atualizado.");
        }, exigeCasoEProcesso: true);

    private async void RunCadastroManualGerarTermo_Click(object sender, RoutedEventArgs e) =>
        await ExecutarEtapaManualCadastroAsync("Gerar termo", async (history, token) =>
        {
            // Uses the movement captured by Cadastrar, or the one currently on the tab when none
            // is held.
            var termoConfig = ResolveCadastroTermoRemessaPjeConfig(_cadastroMovimentacaoSnapshot ?? CapturarMovimentacaoSnapshot());
            var termo = await GerarTermoRemessaPjeAsync(history.ProcessNumber, termoConfig, [], AppendCadastroManualTrace, token);
            return ResultadoEtapa(termo.Etapa, termo.Erro, termo.Termo?.Mensagem ?? "Termo de remessa gerado.");
        }, exigeCasoEProcesso: true);

    /// <summary>Runs one manual step as an operation of the tab; the steps after the protocol need the case and the process.</summary>
    private async Task ExecutarEtapaManualCadastroAsync(string etapa, Func<OperationHistoryRecord, CancellationToken, Task<AutomationPlaceholderResult>> passo, bool exigeCasoEProcesso = false)
    {
        // The error border is only raised for steps that need the case.
        CadastroEpolInput.SetError(exigeCasoEProcesso && !CadastroEpolInput.IsValid);
        // Steps without requirements skip both checks; otherwise the ePol number is checked before
        // the process field.
        var faltando = !exigeCasoEProcesso ? null
            : !CadastroEpolInput.IsValid ? "Informe o número ePol do caso para esta etapa."
            : string.IsNullOrWhiteSpace(CadastroManualProcessoTextBox.Text) ? "Informe o processo PJe (etapa Extrair dados ou campo Processo)."
            : null;
        if (faltando is not null)
        {
            ShowValidationError(faltando);
            return;
        }

        // The process number is the trimmed Processo field, because DadosPjeManuais only reuses
        // extracted data whose number equals that field.
        var history = new OperationHistoryRecord
        {
            OperationType = "Cadastro PJe (etapa manual: " + etapa + ")",
            EpolNumber = CadastroEpolInput.EpolNumber,
            ProcessNumber = DadosPjeManuais().NumeroProcesso ?? "",
            Grade = "1º Grau"
        };
        // The step gets the same record the operation keeps, so what the step writes into it
        // (process number, document path) is recorded.
        await ExecuteOperationAsync(RobotState.Registering, CadastroStopButton, history, token => passo(history, token));
    }

    /// <summary>The data extracted after the protocol, else what the user typed in the manual fields.</summary>
    private PjeProtocoloResult DadosPjeManuais()
    {
        var processo = CadastroManualProcessoTextBox.Text.Trim();
        var orgao = CadastroManualOrgaoTextBox.Text.Trim();
        // Extracted data is reused only when both the process and the órgão equal the trimmed
        // fields, with a null órgão counted as "". Editing either field replaces it with a new
        // result marked Ok that carries the typed values.
        return _cadastroManualDadosPJe is { } dados && dados.NumeroProcesso == processo && (dados.OrgaoJulgador ?? "") == orgao
            ? dados
            : new PjeProtocoloResult(true, null, processo, null, orgao);
    }

    /// <summary>
    /// Success is decided by etapaErro alone; erro is only used to build the failure text.
    /// </summary>
    private static AutomationPlaceholderResult ResultadoEtapa(string? etapaErro, string? erro, string mensagem) =>
        etapaErro is null ? new AutomationPlaceholderResult("Sucesso", mensagem) : new AutomationPlaceholderResult("Falha", $"{etapaErro}: {erro}");

    private void AppendCadastroManualTrace(string message) => _logger.Info("[Cadastro manual] " + message);

    /// <summary>
    /// Document type, description and text of the PJe termo de remessa; Apreciacao marks a remittance
    /// for appreciation (the same test the task update uses).
    /// </summary>
    private static (string TipoDocumento, string Descricao, string Texto, bool Apreciacao) ResolveCadastroTermoRemessaPjeConfig(CadastroMovimentacaoSnapshot? snapshot)
    {
        // Either label can mark apreciação; a null snapshot passes null labels to both tests.
        var apreciacao = EpolMovimentacaoRulesService.EhApreciacao(snapshot?.MovementTypeLabel)
            || EpolMovimentacaoRulesService.EhApreciacao(snapshot?.RemittanceTermLabel);
        // The document type is the same in both cases; only the description and the text change.
        return ("Termo de Remessa ao MPF",
            apreciacao ? "Termo de Remessa ao MPF para apreciação" : "Termo de Remessa ao MPF",
            apreciacao
                ? "Nesta data, faço a remessa destes autos ao Ministério Público Federal para apreciação."
                : "Nesta data, faço a remessa destes autos ao Ministério Público Federal.",
            apreciacao);
    }

    /// <summary>Uploads the protocol receipt into the ePol case of the tab and makes it available.</summary>
    private async Task<AutomationPlaceholderResult> DisponibilizarComprovanteProtocoloEpolAsync(
        string epolNumber,
        string caminhoComprovante,
        PjeProtocoloResult dadosPJe,
        OperationHistoryRecord history,
        CancellationToken token)
    {
        var epol = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), EpolCaseLinkTextBox.Text, token);
        // _automation is pointed at the ePol case before the upload, so the following steps act on
        // that tab.
        _automation.SetBrowserAutomation(epol);
        // "Comprovante" and "Protocolo" are the words by which the peças list recognises the receipt.
        var resultado = await _certidaoMovimentacaoService.CarregarEDisponibilizarPdfAsync(
            epol, epolNumber, caminhoComprovante, "Comprovante de Protocolo - " + dadosPJe.NumeroProcesso, token);
        // The history document path changes only when the upload succeeded.
        if (string.Equals(resultado.Result, "Sucesso", StringComparison.OrdinalIgnoreCase))
            history.DocumentPath = caminhoComprovante;
        return resultado;
    }

    /// <summary>
    /// Runs the query in the PJe tab (in the Processo PJe tab while a mapping holds the PJe tab); the
    /// process it opens is adopted by the Processo PJe tab, which the automation then targets. A
    /// process already open in the PJe tab stays the target.
    /// </summary>
    private async Task<AutomationPlaceholderResult> ConsultarProcessoNaAbaProcessoPjeAsync(ConsultaRequest request, CancellationToken token)
    {
        // Under Chrome CDP there is no browser window: the query still runs, but nothing is
        // adopted and its result is returned directly.
        var browser = UseChromeCdp() ? null : await EnsureBrowserWindowAsync();
        // The wait is armed before the query so that a screen change during the query is not
        // missed; it is cancelled below after either branch.
        browser?.PrepararEsperaPosProtocolo();
        AutomationPlaceholderResult consulta;
        try
        {
            consulta = await _automation.ConsultarProcessoAsync(request, token);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes a "Falha" result and a log warning;
            // cancellation propagates.
            consulta = new AutomationPlaceholderResult("Falha", $"Consulta do processo {request.ProcessNumber} no PJe falhou: {ex.Message}");
            _logger.Warning(consulta.Observation);
        }

        if (browser is null) return consulta;
        // The 30-second wait only runs when the query was sent, and adoption also needs a Processo
        // PJe automation on the browser.
        if (ConsultaPjeOk(consulta)
            && await browser.AguardarTransicaoPosProtocoloAsync(TimeSpan.FromSeconds(30), token)
            && browser.ProcessoPjeAutomationService is { } processoPje)
        {
            await browser.EnsureProcessoPjeTabAsync();
            _automation.SetWebViewAutomation(processoPje);
        }

        browser.CancelarEsperaPosProtocolo();
        return consulta;
    }

    /// <summary>
    /// "Consulta enviada" is the only result word counted as a sent query.
    /// </summary>
    private static bool ConsultaPjeOk(AutomationPlaceholderResult resultado) =>
        string.Equals(resultado.Result, "Consulta enviada", StringComparison.OrdinalIgnoreCase);

    private EpolVencidoItem? FindCaseByNumber(string numeroEpol)
    {
        // A number that normalises to empty returns null without loading the store.
        var numero = NormalizarNumeroEpol(numeroEpol);
        return numero.Length == 0 ? null : _vencidosStore.Load().Items.FirstOrDefault(v => NormalizarNumeroEpol(v.NumeroEpol) == numero);
    }

    /// <summary>Puts the case's number, type, link and state into the Cadastro and Movimentação fields.</summary>
    private void PreencherManualFromCase(EpolVencidoItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.NumeroEpol))
            CadastroEpolInput.EpolNumber = MovimentacaoEpolInput.EpolNumber = item.NumeroEpol;
        SelectComboItem(CadastroEpolTypeComboBox, item.Tipo);
        // A blank link keeps the current link, while the state is kept only when it is null, so an
        // empty state does overwrite it.
        EpolCaseLinkTextBox.Text = string.IsNullOrWhiteSpace(item.LinkCompleto) ? EpolCaseLinkTextBox.Text : item.LinkCompleto;
        EpolCaseStateTextBox.Text = item.EstadoCaso ?? EpolCaseStateTextBox.Text;
    }

    /// <summary>Marks the case (by number or link) renewed in the vencidos list.</summary>
    private void MarkVencidoRenovacaoConcluida(string numeroEpol, string? caseLink)
    {
        var numero = NormalizarNumeroEpol(numeroEpol);
        // The link is canonicalised when possible, else trimmed, and each stored link gets the
        // same treatment before the case-insensitive comparison.
        var link = CanonicalizarEpolCaseInfoUrl(caseLink) ?? caseLink?.Trim();
        var data = _vencidosStore.Load();
        // A case matches by number or by link; an empty number skips the number test and an empty
        // link skips the link test.
        var itens = data.Items.Where(v => (numero.Length > 0 && NormalizarNumeroEpol(v.NumeroEpol) == numero)
            || (!string.IsNullOrWhiteSpace(link) && string.Equals(CanonicalizarEpolCaseInfoUrl(v.LinkCompleto) ?? v.LinkCompleto, link, StringComparison.OrdinalIgnoreCase))).ToList();
        // Without a match nothing is saved and the screen is not reloaded.
        if (itens.Count == 0) return;
        foreach (var item in itens)
            item.RenovacaoConcluida = true;
        _vencidosStore.Save(data);
        CarregarVencidosNaTela(data);
    }

    // Combo helpers shared by the tabs

    private static string ComboValue(ComboBox combo) => (combo.SelectedItem as string ?? combo.Text ?? "").Trim();

    private static void SelectComboItem(ComboBox combo, string? value) => ComboBoxHelper.SelectComboItem(combo, value);

    /// <summary>
    /// Replaces the items (distinct, blanks dropped) and keeps the full list in Tag for the typed
    /// filter; the previous value stays selected when still listed, else defaultToInquerito picks
    /// the inquérito class.
    /// </summary>
    private void SetComboItems(ComboBox combo, IEnumerable<string> items, bool defaultToInquerito)
    {
        // The current value is read before the items are cleared so it can be selected again.
        var atual = ComboValue(combo);
        // Duplicates are compared case-insensitively, keeping the first spelling; blank entries
        // are dropped.
        var lista = items.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        combo.Items.Clear();
        foreach (var item in lista)
            combo.Items.Add(item);
        // FilterByTypedText rebuilds the visible items from this full list.
        combo.Tag = lista;
        // The previous value is selected again through ComboBoxHelper, which matches trimmed items
        // case-insensitively.
        if (lista.Contains(atual, StringComparer.OrdinalIgnoreCase))
            SelectComboItem(combo, atual);
        else if (defaultToInquerito)
            ResetToDefaultClass(combo);
    }

    /// <summary>Each subsection panel lists the classes of its favorites (inquérito first chosen) and that class's favorites.</summary>
    private void PopulateFavPanels()
    {
        // The flag covers all combo changes made here and is reset in finally even when filling
        // throws.
        _isUpdatingFavoritesUi = true;
        try
        {
            // Three fixed subsections, each with its own class and subject combo.
            foreach (var (jurisdicao, classe, assunto) in new[]
                     {
                         ("Subseção Judiciária de Americana", AmericanaFavClassCombo, AmericanaFavSubjectCombo),
                         ("Subseção Judiciária de Limeira", LimeiraFavClassCombo, LimeiraFavSubjectCombo),
                         ("Subseção Judiciária de Piracicaba", PiracicabaFavClassCombo, PiracicabaFavSubjectCombo)
                     })
            {
                // Classes repeat once per favorite; SetComboItems removes the duplicates.
                var classes = _settings.Favorites
                    .Where(f => string.Equals(f.Jurisdiction, jurisdicao, StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.JudicialClass)
                    .OrderBy(c => c);
                SetComboItems(classe, classes, defaultToInquerito: true);
                UpdateSubjectCombo(jurisdicao, classe, assunto);
            }
        }
        finally
        {
            _isUpdatingFavoritesUi = false;
        }
    }

    /// <summary>
    /// The favorites combo lists every favorite name, sorted, with no default selection.
    /// </summary>
    private void RefreshUnmappedCrimeFavoritesComboBox() =>
        SetComboItems(UnmappedCrimeFavoritesComboBox, _settings.Favorites.Select(f => f.Name).OrderBy(n => n), defaultToInquerito: false);

    private void FilterSubjectComboBox()
    {
        // The flag is set for the whole filter and reset in finally, because the filter itself
        // rewrites the combo's items and text.
        _updatingSubjectFilter = true;
        try
        {
            ComboBoxHelper.FilterByTypedText(CadastroSubjectComboBox);
        }
        finally
        {
            _updatingSubjectFilter = false;
        }
    }
}
