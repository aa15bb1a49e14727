/*
 * Runs the PJe process query, the PJe inbox mapping and the upkeep of the stored mapping for the
 * main window. Each button handler builds an OperationHistoryRecord and passes its work to
 * ExecuteOperationAsync as a lambda that returns an AutomationPlaceholderResult. A mapping run
 * goes from the automation service to _pjeMapeamentoStore, where results are merged and saved,
 * then to the process index and the saved diagnosis. Every method that changes the store ends with
 * ApplyPjeMapeamentoData so the grid shows what was saved. Items are found by normalized ePol
 * number or process number, and either one is enough for a match.
 */
using System.Windows;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class MainWindow : Window
{
    private async void RunConsulta_Click(object sender, RoutedEventArgs e)
    {
        // The red state is cleared first, so an input that is now valid does not keep the error
        // from an earlier attempt.
        ConsultaProcessInput.SetError(false);
        if (!ConsultaProcessInput.IsValid)
        {
            ConsultaProcessInput.SetError(true);
            ShowValidationError("Informe um número de processo válido para consultar.");
            return;
        }

        // The query always runs on the first grade. The request is built before the operation
        // starts, so edits made while it runs do not change it.
        var request = new ConsultaRequest(ConsultaProcessInput.ProcessNumber, "1º Grau");
        var history = new OperationHistoryRecord { OperationType = "Consulta", ProcessNumber = request.ProcessNumber, Grade = request.Grade };
        await ExecuteOperationAsync(RobotState.Consulting, ConsultaStopButton, history, async token =>
        {
            // PJe is opened for the request's grade before the query, and keepAtCurrentPage is
            // passed so the current page is left as it is.
            await OpenPjeForGradeAsync(request.Grade, keepAtCurrentPage: true);
            // "Aguardando login" and "Consulta não enviada" are failures of this job.
            var resultado = await _automation.ConsultarProcessoAsync(request, token);
            // Any result that ConsultaPjeOk rejects becomes a Falha whose text joins the original
            // Result and Observation. For example, a result "Consulta não enviada" with
            // observation "X" is recorded as Falha "Consulta não enviada: X".
            return ConsultaPjeOk(resultado) ? resultado : new AutomationPlaceholderResult("Falha", $"{resultado.Result}: {resultado.Observation}");
        });
    }

    /// <summary>
    /// A null subsection means the run covers the whole scope of the type.
    /// </summary>
    private async void MapearPjePendentes_Click(object sender, RoutedEventArgs e) => await ExecutarMapeamentoPjeAsync(PjeMapeamentoTipo.Pendentes, null);

    private async void MapearPjeTodos_Click(object sender, RoutedEventArgs e) => await ExecutarMapeamentoPjeAsync(PjeMapeamentoTipo.TodosPca, null);

    private async void MapearSubsecao_Click(object sender, RoutedEventArgs e)
    {
        // The subsection is the city the mapping rows show (PjeMapeamentoItem.SubsecaoExibicao).
        var subsecao = sender == PjeMapearAmericanaButton ? "Americana"
            : sender == PjeMapearLimeiraButton ? "Limeira"
            : sender == PjeMapearPiracicabaButton ? "Piracicaba"
            : "São Paulo";
        await ExecutarMapeamentoPjeAsync(PjeMapeamentoTipo.TodosPca, subsecao);
    }

    /// <summary>
    /// True while the mapping script waits in the PJe tab for the host's answers: the ePol flows it
    /// asks for then move the expediente in that tab as it is, without reloading it.
    /// </summary>
    private bool _mapeamentoPjeEmCurso;

    /// <summary>
    /// Runs the PJe inbox mapping and stores it: folder snapshots replace the finished folders, a
    /// complete run replaces its scope, a pending-only or partial run merges. The diagnosis opens
    /// once the operation has ended.
    /// </summary>
    private async Task ExecutarMapeamentoPjeAsync(PjeMapeamentoTipo tipo, string? subsecao)
    {
        // This is set inside the lambda and read after ExecuteOperationAsync returns. It stays
        // null when the run fails or is stopped, and then no diagnosis window opens.
        PjeMapeamentoResultado? concluido = null;
        var escopo = subsecao is null ? tipo.ToString() : $"{tipo} - {subsecao}";
        var history = new OperationHistoryRecord { OperationType = "Mapeamento PJe", Grade = "1º Grau", Observation = escopo };
        await ExecuteOperationAsync(RobotState.Consulting, PjeMapeamentoStopButton, history, async token =>
        {
            await OpenPjeForGradeAsync("1º Grau");
            // The login wait in the browser window only runs when Chrome CDP is not in use.
            if (!UseChromeCdp())
                await (await EnsureBrowserWindowAsync()).WaitForPjeLoginCompletionAsync(token);

            PjeMapeamentoResultado resultado;
            // The finally block clears the flag even when the mapping throws or is cancelled, so
            // later ePol flows go back to their normal page handling.
            _mapeamentoPjeEmCurso = true;
            try
            {
                // The full stored mapping is passed as the cache, together with the
                // smart-remittance confirmation setting.
                resultado = await _automation.MapearPjeAsync(_pjeMapeamentoService, tipo, subsecao, BuildPjeMapeamentoCache(), _settings.PjeConfirmSmartRemittance, token);
            }
            finally
            {
                _mapeamentoPjeEmCurso = false;
            }

            // A failed run returns before anything is merged or saved. The stored mapping and the
            // last diagnosis stay as they were.
            if (!resultado.Ok)
                return new AutomationPlaceholderResult("Falha", resultado.Erro ?? "Mapeamento PJe não concluído.");

            var substituirEscopo = resultado.ExecucaoCompleta && tipo != PjeMapeamentoTipo.Pendentes;
            // A folder snapshot is taken only by a non-pending run that reported at least one
            // folder.
            var snapshot = tipo != PjeMapeamentoTipo.Pendentes && resultado.Pastas.Count > 0;
            // On the snapshot path only items that were not forwarded go into the folder merge.
            // Otherwise every item goes through MergeAndSave with the subsection and the replace
            // flag.
            var data = snapshot
                ? _pjeMapeamentoStore.MergeFolderSnapshotsAndSave(resultado.Itens.Where(i => !i.RemessaExecutada), resultado.Pastas)
                : _pjeMapeamentoStore.MergeAndSave(resultado.Itens, subsecao, substituirEscopo);
            // Forwarded items leave the mapping, and their removal is pushed, by MergeAndSave's rule.
            if (snapshot)
                data = _pjeMapeamentoStore.MergeAndSave(resultado.Itens.Where(i => i.RemessaExecutada));
            // The index gets every item the run analysed, not only the ones kept in the mapping,
            // under the same replace rule and subsection.
            MergeIndiceFromPjeMapeamento(resultado.TodosItensAnalisados, substituirEscopo, subsecao);
            ApplyPjeMapeamentoData(data);
            // This saved diagnosis is what AbrirDiagnosticoMapeamento_Click loads later.
            _pjeMapeamentoStore.SalvarUltimoDiagnostico(resultado.TodosItensAnalisados, escopo);
            concluido = resultado;
            return new AutomationPlaceholderResult("Sucesso",
                $"{resultado.Quantidade} processo(s); {resultado.Vinculados} vinculado(s); {resultado.Pendentes} pendente(s); {resultado.Conflitos} conflito(s).");
        });

        if (concluido is not null)
            DiagnosticoMapeamentoWindow.Exibir(this, concluido.TodosItensAnalisados, escopo);
    }

    private void AbrirDiagnosticoMapeamento_Click(object sender, RoutedEventArgs e)
    {
        // A null list means no diagnosis was ever saved. The scope comes back through the out
        // parameter.
        var itens = _pjeMapeamentoStore.CarregarUltimoDiagnostico(out var escopo);
        if (itens is null)
        {
            _logger.Warning("Nenhum diagnóstico de mapeamento salvo. Execute um mapeamento PJe primeiro.");
            return;
        }

        DiagnosticoMapeamentoWindow.Exibir(this, itens, escopo);
    }

    private void ApplyPjeMapeamentoData(PjeMapeamentoData data)
    {
        // The items get their ePol links before they are bound, so the grid shows them already
        // enriched.
        EnriquecerMapeamentoComLinksEpol(data.Items);
        PjeMapeamentoDataGrid.ItemsSource = data.Items;
        // DateTime.MinValue in LastUpdated marks a mapping that has never run. Otherwise the text
        // reads, for example, "12 processo(s) • atualizado em 05/03/2024 14:30".
        PjeMapeamentoStatusTextBlock.Text = data.LastUpdated == DateTime.MinValue
            ? "Mapeamento PJe ainda não executado."
            : $"{data.Items.Count} processo(s) • atualizado em {data.LastUpdated:dd/MM/yyyy HH:mm}";
    }

    /// <summary>
    /// The cache is the whole stored mapping as loaded from disk.
    /// </summary>
    private IEnumerable<PjeMapeamentoItem> BuildPjeMapeamentoCache() => _pjeMapeamentoStore.Load().Items;

    private List<PjeMapeamentoItem> ItensMapeamentoPorNumeroEpolOuProcesso(IEnumerable<PjeMapeamentoItem> itens, string? numeroEpol, string? processo)
    {
        // Both numbers are normalized before comparison. A criterion only applies when its
        // normalized value is not empty, and an item matches on either criterion. A blank process
        // therefore matches by ePol number alone.
        var epol = NormalizarNumeroEpol(numeroEpol);
        var numeroProcesso = string.IsNullOrWhiteSpace(processo) ? "" : NormalizeProcessoNumber(processo);
        return itens.Where(item =>
                (epol != "" && NormalizarNumeroEpol(item.NumeroEpolExibicao) == epol) ||
                (numeroProcesso != "" && string.Equals(NormalizeProcessoNumber(item.ProcessoNumero), numeroProcesso, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Each removal goes through RemoveAndSave, so the cloud learns of it.
    /// </summary>
    private void RemoverItemMapeamentoPorNumeroEpolOuProcesso(string numeroEpol, string? processo)
    {
        // Each RemoveAndSave returns the saved state, so the data reassigned here ends as the
        // state after the last removal. When nothing matches, the grid is simply refreshed with
        // the loaded data.
        var data = _pjeMapeamentoStore.Load();
        foreach (var item in ItensMapeamentoPorNumeroEpolOuProcesso(data.Items, numeroEpol, processo))
            data = _pjeMapeamentoStore.RemoveAndSave(item, out _);
        ApplyPjeMapeamentoData(data);
    }

    private void AtualizarMapeamentoComStatusEpolConsultado(string? processo, string? numeroEpol, EpolCaseInfo caseInfo, string url)
    {
        // Matching runs on a fresh load of the store. When no item matches, the method returns
        // without saving or refreshing the grid.
        var itens = ItensMapeamentoPorNumeroEpolOuProcesso(_pjeMapeamentoStore.Load().Items, numeroEpol, processo);
        if (itens.Count == 0)
            return;

        foreach (var item in itens)
        {
            item.StatusEpol = caseInfo.Estado;
            // The in-progress flag is derived from the state read in ePol, so it follows each new
            // query.
            item.EmAndamentoEpol = EstadoEpolIndicaCasoAtivo(caseInfo.Estado);
            item.EpolUrl = url;
        }

        // Only the matched items are merged back, and the grid shows the state that was saved.
        ApplyPjeMapeamentoData(_pjeMapeamentoStore.MergeAndSave(itens));
    }

    private async Task AtualizarIndiceComProcessoPjeAbertoAsync(BrowserWindow browser, IndiceProcessualItem? item)
    {
        // A missing index item makes this a no-op.
        if (item is null)
            return;

        // PjeUrl is taken from the address of the open process page. This is skipped when the
        // Processo PJe tab has no automation service.
        if (browser.ProcessoPjeAutomationService is { } automation)
            item.PjeUrl = await TryGetBrowserLocationHrefAsync(automation, item.PjeUrl);
        item.EmAndamentoPje = true;
        item.UltimaVerificacao = DateTime.Now;
        // The item is marked in progress and checked now, then merged into the index with Pje as
        // the source.
        _indiceProcessualStore.MergeAndSave(new[] { item }, IndiceProcessualStore.FonteMerge.Pje);
    }
}
