/*
 * Drives the Movimentação tab. ApplyEpolCaseInfo fills the form from a captured ePol case and
 * refills the type and term combos with what the rules service allows for the case's state.
 * UpdateMovimentacaoWorkflowState then enables the buttons from the state, the choices and the
 * process. _isUpdatingMovimentacaoUi stops the change handlers from reacting while code fills the
 * fields. Each action validates the form and runs its work through ExecuteOperationAsync, and
 * before acting it confirms that the open ePol page is the case of the number.
 * ExecutarFluxoCombinadoAsync chains the certidão, folha, download, juntada, saída and task steps.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using SolvaLio.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

/// <summary>
/// The Movimentação tab: the ePol case (sync, search, certidão, folhas, peças, saída, entrada,
/// renewal, ePol2 task) and the PJe juntada of its PDF, alone or as one combined flow.
/// </summary>
public partial class MainWindow
{
    /// <summary>Per case: conclude the ePol2 task after the remittance (copied into the movement snapshot).</summary>
    private bool _salvarTarefaPosRemessa;
    /// <summary>Set while the tab's fields are filled in code, so their change events do not re-run the rules.</summary>
    private bool _isUpdatingMovimentacaoUi;

    /// <summary>Type and term that imply each other when one of them is missing or not allowed in the case's state.</summary>
    private static readonly (string Tipo, string Termo)[] ParesSaidaEpol =
    [
        (EpolMovimentacaoRulesService.TipoPedidoNovoPrazo, EpolMovimentacaoRulesService.TermoSolicitacaoPrazoPreso),
        (EpolMovimentacaoRulesService.TipoRelatado, EpolMovimentacaoRulesService.TermoRelatadoPreso),
        (EpolMovimentacaoRulesService.TipoRelatado, EpolMovimentacaoRulesService.TermoRelatadoCotaCumprida),
        (EpolMovimentacaoRulesService.TipoCotaCumprida, EpolMovimentacaoRulesService.TermoRelatadoCotaCumprida),
        (EpolMovimentacaoRulesService.TipoCotaCumprida, EpolMovimentacaoRulesService.TermoRelatadoPreso),
        (EpolMovimentacaoRulesService.TipoCorreicaoExterna, EpolMovimentacaoRulesService.TermoAtualizacaoControleExterno),
    ];

    /// <summary>Fixed lists of the tab (deadline days, PJe remittance terms) and the process field's change event; once, on load.</summary>
    private void PrepararAbaMovimentacao()
    {
        // Both deadline combos get the same fixed choices and default to 90 days.
        foreach (var combo in new[] { EpolEntryDeadlineDaysComboBox, EpolPjePrazoEntradaComboBox })
        {
            foreach (var dias in new[] { "30", "60", "90" })
                combo.Items.Add(dias);
            combo.SelectedItem = "90";
        }

        // The remittance terms and the PDF folder come from the settings; this runs again after
        // Configurações is saved.
        CarregarOpcoesMovimentacao();
        // Blank keeps the type the PJe page already shows.
        EpolPjePjeDocComboBox.IsEditable = true;
        // TextChanged is a bubbling routed event, so registering it on the input catches edits in
        // any text box inside it. Typing a process number therefore refreshes the workflow state
        // and the PJe overlay.
        MovimentacaoProcessInput.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(EpolMovimentacaoInput_Changed));
        // The buttons start in the state an empty form allows.
        UpdateMovimentacaoWorkflowState();
    }

    /// <summary>The PJe remittance terms and the default PDF folder of the settings; on load and after Configurações is saved.</summary>
    private void CarregarOpcoesMovimentacao()
    {
        SetComboItems(MovimentacaoRemittanceTermComboBox, _settings.RemittanceTerms, defaultToInquerito: false);
        MovimentacaoPdfPicker.InitialDirectory = _settings.DefaultPdfDirectory;
    }

    private void ApplyEpolCaseInfo(EpolCaseInfo info, bool createIfMissing, bool switchToEpolAba)
    {
        // The guard is raised so the field and combo changes below do not run the change handlers
        // halfway through. The finally block lowers it even if a setter throws.
        _isUpdatingMovimentacaoUi = true;
        try
        {
            EpolCaseStateTextBox.Text = info.Estado;
            // A blank number or process in the captured info leaves the value already in the form.
            if (!string.IsNullOrWhiteSpace(info.NumeroEpol))
                MovimentacaoEpolInput.EpolNumber = info.NumeroEpol;
            if (!string.IsNullOrWhiteSpace(info.Processo))
                MovimentacaoProcessInput.ProcessNumber = info.Processo;
            // A case without a PJe process is one still to be registered: the Cadastro form gets its number.
            else if (createIfMissing && !string.IsNullOrWhiteSpace(info.NumeroEpol))
                CadastroEpolInput.EpolNumber = info.NumeroEpol;

            // The type list fills both the ePol and the PJe type combos, and the term list fills
            // both term combos, so the two panels offer the same choices for the state.
            var tipos = _epolMovimentacaoRules.ObterTiposMovimentacaoPermitidos(info.Estado);
            var termos = _epolMovimentacaoRules.ObterTermosRemessaPermitidos(info.Estado);
            PreencherOpcoesMovimentacao(EpolMovementTypeComboBox, tipos);
            PreencherOpcoesMovimentacao(EpolPjeMovimentacaoComboBox, tipos);
            PreencherOpcoesMovimentacao(EpolRemittanceTermComboBox, termos);
            PreencherOpcoesMovimentacao(EpolPjeCertidaoComboBox, termos);
        }
        finally
        {
            _isUpdatingMovimentacaoUi = false;
        }

        // An empty state gives no warning, and neither does a state the rules support.
        if (!string.IsNullOrWhiteSpace(info.Estado) && !_epolMovimentacaoRules.EstadoSuportado(info.Estado))
            _logger.Warning($"O estado '{info.Estado}' do caso ePol {info.NumeroEpol} não permite saída nem entrada automática.");
        if (switchToEpolAba)
            EpolWorkflowPanelBorder.BringIntoView();
        // The state is recomputed only after the guard is lowered, once all fields hold their new
        // values.
        UpdateMovimentacaoWorkflowState();
    }

    /// <summary>Refills a combo with the options the state allows, keeping the choice when still allowed.</summary>
    private void PreencherOpcoesMovimentacao(ComboBox combo, IReadOnlyList<string> opcoes)
    {
        // The current choice is read before Clear, because clearing the items drops the selection.
        // The match ignores case, so "relatado" keeps "Relatado". When nothing matches,
        // FirstOrDefault gives null and the combo ends with no selection.
        var atual = ComboValue(combo);
        combo.Items.Clear();
        foreach (var opcao in opcoes)
            combo.Items.Add(opcao);
        combo.SelectedItem = opcoes.FirstOrDefault(o => string.Equals(o, atual, StringComparison.OrdinalIgnoreCase));
    }

    private void ResetEpolMovimentacaoFields(bool preserveLink)
    {
        // Same guard as ApplyEpolCaseInfo: clearing the combos would otherwise fire their change
        // handlers one by one.
        _isUpdatingMovimentacaoUi = true;
        try
        {
            // With preserveLink the case link box is kept and everything else is cleared.
            if (!preserveLink)
                EpolCaseLinkTextBox.Clear();
            MovimentacaoEpolInput.Clear();
            MovimentacaoProcessInput.Clear();
            foreach (var texto in new[] { EpolCaseStateTextBox, EpolFolhaInicialTextBox, EpolFolhaFinalAntesCertidaoTextBox, EpolFolhaFinalCalculadaTextBox, EpolEntryMovementTypeTextBox })
                texto.Clear();
            // These combos lose their items entirely until ApplyEpolCaseInfo fills them for a new
            // state.
            foreach (var combo in new[] { EpolMovementTypeComboBox, EpolRemittanceTermComboBox, EpolPjeMovimentacaoComboBox, EpolPjeCertidaoComboBox })
                combo.Items.Clear();
            // The chained assignment unchecks all three boxes.
            EpolEntradaAutomaticaCheckBox.IsChecked = EpolIncluirCertidaoDownloadCheckBox.IsChecked = EpolArquivoUnicoCheckBox.IsChecked = false;
        }
        finally
        {
            _isUpdatingMovimentacaoUi = false;
        }

        // Called after the guard is lowered, so buttons that need a case or a choice end up
        // disabled.
        UpdateMovimentacaoWorkflowState();
    }

    /// <summary>Fills the folhas of the open case; failures are only logged, because it also runs outside an operation.</summary>
    private async Task AtualizarFolhasMovimentacaoAutomaticamenteAsync(IBrowserAutomationService automation, CancellationToken token)
    {
        try
        {
            // The two calculations are independent: a failed one leaves its box untouched, and the
            // other one still runs.
            var inicial = await _epolPecasDownloadService.CalcularFolhaInicialPrazoAsync(automation, token);
            if (inicial.Ok)
                EpolFolhaInicialTextBox.Text = inicial.FolhaInicial.ToString();
            // No lower bound folha is passed here. DisponibilizarCertidaoMovimentacaoAsync passes
            // the value this box holds once the certidão exists.
            var maior = await _epolPecasDownloadService.CalcularMaiorFolhaAsync(automation, null, false, token);
            if (maior.Ok)
                EpolFolhaFinalAntesCertidaoTextBox.Text = maior.MaiorFolha.ToString();
            // The calculated final folha belongs to the certidão step, so a newly loaded case
            // starts with it empty.
            EpolFolhaFinalCalculadaTextBox.Clear();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning("Não foi possível calcular as folhas do caso ePol: " + ex.Message);
        }
    }

    /// <summary>Sets the flag without raising the checkbox's Click handler.</summary>
    private void DefinirSalvarTarefaPosRemessa(bool valor)
    {
        _salvarTarefaPosRemessa = valor;
        EpolSalvarTarefaPosRemessaCheckBox.IsChecked = valor;
    }

    /// <summary>Enables each step for the case's state and the chosen type/term; the PJe panel needs a valid process.</summary>
    private void UpdateMovimentacaoWorkflowState()
    {
        // A case counts as loaded once the link box has any text.
        var temCaso = !string.IsNullOrWhiteSpace(EpolCaseLinkTextBox.Text);
        var estado = EpolCaseStateTextBox.Text;
        var tipo = ComboValue(EpolMovementTypeComboBox);
        var termo = ComboValue(EpolRemittanceTermComboBox);
        // No step can run without a case, and a saída also needs a state that allows it.
        var saida = temCaso && _epolMovimentacaoRules.EstadoPermiteSaida(estado);
        // Making the certidão available needs a term as well, because the certidão template is
        // chosen by the term.
        EpolDisponibilizarButton.IsEnabled = EpolManualDisponibilizarButton.IsEnabled = saida && termo != "";
        // Without a type or term the saída asks for them (EpolSaidaOptionsWindow).
        EpolMovimentarButton.IsEnabled = EpolManualExecutarSaidaButton.IsEnabled = saida;
        // The complete saída button also needs the type and term pair the rules allow for the
        // state.
        EpolRunButton.IsEnabled = saida && _epolMovimentacaoRules.CombinacaoPermitida(estado, tipo, termo);
        // Entrada is offered when the state only allows entry, or when the saída chosen in the
        // form would be followed by an automatic entrada.
        EpolEntryRunButton.IsEnabled = EpolManualExecutarEntradaButton.IsEnabled = temCaso
            && (_epolMovimentacaoRules.EstadoSomenteEntrada(estado) || ShouldExecutarEntradaAutomatica(RequisicaoSaidaDoFormulario()));
        // The entry type shown is derived from the state, and is cleared when no case is loaded.
        EpolEntryMovementTypeTextBox.Text = temCaso ? EpolMovimentacaoRulesService.ObterTipoEntradaPorEstado(estado) : "";
        // The task checkbox is enabled for an Apreciação type or term, or for a type the rules
        // allow a task update after remittance.
        EpolSalvarTarefaPosRemessaCheckBox.IsEnabled = EpolMovimentacaoRulesService.EhApreciacao(tipo) || EpolMovimentacaoRulesService.EhApreciacao(termo)
            || EpolMovimentacaoRulesService.TipoPermiteAtualizacaoTarefaPosRemessa(EpolMovimentacaoRulesService.ObterValorTipoMovimentacao(tipo), tipo);
        // The overlay hides the PJe panel until the process number is valid.
        PjeManualBlockedOverlay.Visibility = MovimentacaoProcessInput.IsValid ? Visibility.Collapsed : Visibility.Visible;
    }

    private EpolMovimentacaoRequest RequisicaoSaidaDoFormulario()
    {
        // The request takes the values and labels of the current form snapshot, with the link
        // trimmed.
        var snapshot = CapturarMovimentacaoSnapshot();
        return new EpolMovimentacaoRequest(EpolCaseLinkTextBox.Text.Trim(), snapshot.MovementType, snapshot.MovementTypeLabel, snapshot.RemittanceTerm, snapshot.RemittanceTermLabel);
    }

    /// <summary>
    /// Fits the saída to the case's state: a Relatado in "Cota a Cumprir" becomes Cota Cumprida, a
    /// type missing or not allowed is taken from the term, a missing term from the type; an allowed
    /// explicit choice is kept.
    /// </summary>
    private EpolMovimentacaoRequest AjustarSaidaEpolPorTipoOuTermo(EpolMovimentacaoRequest request, string estadoCaso)
    {
        // Null labels become "" so every comparison below is on trimmed text.
        var tipo = request.MovementTypeLabel?.Trim() ?? "";
        var termo = request.RemittanceTermLabel?.Trim() ?? "";
        var permitidos = _epolMovimentacaoRules.ObterTiposMovimentacaoPermitidos(estadoCaso);
        // Relatado is replaced by Cota Cumprida first, so the lookup below checks the replaced
        // type.
        if (tipo == EpolMovimentacaoRulesService.TipoRelatado && _epolMovimentacaoRules.EstadoExigeCotaCumpridaParaRelatado(estadoCaso))
            tipo = EpolMovimentacaoRulesService.TipoCotaCumprida;
        // When the type is not allowed, the first pair with the same term and an allowed type
        // supplies it. With no such pair, FirstOrDefault gives a default tuple whose Tipo is null,
        // and the type is kept. For example, the term TermoRelatadoCotaCumprida in a state that
        // allows only Cota Cumprida skips the Relatado pair and picks TipoCotaCumprida.
        if (!permitidos.Contains(tipo))
            tipo = ParesSaidaEpol.FirstOrDefault(p => p.Termo == termo && permitidos.Contains(p.Tipo)).Tipo ?? tipo;
        // A blank term comes from the first pair listed for the type: TipoRelatado gives
        // TermoRelatadoPreso. A type with no pair leaves the term "".
        if (termo == "")
            termo = ParesSaidaEpol.FirstOrDefault(p => p.Tipo == tipo).Termo ?? "";

        // Values are looked up from the adjusted labels. A label with no known value keeps the
        // request's original value.
        var ajustado = request with
        {
            MovementType = EpolMovimentacaoRulesService.ObterValorTipoMovimentacao(tipo) ?? request.MovementType,
            MovementTypeLabel = tipo,
            RemittanceTerm = EpolMovimentacaoRulesService.ObterValorTermoRemessa(termo) ?? request.RemittanceTerm,
            RemittanceTermLabel = termo
        };
        // The adjustment is logged only when a label actually changed.
        if (ajustado.MovementTypeLabel != request.MovementTypeLabel || ajustado.RemittanceTermLabel != request.RemittanceTermLabel)
            _logger.Info($"Saída ePol ajustada ao estado '{estadoCaso}': {tipo} / {termo}.");
        return ajustado;
    }

    /// <summary>A Pedido de Novo Prazo goes out only to come back in with the new deadline.</summary>
    private bool ShouldExecutarEntradaAutomatica(EpolMovimentacaoRequest request)
        => _epolMovimentacaoRules.TipoExigeValidacaoAposEntrada(request.MovementTypeLabel) || request.MovementType == "0";

    /// <summary>Null when the case reached the state the saída leads to (or the type has none to check).</summary>
    private async Task<AutomationPlaceholderResult?> ValidarEstadoEpolAposSaidaAsync(BrowserWindow browser, EpolMovimentacaoRequest request, CancellationToken token)
    {
        // A type with no expected state skips the check and counts as passed.
        var esperado = _epolMovimentacaoRules.ObterEstadoEsperadoAposSaida(request.MovementTypeLabel);
        return esperado is null ? null : await ValidarEstadoEpolAsync(browser, request.CaseLink, esperado, "saída", token);
    }

    /// <summary>
    /// The expected state comes from the state before the saída, so the caller must record that
    /// state before anything moves the case.
    /// </summary>
    private async Task<AutomationPlaceholderResult?> ValidarEstadoEpolAposEntradaAsync(BrowserWindow browser, EpolEntradaMovimentacaoRequest request, string estadoAntesDaSaida, CancellationToken token)
        => await ValidarEstadoEpolAsync(browser, request.CaseLink, _epolMovimentacaoRules.ObterEstadoEsperadoAposEntrada(estadoAntesDaSaida)!, "entrada", token);

    /// <summary>Reloads the case up to three times, since ePol shows the new state late, and applies the state read.</summary>
    private async Task<AutomationPlaceholderResult?> ValidarEstadoEpolAsync(BrowserWindow browser, string caseLink, string esperado, string etapa, CancellationToken token)
    {
        // The last state read is kept for the failure message.
        var estado = "";
        for (var tentativa = 1; tentativa <= 3; tentativa++)
        {
            // The waits are 2, 4 and 6 seconds, 12 seconds in all over three attempts, and the
            // token can cancel each wait.
            await Task.Delay(TimeSpan.FromSeconds(2 * tentativa), token);
            // The case is reopened through ReabrirCasoEpolAsync so the reload is not taken as a
            // user navigation.
            await ReabrirCasoEpolAsync(browser, caseLink);
            await browser.WaitForEpolLoginCompletionAsync(token);
            var automation = browser.EpolCaseAutomationService ?? throw new InvalidOperationException("A aba Caso ePol não está pronta para automação.");
            await WaitForStableEpolCasePageAsync(automation, token, selectPecasTab: false);
            // The shared automation is pointed at this page before each capture, because other
            // steps may have pointed it elsewhere.
            _automation.SetWebViewAutomation(automation);
            var info = await _automation.CapturarDadosCasoEpolAsync(token, autoSelectTipoAndExecute: false);
            estado = info.Estado;
            if (_epolMovimentacaoRules.EstadoCorrespondeAoEsperado(estado, esperado))
            {
                // The form is updated only from a matching capture. Captures that do not match
                // leave it as it was.
                ApplyEpolCaseInfo(info, createIfMissing: false, switchToEpolAba: false);
                _logger.Success($"Estado do caso ePol após a {etapa}: {estado}.");
                return null;
            }
        }

        // For example: "Após a saída, o caso ePol está em 'X', e não em 'Y'".
        return new AutomationPlaceholderResult("Falha", $"Após a {etapa}, o caso ePol está em '{estado}', e não em '{esperado}'.");
    }

    private static bool EpolCaseInfoMatchesNumber(EpolCaseInfo info, string numeroEpol) => EpolDocumentIdentity.Matches(info.NumeroEpol, numeroEpol);

    /// <summary>
    /// Reads the case open in the automation's page; Erro is set when it is not the case of the number,
    /// so an operation cannot land on whichever case page happened to be open.
    /// </summary>
    private async Task<(EpolCaseInfo Info, string? Erro)> ConfirmarCasoEpolAbertoAsync(IBrowserAutomationService automation, string numeroEpol, CancellationToken token)
    {
        // The automation is set before the capture, and the capture is given the expected number.
        _automation.SetBrowserAutomation(automation);
        var info = await _automation.CapturarDadosCasoEpolAsync(token, numeroEpol);
        // The captured info is returned even on a mismatch, so callers can still log which case
        // was found.
        return (info, EpolCaseInfoMatchesNumber(info, numeroEpol) ? null : $"A página aberta não confirmou o caso ePol {numeroEpol}. Caso capturado: {info.NumeroEpol}.");
    }

    /// <summary>Opens (or reloads) the case in the Caso ePol tab without it echoing back as a user click.</summary>
    private async Task ReabrirCasoEpolAsync(BrowserWindow browser, string link)
    {
        // A counter is used instead of a flag, so overlapping reopenings keep it above zero until
        // the last one ends. Interlocked keeps the count exact, and the finally block decrements
        // even when opening fails.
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

    /// <summary>
    /// Opens the process in the Processo PJe tab from its link, else queries it by number; on true
    /// the PJe automation points at the open process.
    /// </summary>
    private async Task<bool> AbrirProcessoPjeOuReconsultarAsync(string? url, string? processo, CancellationToken token)
    {
        // The link route is used only without Chrome CDP. Otherwise the process is always queried
        // by number.
        if (!string.IsNullOrWhiteSpace(url) && !UseChromeCdp())
        {
            try
            {
                var browser = await EnsureBrowserWindowAsync();
                await browser.OpenPjeProcessUrlAsync(url);
                // True is returned only when the tab exposes an automation service. Otherwise
                // control falls through to the query by number.
                if (browser.ProcessoPjeAutomationService is { } processoPje)
                {
                    _automation.SetWebViewAutomation(processoPje);
                    return true;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed link is only logged, and the query by number follows. Cancellation is
                // not caught.
                _logger.Warning($"Link PJe não abriu ({ex.Message}). Consultando pelo número do processo.");
            }
        }

        // With neither a usable link nor a number there is nothing to open.
        if (string.IsNullOrWhiteSpace(processo))
            return false;
        try
        {
            await OpenPjeForGradeAsync("1º Grau", keepAtCurrentPage: true, preferProcessoWindow: true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.Warning($"PJe não abriu para consultar o processo {processo}: {ex.Message}");
            return false;
        }

        // The query's observation is logged whatever the outcome, and ConsultaPjeOk decides the
        // result.
        var consulta = await ConsultarProcessoNaAbaProcessoPjeAsync(new ConsultaRequest(processo, "1º Grau"), token);
        _logger.Info(consulta.Observation);
        return ConsultaPjeOk(consulta);
    }

    /// <summary>The case link and number of the form, or false after telling the user what is missing.</summary>
    private bool ValidarCasoMovimentacao(out string link, out string numero)
    {
        // The link is canonicalized when possible, otherwise the box text is trimmed. An empty box
        // gives "" and fails below.
        link = CanonicalizarEpolCaseInfoUrl(EpolCaseLinkTextBox.Text) ?? EpolCaseLinkTextBox.Text.Trim();
        numero = MovimentacaoEpolInput.EpolNumber;
        // The error mark is refreshed on every call, so a valid number clears an earlier mark.
        MovimentacaoEpolInput.SetError(!MovimentacaoEpolInput.IsValid);
        if (link == "" || !MovimentacaoEpolInput.IsValid)
        {
            ShowValidationError("Sincronize ou busque o caso ePol (número AAAA.NNNNNNN e link) antes de continuar.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// A blank or non-numeric field reads as 0, which callers treat as "no folha": "45 " gives 45
    /// and "abc" gives 0.
    /// </summary>
    private static int LerFolha(TextBox campo) => int.TryParse(campo.Text.Trim(), out var folha) ? folha : 0;

    private void CarregarCasoNaMovimentacao(EpolCaseInfo info, string link)
    {
        // Resetting also clears the link, which is then set again in canonical form.
        ResetEpolMovimentacaoFields(preserveLink: false);
        EpolCaseLinkTextBox.Text = CanonicalizarEpolCaseInfoUrl(link) ?? link;
        // createIfMissing is true here, so a case without a process fills the Cadastro number.
        ApplyEpolCaseInfo(info, createIfMissing: true, switchToEpolAba: true);
    }

    /// <summary>Folhas of the synced case; a case without process opens Cadastro with its type and typification.</summary>
    private async Task ConcluirSincronizacaoMovimentacaoAsync(IBrowserAutomationService automation, EpolCaseInfo info, CancellationToken token)
    {
        // The folhas are filled before switching tabs, in both branches.
        await AtualizarFolhasMovimentacaoAutomaticamenteAsync(automation, token);
        if (!string.IsNullOrWhiteSpace(info.Processo))
        {
            // A case with a process stays in Movimentação.
            MainTabControl.SelectedItem = MovimentacaoTabItem;
            return;
        }

        // A case without a process goes to Cadastro: the case type read from the page selects the
        // Cadastro type, then the typification runs.
        MainTabControl.SelectedItem = CadastroTabItem;
        var tipoCaso = await CapturarTipoCasoEpolAbertoAsync(automation, info.NumeroEpol);
        if (!string.IsNullOrWhiteSpace(tipoCaso))
            SelectComboItem(CadastroEpolTypeComboBox, tipoCaso);
        await ProcessarTipificacaoCasoAsync(token);
        _logger.Info("Caso sem processo sincronizado. Abrindo seção Cadastro.");
    }

    /// <summary>Reads the case open in the browser's Caso ePol tab into the tab and the index; a page without a case number is left out.</summary>
    private async Task<EpolCaseInfo> SincronizarCasoEpolAbertoAsync(BrowserWindow browser, string url, CancellationToken token)
    {
        // Without the tab's automation service the sync throws and the operation fails.
        var automation = browser.EpolCaseAutomationService ?? throw new InvalidOperationException("A aba Caso ePol não está pronta para automação.");
        _automation.SetWebViewAutomation(automation);
        await WaitForStableEpolCasePageAsync(automation, token, selectPecasTab: false);
        var info = await _automation.CapturarDadosCasoEpolAsync(token, onProgress: null, autoSelectTipoAndExecute: false);
        // A capture with no case number is returned without touching the form, and the caller
        // reports the failure.
        if (string.IsNullOrWhiteSpace(info.NumeroEpol))
            return info;
        // The page's live address is preferred over the given URL.
        var link = await TryGetBrowserLocationHrefAsync(automation, url) ?? url;
        CarregarCasoNaMovimentacao(info, link);
        // The index gets the canonical link just written to the box.
        await AtualizarIndiceComCasoEpolCapturadoAsync(browser, automation, EpolCaseLinkTextBox.Text, info);
        await ConcluirSincronizacaoMovimentacaoAsync(automation, info, token);
        return info;
    }

    private async void SyncEpolCase_Click(object sender, RoutedEventArgs e)
    {
        var history = new OperationHistoryRecord { OperationType = "Sincronizar caso ePol" };
        await ExecuteOperationAsync(RobotState.Consulting, MovimentacaoStopButton, history, async token =>
        {
            var browser = await EnsureBrowserWindowAsync();
            await browser.WaitForEpolLoginCompletionAsync(token);
            // A case page or a document page of a case is accepted.
            if (!IsEpolCaseOrDocumentUrl(browser.EpolCaseCurrentUrl))
                return new AutomationPlaceholderResult("Falha", "Abra um caso na aba Caso ePol do navegador para sincronizar.");
            var info = await SincronizarCasoEpolAbertoAsync(browser, browser.EpolCaseCurrentUrl, token);
            if (string.IsNullOrWhiteSpace(info.NumeroEpol))
                return new AutomationPlaceholderResult("Falha", "Número do caso ePol não encontrado na página aberta.");
            // The history gets the number and process only after a successful capture.
            history.EpolNumber = info.NumeroEpol;
            history.ProcessNumber = info.Processo;
            return new AutomationPlaceholderResult("Sucesso", $"Caso ePol {info.NumeroEpol}: {info.Estado}.");
        });
    }

    private async void SearchEpolCase_Click(object sender, RoutedEventArgs e)
    {
        MovimentacaoEpolInput.SetError(!MovimentacaoEpolInput.IsValid);
        if (!MovimentacaoEpolInput.IsValid)
        {
            ShowValidationError("Informe um número ePol válido (AAAA.NNNNNNN) para buscar o caso.");
            return;
        }

        var numero = MovimentacaoEpolInput.EpolNumber;
        var history = new OperationHistoryRecord { OperationType = "Buscar caso ePol", EpolNumber = numero };
        await ExecuteOperationAsync(RobotState.Consulting, MovimentacaoStopButton, history, async token =>
        {
            EpolCaseInfo? caso = null;
            // caso is set only when the callback runs, that is, when a case was found and loaded
            // into the form.
            var resultado = await SearchAndSyncEpolCaseAsync(numero, history, token, (info, url) =>
            {
                caso = info;
                CarregarCasoNaMovimentacao(info, url);
            }, promptOnMissingCase: true);
            // The sync is finished (folhas, tab choice) only when a case was found and the Caso
            // ePol tab has automation.
            if (caso is not null && (await EnsureBrowserWindowAsync()).EpolCaseAutomationService is { } automation)
                await ConcluirSincronizacaoMovimentacaoAsync(automation, caso, token);
            return resultado;
        });
    }

    private async void EpolCaseLinkTextBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // The link is derived the same way as in ValidarCasoMovimentacao. An empty box does
        // nothing.
        var link = CanonicalizarEpolCaseInfoUrl(EpolCaseLinkTextBox.Text) ?? EpolCaseLinkTextBox.Text.Trim();
        if (link == "")
            return;
        try
        {
            await ReabrirCasoEpolAsync(await EnsureBrowserWindowAsync(), link);
        }
        catch (Exception ex)
        {
            _logger.Warning("Não foi possível abrir o caso ePol: " + ex.Message);
        }
    }

    private void EpolMovimentacaoInput_Changed(object sender, RoutedEventArgs e)
    {
        // Changes made by code while the form is filled are ignored.
        if (_isUpdatingMovimentacaoUi)
            return;
        // A type change is mirrored to the PJe panel, and the automatic entrada box follows the
        // new saída. Other inputs only refresh the state.
        if (sender == EpolMovementTypeComboBox)
        {
            var tipo = ComboValue(EpolMovementTypeComboBox);
            SelectComboItem(EpolPjeMovimentacaoComboBox, tipo);
            EpolEntradaAutomaticaCheckBox.IsChecked = ShouldExecutarEntradaAutomatica(RequisicaoSaidaDoFormulario());
        }

        UpdateMovimentacaoWorkflowState();
    }

    /// <summary>The term picks the type it implies when the chosen one does not fit, and is mirrored to the PJe panel.</summary>
    private void EpolRemittanceTermComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the other change handlers.
        if (_isUpdatingMovimentacaoUi)
            return;
        var termo = ComboValue(EpolRemittanceTermComboBox);
        // Clearing the term only refreshes the state. The type is left alone.
        if (termo != "")
        {
            // The adjustment runs on the form as it is now, with the new term and the current
            // type, against the state shown.
            var ajustado = AjustarSaidaEpolPorTipoOuTermo(RequisicaoSaidaDoFormulario(), EpolCaseStateTextBox.Text);
            SelectComboItem(EpolPjeCertidaoComboBox, termo);
            // Selecting the type raises EpolMovimentacaoInput_Changed, which refreshes the state.
            SelectComboItem(EpolMovementTypeComboBox, ajustado.MovementTypeLabel);
        }

        UpdateMovimentacaoWorkflowState();
    }

    private async void RunEpolDisponibilizar_Click(object sender, RoutedEventArgs e)
    {
        // Without a loaded case nothing runs.
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        var termo = ComboValue(EpolRemittanceTermComboBox);
        // The certidão template is resolved from the term. A term without a template stops here
        // with a message.
        var modelo = _epolMovimentacaoRules.ResolverTemplate(termo);
        if (modelo is null)
        {
            ShowValidationError("Selecione um termo de remessa com modelo de certidão configurado.");
            return;
        }

        // The type is read at click time and passed into the operation.
        var tipo = ComboValue(EpolMovementTypeComboBox);
        var history = new OperationHistoryRecord { OperationType = "Disponibilizar certidão movimentação ePol", EpolNumber = numero, ProcessNumber = MovimentacaoProcessInput.ProcessNumber };
        await ExecuteOperationAsync(RobotState.Moving, MovimentacaoStopButton, history, token => DisponibilizarCertidaoMovimentacaoAsync(link, numero, tipo, modelo, token));
    }

    /// <summary>Generates the term's Certidão Movimentação in the case, makes it available and recomputes the folha final.</summary>
    private async Task<AutomationPlaceholderResult> DisponibilizarCertidaoMovimentacaoAsync(string link, string numero, string tipo, CertidaoMovimentacaoTemplateConfig modelo, CancellationToken token)
    {
        // The case is opened at the link if needed, and the open page must then be the case of the
        // number before anything is generated.
        var automation = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), link, token);
        if ((await ConfirmarCasoEpolAbertoAsync(automation, numero, token)).Erro is { } erroCaso)
            return new AutomationPlaceholderResult("Falha", erroCaso);
        var resultado = await _certidaoMovimentacaoService.DisponibilizarCertidaoMovimentacaoAsync(automation, new DisponibilizarCertidaoMovimentacaoRequest
        {
            CaseId = ExtractCaseIdFromLink(link),
            NumeroEpol = numero,
            EstadoCaso = EpolCaseStateTextBox.Text,
            TipoMovimentacao = tipo,
            Vencimento = await CapturarVencimentoCasoEpolAbertoAsync(automation),
            TermoRemessa = modelo.TermoRemessa,
            TextoBuscaTemplate = modelo.TextoBuscaTemplate,
            TextoTemplateDesejado = modelo.TextoTemplateDesejado,
            LinkCompleto = link
        }, token);
        if (!resultado.Ok)
            return new AutomationPlaceholderResult("Falha", resultado.Erro ?? resultado.Mensagem ?? "Certidão de movimentação não disponibilizada.");

        // The stored "before" folha is passed only when positive: a box with "45" passes 45, and
        // an empty box reads 0 and passes null.
        var maior = await _epolPecasDownloadService.CalcularMaiorFolhaAsync(automation, LerFolha(EpolFolhaFinalAntesCertidaoTextBox) is > 0 and var antes ? antes : null, false, token);
        // A failed recalculation leaves the box unchanged and does not fail the step, because the
        // certidão is already available.
        if (maior.Ok)
            EpolFolhaFinalCalculadaTextBox.Text = maior.MaiorFolha.ToString();
        return new AutomationPlaceholderResult("Sucesso", resultado.Mensagem ?? "Certidão de movimentação disponibilizada no ePol.");
    }

    /// <summary>Asks for the saída's type and term (the ones the state allows) when the form lacks one of them.</summary>
    private bool EscolherOpcoesSaidaEpol(string numero)
    {
        var estado = EpolCaseStateTextBox.Text;
        var tipo = ComboValue(EpolMovementTypeComboBox);
        var termo = ComboValue(EpolRemittanceTermComboBox);
        // When both are chosen, no dialog is shown.
        if (tipo != "" && termo != "")
            return true;

        // The due date comes from the index entry with the same normalized number, or "" when
        // there is none.
        var vencimento = _indiceProcessualStore.Load().Items.FirstOrDefault(i => NormalizarNumeroEpol(i.NumeroEpol) == NormalizarNumeroEpol(numero))?.Vencimento ?? "";
        var janela = new EpolSaidaOptionsWindow(estado, numero, vencimento, _epolMovimentacaoRules.ObterTiposMovimentacaoPermitidos(estado),
            _epolMovimentacaoRules.ObterTermosRemessaPermitidos(estado), tipo, termo) { Owner = this };
        // Closing the dialog without confirming returns false, which cancels the saída.
        if (janela.ShowDialog() != true)
            return false;
        // The type is selected after the term, so the dialog's type is the last value set in the
        // form.
        SelectComboItem(EpolRemittanceTermComboBox, janela.TermoRemessaSelecionado);
        SelectComboItem(EpolMovementTypeComboBox, janela.TipoMovimentacaoSelecionado);
        return true;
    }

    private async void RunEpolSomenteMovimentar_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is shown only once the case is valid.
        if (!ValidarCasoMovimentacao(out var link, out var numero) || !EscolherOpcoesSaidaEpol(numero))
            return;
        // The snapshot is taken before the operation starts, so edits made while it runs do not
        // change the saída.
        var snapshot = CapturarMovimentacaoSnapshot();
        var processo = MovimentacaoProcessInput.ProcessNumber;
        var history = new OperationHistoryRecord { OperationType = "ePol Saída – " + snapshot.MovementTypeLabel, EpolNumber = numero, ProcessNumber = processo };
        // The automatic entrada box is read at click time.
        await ExecuteOperationAsync(RobotState.Moving, MovimentacaoStopButton, history,
            token => ExecutarSaidaMovimentacaoAsync(numero, link, processo, snapshot, EpolEntradaAutomaticaCheckBox.IsChecked == true, history, token));
    }

    /// <summary>
    /// Saída (with the entrada of a deadline request when allowed), then the ePol2 task by the cadastro's
    /// rule (asked, or an Apreciação type or term); a task that needs manual action is a partial success.
    /// </summary>
    private async Task<AutomationPlaceholderResult> ExecutarSaidaMovimentacaoAsync(string numero, string link, string processo, CadastroMovimentacaoSnapshot snapshot, bool executarEntrada, OperationHistoryRecord history, CancellationToken token)
    {
        // The saída and optional entrada run as one step, with progress logged through
        // _logger.Info.
        var movimentacao = await ExecutarSaidaEEntradaEpolAsync(numero, link, processo, snapshot, executarEntrada, history, _logger.Info, token);
        // The renewal is marked as soon as the case moved, even when a later stage of the same
        // step fails.
        if (movimentacao.MovimentacaoExecutada)
            MarkVencidoRenovacaoConcluida(numero, link);
        // For example: "VALIDAR: mensagem", naming the stage that failed.
        if (!movimentacao.Ok)
            return new AutomationPlaceholderResult("Falha", $"{movimentacao.EtapaErro}: {movimentacao.Mensagem}");
        // Without the checkbox or an Apreciação type or term, no ePol2 task is touched.
        if (!snapshot.SalvarTarefaPosRemessa && !EpolMovimentacaoRulesService.EhApreciacao(snapshot.MovementTypeLabel)
            && !EpolMovimentacaoRulesService.EhApreciacao(snapshot.RemittanceTermLabel))
            return new AutomationPlaceholderResult("Sucesso", movimentacao.Mensagem);

        var tarefa = await ConcluirTarefaAposCadastroAsync(numero, snapshot, _logger.Info, token);
        // The saída's message comes first and the task's message is appended to it.
        return new AutomationPlaceholderResult(tarefa.SucessoParcial ? "Sucesso Parcial" : "Sucesso", $"{movimentacao.Mensagem} Tarefa ePol2: {tarefa.Mensagem}");
    }

    private void EpolSalvarTarefaPosRemessaCheckBox_Click(object sender, RoutedEventArgs e)
        => DefinirSalvarTarefaPosRemessa(EpolSalvarTarefaPosRemessaCheckBox.IsChecked == true);

    private async void RunEpolEntrada_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        // The deadline must parse as a whole number of at least 1.
        if (!int.TryParse(ComboValue(EpolEntryDeadlineDaysComboBox), out var prazo) || prazo < 1)
        {
            ShowValidationError("Informe o prazo da entrada em dias (mínimo 1).");
            return;
        }

        // The state before the entrada is recorded here, because the expected state after it is
        // derived from this value.
        var estado = EpolCaseStateTextBox.Text;
        var request = new EpolEntradaMovimentacaoRequest(link, MovimentacaoProcessInput.ProcessNumber, prazo, estado);
        var history = new OperationHistoryRecord { OperationType = $"ePol Entrada {prazo} dias", EpolNumber = numero, ProcessNumber = request.ProcessNumber };
        await ExecuteOperationAsync(RobotState.Moving, EpolEntryStopButton, history, async token =>
        {
            var browser = await EnsureBrowserWindowAsync();
            // The case is opened at the link if needed, and must match the number before the
            // entrada runs.
            if ((await ConfirmarCasoEpolAbertoAsync(await EnsureEpolCaseAutomationAsync(browser, link, token), numero, token)).Erro is { } erroCaso)
                return new AutomationPlaceholderResult("Falha", erroCaso);
            var entrada = await _automation.ExecutarEntradaEpolAsync(request, token);
            // An entrada the automation reports as not concluded fails without the state check.
            if (!ResultadoAutomacaoConcluido(entrada))
                return new AutomationPlaceholderResult("Falha", entrada.Observation);
            // The state check reloads the case up to three times and, on a match, applies the new
            // state to the form.
            var validacao = await ValidarEstadoEpolAposEntradaAsync(browser, request, estado, token);
            if (validacao is not null)
                return validacao;
            MarkVencidoRenovacaoConcluida(numero, link);
            // The message reads the state box, which the check has just updated.
            return new AutomationPlaceholderResult("Sucesso", $"Entrada de {prazo} dias registrada no ePol ({EpolCaseStateTextBox.Text}).");
        });
    }

    private async void CalcularFolhaFinal_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        var history = new OperationHistoryRecord { OperationType = "Calcular folha final ePol", EpolNumber = numero };
        // The "before certidão" folha and the checkbox are read at click time.
        await ExecuteOperationAsync(RobotState.Consulting, MovimentacaoStopButton, history,
            token => CalcularFolhaFinalAsync(link, numero, LerFolha(EpolFolhaFinalAntesCertidaoTextBox), EpolIncluirCertidaoDownloadCheckBox.IsChecked == true, token));
    }

    /// <summary>Last folha above the one before the certidão (and an empty folha inicial); with the certidão included, it must be the last peça.</summary>
    private async Task<AutomationPlaceholderResult> CalcularFolhaFinalAsync(string link, string numero, int folhaAntesCertidao, bool incluirCertidao, CancellationToken token)
    {
        var automation = await EnsureEpolCaseAutomationAsync(await EnsureBrowserWindowAsync(), link, token);
        if ((await ConfirmarCasoEpolAbertoAsync(automation, numero, token)).Erro is { } erroCaso)
            return new AutomationPlaceholderResult("Falha", erroCaso);
        // The initial folha is calculated only when the box is empty or below 1. A failed
        // calculation is ignored.
        if (LerFolha(EpolFolhaInicialTextBox) < 1 && await _epolPecasDownloadService.CalcularFolhaInicialPrazoAsync(automation, token) is { Ok: true } inicial)
            EpolFolhaInicialTextBox.Text = inicial.FolhaInicial.ToString();
        // A folha of 0 means no lower bound and is passed as null.
        var maior = await _epolPecasDownloadService.CalcularMaiorFolhaAsync(automation, folhaAntesCertidao > 0 ? folhaAntesCertidao : null, false, token);
        if (!maior.Ok)
            return new AutomationPlaceholderResult("Falha", maior.Erro ?? "Não foi possível calcular a folha final.");
        // The box is written before the certidão check, so it keeps the folha even when that check
        // fails.
        EpolFolhaFinalCalculadaTextBox.Text = maior.MaiorFolha.ToString();
        // The check runs only with the certidão included, and fails only when the result says the
        // last peça is not the certidão.
        if (incluirCertidao && await _epolPecasDownloadService.ValidarUltimaPecaCertidaoMovimentacaoAsync(automation, token) is { UltimaPecaEhCertidaoMovimentacao: false } ultima)
            return new AutomationPlaceholderResult("Falha", ultima.Motivo ?? ultima.Erro ?? "A última peça não é a Certidão Movimentação.");
        return new AutomationPlaceholderResult("Sucesso", $"Folha final calculada: {maior.MaiorFolha}.");
    }

    private async void BaixarPecas_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        // With the certidão included, the range ends at the calculated folha, otherwise at the one
        // before the certidão. For example, initial 10 and calculated 52 give fls 10 to 52.
        var (inicial, final) = IntervaloFolhasFormulario(EpolIncluirCertidaoDownloadCheckBox.IsChecked == true);
        // The range needs an initial folha of at least 1 and an end not before it.
        if (inicial < 1 || final < inicial)
        {
            ShowValidationError("Informe a folha inicial e calcule a folha final antes de baixar as peças.");
            return;
        }

        var history = new OperationHistoryRecord { OperationType = "Baixar peças ePol", EpolNumber = numero, Observation = $"fls {inicial} a {final}" };
        await ExecuteOperationAsync(RobotState.Consulting, MovimentacaoStopButton, history,
            async token => (await BaixarPecasAsync(link, numero, inicial, final, EpolArquivoUnicoCheckBox.IsChecked == true, history, token)).Resultado);
    }

    private (int Inicial, int Final) IntervaloFolhasFormulario(bool incluirCertidao)
        => (LerFolha(EpolFolhaInicialTextBox), LerFolha(incluirCertidao ? EpolFolhaFinalCalculadaTextBox : EpolFolhaFinalAntesCertidaoTextBox));

    /// <summary>
    /// Downloads the peças of the range: one PDF (armed before the click, then validated) or one
    /// file per peça into a folder of the range. The single PDF goes to the PDF fields of the tab.
    /// </summary>
    private async Task<(AutomationPlaceholderResult Resultado, List<string> Arquivos)> BaixarPecasAsync(
        string link, string numero, int inicial, int final, bool arquivoUnico, OperationHistoryRecord history, CancellationToken token)
    {
        var browser = await EnsureBrowserWindowAsync();
        var automation = await EnsureEpolCaseAutomationAsync(browser, link, token);
        if ((await ConfirmarCasoEpolAbertoAsync(automation, numero, token)).Erro is { } erroCaso)
            return (new AutomationPlaceholderResult("Falha", erroCaso), []);
        // The wait is the download timeout clamped to 5 to 300 seconds: 2 becomes 5 and 600
        // becomes 300.
        var espera = TimeSpan.FromSeconds(Math.Clamp(_settings.PjeProtocolDownloadTimeoutSeconds, 5, 300));
        // For example, "2024.0001234 - fls 10 a 52" after sanitizing, used as folder name or PDF
        // name.
        var nome = $"{SanitizeFileNamePart(numero)} - fls {inicial} a {final}";
        if (!arquivoUnico)
        {
            // Each range gets its own folder under Downloads, and the browser's captured downloads
            // are sent there.
            var pasta = Path.Combine(AppPaths.DownloadsDirectory, nome);
            browser.CaptureTargetDirectory = pasta;
            browser.IsCapturingDownloads = true;
            try
            {
                // false asks for one file per peça.
                var lote = await _epolPecasDownloadService.BaixarPecasPorIntervaloAsync(automation, inicial, final, false, token);
                if (!lote.Ok)
                    return (new AutomationPlaceholderResult("Falha", lote.Erro ?? "Download das peças não executado."), []);
                // The folder is polled until its file count stops changing and no captured download is running.
                var limite = DateTime.Now + espera;
                // Starting at -1 means the first poll never counts as stable. The loop stops after
                // two equal, non-zero counts 3 seconds apart with no capture running; counts of 3,
                // 5, 5 stop it at the third poll. When the time runs out the loop just ends, and
                // the files found decide the result.
                var anterior = -1;
                while (DateTime.Now < limite)
                {
                    await Task.Delay(3000, token);
                    var atual = Directory.Exists(pasta) ? Directory.GetFiles(pasta).Length : 0;
                    if (atual > 0 && atual == anterior && browser.ActiveCapturedDownloads == 0)
                        break;
                    anterior = atual;
                }
            }
            finally
            {
                // Capture is switched off in finally, so later downloads are not diverted even
                // after a failure or cancellation.
                browser.IsCapturingDownloads = false;
            }

            // The files are sorted by name, and the first one becomes the main document in the
            // combined flow.
            var arquivos = Directory.Exists(pasta) ? Directory.GetFiles(pasta).Order().ToList() : [];
            history.DocumentPath = pasta;
            return arquivos.Count == 0
                ? (new AutomationPlaceholderResult("Falha", "Nenhuma peça baixada em " + pasta + "."), arquivos)
                : (new AutomationPlaceholderResult("Sucesso", $"{arquivos.Count} arquivo(s) baixado(s) em {pasta}."), arquivos);
        }

        // The download is armed before the click that starts it, and its task is awaited only
        // after the service returns.
        var download = browser.PrepareNextAutomaticDownloadAsync(nome + ".pdf", AppPaths.DownloadsDirectory, token);
        string caminho;
        try
        {
            var resultado = await _epolPecasDownloadService.BaixarPecasPorIntervaloAsync(automation, inicial, final, true, token);
            if (!resultado.Ok)
            {
                // Each exit path that did not receive the file clears the prepared download, so
                // the next download is not captured under this name.
                browser.ClearPreparedAutomaticDownload();
                return (new AutomationPlaceholderResult("Falha", resultado.Erro ?? "Download das peças não executado."), []);
            }

            // The wait is bounded by the same clamped timeout and ends with a TimeoutException.
            caminho = await download.WaitAsync(espera, token);
        }
        catch (TimeoutException)
        {
            browser.ClearPreparedAutomaticDownload();
            return (new AutomationPlaceholderResult("Falha", "O download das peças não terminou no tempo configurado."), []);
        }
        catch
        {
            // Any other failure, cancellation included, clears the preparation and is rethrown to
            // the operation.
            browser.ClearPreparedAutomaticDownload();
            throw;
        }

        // A saved file that fails the PDF check fails the step with the check's reason.
        if (!ValidarPdfSalvo(caminho, out var erro))
            return (new AutomationPlaceholderResult("Falha", erro), []);
        // The PDF goes into both the tab's picker and the PJe panel's file box, ready for the
        // juntada.
        MovimentacaoPdfPicker.FilePath = caminho;
        PjeMovimentacaoFileTextBox.Text = caminho;
        history.DocumentPath = caminho;
        return (new AutomationPlaceholderResult("Sucesso", "Peças salvas em " + caminho + "."), [caminho]);
    }

    private async void RunEpolRenovarPrazo_Click(object sender, RoutedEventArgs e)
    {
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        // An unparsable or non-positive choice falls back to 30 days.
        var dias = int.TryParse(ComboValue(EpolEntryDeadlineDaysComboBox), out var valor) && valor > 0 ? valor : 30;
        var history = new OperationHistoryRecord { OperationType = "Renovar prazo ePol", EpolNumber = numero, ProcessNumber = MovimentacaoProcessInput.ProcessNumber, Observation = $"{dias} dias" };
        await ExecuteOperationAsync(RobotState.Moving, MovimentacaoStopButton, history, async token =>
        {
            // The case id comes from the link.
            var (erro, dataLida) = await RenovarPrazoCasoEpolAsync(await EnsureBrowserWindowAsync(), link, ExtractCaseIdFromLink(link), numero, dias, token);
            return erro is not null
                ? new AutomationPlaceholderResult("Falha", erro)
                : new AutomationPlaceholderResult("Sucesso", $"Prazo do ePol {numero} renovado por {dias} dias (a partir de: {dataLida}).");
        });
    }

    /// <summary>
    /// Renews the case's deadline and marks it renewed; Erro is null when ePol confirmed the renewal,
    /// else the reason, and DataLida is the "a partir de" date read back from the form.
    /// </summary>
    private async Task<(string? Erro, string? DataLida)> RenovarPrazoCasoEpolAsync(BrowserWindow browser, string link, string? caseId, string numero, int dias, CancellationToken token)
    {
        var epol = await EnsureEpolCaseAutomationAsync(browser, link, token);
        // The page must be stable before the case is confirmed, so the number is read from a fully
        // loaded case.
        await WaitForStableEpolCasePageAsync(epol, token, selectPecasTab: false);
        if ((await ConfirmarCasoEpolAbertoAsync(epol, numero, token)).Erro is { } erroCaso)
            return (erroCaso, null);
        var resultado = await _certidaoMovimentacaoService.RenovarPrazoAsync(epol, new RenovarPrazoRequest { CaseId = caseId, NumeroEpol = numero, QuantidadeDias = dias }, token);
        // Both Ok and Confirmado are needed. The reason falls back from Erro to Etapa to a fixed
        // text.
        if (!(resultado.Ok && resultado.Confirmado))
            return (resultado.Erro ?? resultado.Etapa ?? "renovação não confirmada", null);
        // The renewal is marked only after ePol confirmed it.
        MarkVencidoRenovacaoConcluida(numero, link);
        return (null, resultado.ValorDataAtual);
    }

    /// <summary>The PDF of the tab for the PJe: the tab's picker, else the PJe panel's file.</summary>
    private async void EnviarPdfAoPje_Click(object sender, RoutedEventArgs e)
    {
        var pdf = MovimentacaoPdfPicker.IsEmpty ? PjeMovimentacaoFileTextBox.Text.Trim() : MovimentacaoPdfPicker.FilePath;
        var (inicial, final) = IntervaloFolhasFormulario(EpolIncluirCertidaoDownloadCheckBox.IsChecked == true);
        // A description suffix is added only for a valid range: 10 and 52 give " - fls. 10 a 52",
        // and an empty initial folha gives "".
        await JuntarPdfNoPjeAsync("Enviar PDF ao PJe", pdf, inicial > 0 && final >= inicial ? $" - fls. {inicial} a {final}" : "", MovimentacaoStopButton);
    }

    private void LoadPjeMovimentacaoFile_Click(object sender, RoutedEventArgs e)
        => EscolherPdf(PjeMovimentacaoFileTextBox, "Selecionar PDF para o PJe");

    /// <summary>Puts the chosen PDF into the box.</summary>
    private void EscolherPdf(TextBox destino, string titulo)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = titulo,
            Filter = "PDF (*.pdf)|*.pdf",
            InitialDirectory = Directory.Exists(_settings.DefaultPdfDirectory) ? _settings.DefaultPdfDirectory : AppPaths.DownloadsDirectory
        };
        if (dialog.ShowDialog(this) != true)
            return;
        destino.Text = dialog.FileName;
    }

    private async void RunMovimentacao_Click(object sender, RoutedEventArgs e)
    {
        var termo = ComboValue(MovimentacaoRemittanceTermComboBox);
        // Without a term the operation is a plain juntada, and no termo step runs later.
        await JuntarPdfNoPjeAsync(termo == "" ? "Juntada PJe" : "Remessa PJe – " + termo, PjeMovimentacaoFileTextBox.Text.Trim(), "", PjeMovimentacaoStopButton);
    }

    /// <summary>Validates the process and the PDF, then joins it to the PJe process.</summary>
    private async Task JuntarPdfNoPjeAsync(string operacao, string pdf, string sufixoDescricao, Button stopButton)
    {
        var numero = MovimentacaoEpolInput.EpolNumber;
        var processo = MovimentacaoProcessInput.ProcessNumber;
        MovimentacaoProcessInput.SetError(!MovimentacaoProcessInput.IsValid);
        // The process is checked first, so a missing PDF is reported only for a valid process.
        var erro = !MovimentacaoProcessInput.IsValid ? "Informe um número de processo válido."
            : !File.Exists(pdf) ? "Selecione o PDF a enviar ao PJe."
            : null;
        if (erro is not null)
        {
            ShowValidationError(erro);
            return;
        }

        // The term comes from the PJe remittance combo and decides whether the termo step runs.
        var request = new MovimentacaoRequest(pdf, numero, processo, "1º Grau", ComboValue(MovimentacaoRemittanceTermComboBox), sufixoDescricao);
        var history = new OperationHistoryRecord { OperationType = operacao, EpolNumber = numero, ProcessNumber = processo, DocumentPath = pdf, Grade = "1º Grau" };
        await ExecuteOperationAsync(RobotState.Moving, stopButton, history, async token =>
        {
            // The PJe document type is read when the operation runs, not at click time.
            var juntada = await JuntarDocumentoNoPjeAsync(request, ComboValue(EpolPjePjeDocComboBox), token);
            // A failed juntada, or one without a term, returns as it is.
            if (juntada.Result != "Sucesso" || request.RemittanceTerm == "")
                return juntada;
            // The chosen term goes through the Cadastro's termo step (GerarTermoRemessaPjeAsync).
            var termoConfig = ResolveCadastroTermoRemessaPjeConfig(CapturarMovimentacaoSnapshot() with { RemittanceTermLabel = request.RemittanceTerm });
            var termo = await GerarTermoRemessaPjeAsync(processo, termoConfig, [], _logger.Info, token);
            // The juntada stays done when the termo fails, so that is a partial success.
            return termo.Etapa is null
                ? new AutomationPlaceholderResult("Sucesso", $"{juntada.Observation} {termo.Termo?.Mensagem}")
                : new AutomationPlaceholderResult("Sucesso Parcial", $"{juntada.Observation} Termo de remessa não gerado ({termo.Etapa}: {termo.Erro}).");
        });
    }

    private async Task<AutomationPlaceholderResult> JuntarDocumentoNoPjeAsync(MovimentacaoRequest request, string tipoDocumento, CancellationToken token)
    {
        // The PJe URL resolved for the process and ePol number is tried first, then the query by
        // number.
        if (!await AbrirProcessoPjeOuReconsultarAsync(ResolverPjeUrlManifestacaoPrazo(request.ProcessNumber, request.EpolNumber), request.ProcessNumber, token))
            return new AutomationPlaceholderResult("Falha", $"Não foi possível abrir o processo {request.ProcessNumber} no PJe.");
        var juntada = await _automation.JuntarDocumentoProcessoAsync(request, tipoDocumento, token);
        // JuntadaConcluida alone decides between Sucesso and Falha, and the observation is kept.
        return new AutomationPlaceholderResult(PJeAutomationService.JuntadaConcluida(juntada) ? "Sucesso" : "Falha", juntada.Observation);
    }

    private async void ConsultarProcessoMovimentacao_Click(object sender, RoutedEventArgs e)
    {
        // The state is refreshed first so the overlay matches the input, even when validation
        // stops here.
        UpdateMovimentacaoWorkflowState();
        MovimentacaoProcessInput.SetError(!MovimentacaoProcessInput.IsValid);
        if (!MovimentacaoProcessInput.IsValid)
        {
            ShowValidationError("Informe um número de processo válido para consultar.");
            return;
        }

        var processo = MovimentacaoProcessInput.ProcessNumber;
        var numero = MovimentacaoEpolInput.EpolNumber;
        var history = new OperationHistoryRecord { OperationType = "Consulta", ProcessNumber = processo, EpolNumber = numero, Grade = "1º Grau" };
        await ExecuteOperationAsync(RobotState.Consulting, MovimentacaoStopButton, history, async token =>
            await AbrirProcessoPjeOuReconsultarAsync(ResolverPjeUrlManifestacaoPrazo(processo, numero), processo, token)
                ? new AutomationPlaceholderResult("Sucesso", $"Processo {processo} aberto no PJe.")
                : new AutomationPlaceholderResult("Falha", $"Não foi possível abrir o processo {processo} no PJe."));
    }

    private async void EpolManualAtualizarTarefa_Click(object sender, RoutedEventArgs e)
    {
        MovimentacaoEpolInput.SetError(!MovimentacaoEpolInput.IsValid);
        if (!MovimentacaoEpolInput.IsValid)
        {
            ShowValidationError("Informe o número ePol do caso cuja tarefa será atualizada.");
            return;
        }

        var numero = MovimentacaoEpolInput.EpolNumber;
        var snapshot = CapturarMovimentacaoSnapshot();
        var history = new OperationHistoryRecord { OperationType = "Atualizar tarefa ePol", EpolNumber = numero, Observation = snapshot.MovementTypeLabel };
        await ExecuteOperationAsync(RobotState.Moving, MovimentacaoStopButton, history, async token =>
        {
            var tarefa = await ConcluirTarefaAposCadastroAsync(numero, snapshot, _logger.Info, token);
            // An Atualizada of null, meaning nothing to update, is recorded as Ignorado instead of
            // as a failure.
            return new AutomationPlaceholderResult(tarefa.Atualizada switch { true => "Sucesso", null => "Ignorado", false => "Falha" }, tarefa.Mensagem);
        });
    }

    private void ClearEpolMovimentacao_Click(object sender, RoutedEventArgs e)
    {
        ResetEpolMovimentacaoFields(preserveLink: false);
        // The task checkbox goes back to the settings default, without firing its Click handler.
        DefinirSalvarTarefaPosRemessa(_settings.ClicarSalvarTarefaPosRemessa);
        MovimentacaoPdfPicker.Clear();
        PjeMovimentacaoFileTextBox.Clear();
        // -1 clears the PJe term choice, so a later juntada runs without the termo step.
        MovimentacaoRemittanceTermComboBox.SelectedIndex = -1;
    }

    /// <summary>The ePol panel's or the PJe panel's choices (by the button clicked) as one ePol + PJe request.</summary>
    private async void RunFluxoCombinado_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button decides which panel's combos and deadline are read.
        var painelPje = sender == EpolPjeRunButton;
        if (!ValidarCasoMovimentacao(out var link, out var numero))
            return;
        var termo = ComboValue(painelPje ? EpolPjeCertidaoComboBox : EpolRemittanceTermComboBox);
        var tipo = ComboValue(painelPje ? EpolPjeMovimentacaoComboBox : EpolMovementTypeComboBox);
        // The combination is checked against the state shown in the form, with the panel's own
        // type and term.
        if (!MovimentacaoProcessInput.IsValid || !_epolMovimentacaoRules.CombinacaoPermitida(EpolCaseStateTextBox.Text, tipo, termo))
        {
            ShowValidationError("O fluxo ePol + PJe exige o processo e um termo e um tipo de movimentação permitidos para o estado do caso.");
            return;
        }

        // The three folhas and the checkboxes are read at click time. An unparsable deadline
        // becomes 0.
        var request = new EpolPjeRequest(
            MovimentacaoProcessInput.ProcessNumber, numero, link,
            EpolMovimentacaoRulesService.ObterValorTermoRemessa(termo), termo,
            EpolMovimentacaoRulesService.ObterValorTipoMovimentacao(tipo), tipo,
            ComboValue(EpolPjePjeDocComboBox),
            LerFolha(EpolFolhaInicialTextBox), LerFolha(EpolFolhaFinalAntesCertidaoTextBox), LerFolha(EpolFolhaFinalCalculadaTextBox),
            EpolIncluirCertidaoDownloadCheckBox.IsChecked == true, EpolArquivoUnicoCheckBox.IsChecked == true, EpolEntradaAutomaticaCheckBox.IsChecked == true,
            int.TryParse(ComboValue(painelPje ? EpolPjePrazoEntradaComboBox : EpolEntryDeadlineDaysComboBox), out var prazo) ? prazo : 0);
        var history = new OperationHistoryRecord { OperationType = "ePol + PJe Remessa – " + tipo, EpolNumber = numero, ProcessNumber = request.ProcessNumber!, Grade = "1º Grau" };
        await ExecuteOperationAsync(RobotState.Moving, painelPje ? EpolPjeStopButton : MovimentacaoStopButton, history, token => ExecutarFluxoCombinadoAsync(request, history, token));
    }

    /// <summary>
    /// Certidão → folha final → peças → juntada no PJe → saída (and entrada) → tarefa; stops at the
    /// first failing step and names it. The juntada comes before the saída so a failed upload leaves
    /// the case in the police station.
    /// </summary>
    private async Task<AutomationPlaceholderResult> ExecutarFluxoCombinadoAsync(EpolPjeRequest request, OperationHistoryRecord history, CancellationToken token)
    {
        // Null fields become "" for the steps below.
        var link = request.CaseLink ?? "";
        var numero = request.EpolNumber ?? "";
        var processo = request.ProcessNumber ?? "";
        // The template is resolved before anything runs, so a term without a certidão model fails
        // with no change in ePol.
        var modelo = _epolMovimentacaoRules.ResolverTemplate(request.EpolCertidaoLabel ?? "");
        if (modelo is null)
            return new AutomationPlaceholderResult("Falha", $"DISPONIBILIZAR_CERTIDAO: o termo '{request.EpolCertidaoLabel}' não tem modelo de certidão.");

        var passo = await DisponibilizarCertidaoMovimentacaoAsync(link, numero, request.EpolMovementLabel ?? "", modelo, token);
        if (passo.Result != "Sucesso")
            return Falhou("DISPONIBILIZAR_CERTIDAO", passo);
        // This writes the calculated final folha into its box, which the range below reads.
        passo = await CalcularFolhaFinalAsync(link, numero, request.FolhaFinalAntesCertidao, request.IncluirCertidaoDownload, token);
        if (passo.Result != "Sucesso")
            return Falhou("CALCULAR_FOLHA_FINAL", passo);

        // The initial folha of the request is used when positive, otherwise the box, which the
        // previous step may have just filled.
        var inicial = request.FolhaInicial > 0 ? request.FolhaInicial : LerFolha(EpolFolhaInicialTextBox);
        // With the certidão included, the range ends at the folha calculated just now. Otherwise
        // it ends at the "before certidão" folha of the request.
        var final = request.IncluirCertidaoDownload ? LerFolha(EpolFolhaFinalCalculadaTextBox) : request.FolhaFinalAntesCertidao;
        var (baixar, arquivos) = await BaixarPecasAsync(link, numero, inicial, final, request.ArquivoUnico, history, token);
        if (baixar.Result != "Sucesso")
            return Falhou("BAIXAR_PECAS", baixar);

        // arquivos[0] exists because a successful BaixarPecasAsync always returns at least one
        // path. The full list is passed only when there are several files.
        passo = await JuntarDocumentoNoPjeAsync(
            new MovimentacaoRequest(arquivos[0], numero, processo, "1º Grau", request.EpolCertidaoLabel ?? "", $" - fls. {inicial} a {final}", arquivos.Count > 1 ? arquivos : null),
            request.PjeDocType ?? "", token);
        if (passo.Result != "Sucesso")
            return Falhou("JUNTAR_PDF_PJE", passo);

        // The task flag is read from the field when this step starts, not when the flow was
        // clicked.
        var snapshot = new CadastroMovimentacaoSnapshot(request.EpolMovementValue ?? "", request.EpolMovementLabel ?? "", request.EpolCertidaoValue ?? "",
            request.EpolCertidaoLabel ?? "", request.EntradaPrazoDias, _salvarTarefaPosRemessa);
        passo = await ExecutarSaidaMovimentacaoAsync(numero, link, processo, snapshot, request.ExecutarEntradaAutomatica, history, token);
        // A saída failure, or a partial success from the task, is returned unchanged.
        return passo.Result == "Sucesso"
            ? new AutomationPlaceholderResult("Sucesso", $"Certidão, peças fls. {inicial} a {final} juntadas ao processo {processo} e {passo.Observation}")
            : passo;

        // For example, "BAIXAR_PECAS: Nenhuma peça baixada em ...", naming the step before the
        // reason.
        static AutomationPlaceholderResult Falhou(string etapa, AutomationPlaceholderResult resultado) => new("Falha", $"{etapa}: {resultado.Observation}");
    }
}
