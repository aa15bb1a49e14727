/*
 * Keeps the list of overdue ePol cases and pending ePol tasks: it stores detection results,
 * filters and shows them, and renews deadlines case by case. Stored items come in two kinds, split
 * by IsTarefaPendente. DetectarTudo_Click gives each detection the stored items of the other kind,
 * and AplicarDeteccaoVencidos saves those next to the new results. CarregarVencidosNaTela rebuilds
 * the type filter, badge and timestamp, then hands the data to MostrarVencidosFiltrados, which
 * applies both combos to the grid. Case links come from LinkDoVencido: the item's own link, then
 * the index, then a stored overdue item.
 */
using System.Windows;
using System.Windows.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio;

public partial class MainWindow : Window
{
    private void VencidosRefreshButton_Click(object sender, RoutedEventArgs e) => CarregarVencidosNaTela();

    private void VencidosFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The combos fire while the layout fills them, before there is anything to filter.
        if (IsLoaded)
            MostrarVencidosFiltrados(_vencidosStore.Load());
    }

    /// <summary>
    /// Both detections in one operation; a detection that fails keeps the stored items of its kind.
    /// </summary>
    private async void DetectarTudo_Click(object sender, RoutedEventArgs e)
    {
        var history = new OperationHistoryRecord
        {
            OperationType = "ePol Tarefas e Vencidos",
            Observation = "Iniciando detecção automática de tarefas pendentes e vencidos."
        };
        // The grid stays empty while the detection runs, until the list is loaded onto the screen
        // again.
        VencidosDataGrid.ItemsSource = null;
        await ExecuteOperationAsync(RobotState.Moving, VencidosStopButton, history, async token =>
        {
            // Task detection runs first; the items it keeps are the stored overdue items, not the
            // pending tasks.
            var tarefas = await new DetectarTarefasClosure { window = this, existingVencidos = _vencidosStore.Load(paraGravar: true).Items.Where(i => !i.IsTarefaPendente).ToList() }.DetectarTarefasAsync(token);
            // The store is read again only after task detection has finished, so the tasks kept
            // here are whatever that detection left saved.
            var vencidos = await new DetectarVencidosClosure { window = this, existingTasks = _vencidosStore.Load(paraGravar: true).Items.Where(i => i.IsTarefaPendente).ToList() }.DetectarVencidosAsync(token);
            // Two successes give "Sucesso", one gives "Sucesso Parcial" and none gives "Falha";
            // the two observations are joined with a space.
            var sucessos = new[] { tarefas, vencidos }.Count(r => r.Result == "Sucesso");
            return new AutomationPlaceholderResult(sucessos == 2 ? "Sucesso" : sucessos == 1 ? "Sucesso Parcial" : "Falha", tarefas.Observation + " " + vencidos.Observation);
        });
    }

    /// <summary>
    /// Saves a detection next to the preserved items of the other kind and shows it; a failed
    /// detection leaves the store as it was.
    /// </summary>
    private AutomationPlaceholderResult AplicarDeteccaoVencidos(EpolVencidosResultado resultado, List<EpolVencidoItem> preservados, string descricao)
    {
        foreach (var log in resultado.Logs)
            _logger.Info("[ePol] " + log);
        // A failed detection saves nothing and only redraws the screen from the store, so the
        // earlier items of this kind stay.
        if (!resultado.Ok)
        {
            CarregarVencidosNaTela();
            return new AutomationPlaceholderResult("Falha", resultado.Erro ?? $"Detecção de {descricao} não concluída.");
        }

        // The kept items come first and the new ones follow; the whole list replaces the stored
        // data and gets a fresh timestamp.
        var data = new EpolVencidosData { LastUpdated = DateTime.Now, Items = preservados.Concat(resultado.Itens).ToList() };
        _vencidosStore.Save(data);
        CarregarVencidosNaTela(data);
        return new AutomationPlaceholderResult("Sucesso", $"{resultado.Quantidade} {descricao} detectado(s).");
    }

    /// <summary>
    /// Grid, type filter, badge and last update from the given data, else from the store.
    /// </summary>
    private void CarregarVencidosNaTela(EpolVencidosData? data = null)
    {
        data ??= _vencidosStore.Load();
        // The current choice is read before the items are cleared, so it can be selected again
        // afterwards.
        var tipoSelecionado = ComboValue(VencidosTipoFilterComboBox);
        VencidosTipoFilterComboBox.Items.Clear();
        foreach (var tipo in data.Items.Select(i => i.Tipo?.Trim() ?? "").Where(t => t != "").Distinct(StringComparer.OrdinalIgnoreCase).Order().Prepend("Todos"))
            VencidosTipoFilterComboBox.Items.Add(tipo);
        VencidosTipoFilterComboBox.SelectedItem = VencidosTipoFilterComboBox.Items.Contains(tipoSelecionado) ? tipoSelecionado : "Todos";

        MostrarVencidosFiltrados(data);
        // The badge counts every item whose renewal is not done, pending tasks included; at zero
        // the badge is collapsed.
        var pendentes = data.Items.Count(i => !i.RenovacaoConcluida);
        VencidosBadgeTextBlock.Text = pendentes.ToString();
        VencidosBadgeBorder.Visibility = pendentes > 0 ? Visibility.Visible : Visibility.Collapsed;
        // DateTime.MinValue marks data that has never been saved.
        UltimaAtualizacaoTextBlock.Text = data.LastUpdated == DateTime.MinValue
            ? "Nunca atualizado"
            : $"Atualizado em {data.LastUpdated:dd/MM/yyyy HH:mm}";
    }

    private void MostrarVencidosFiltrados(EpolVencidosData data)
    {
        var status = ComboValue(VencidosFilterComboBox);
        var tipo = ComboValue(VencidosTipoFilterComboBox);
        // "Renovados" is matched by RenovacaoConcluida alone, so it can show both kinds; any other
        // status shows everything, and rows are sorted by due date, earliest first.
        VencidosDataGrid.ItemsSource = data.Items
            .Where(i => status switch
            {
                "Vencidos" => !i.IsTarefaPendente,
                "Tarefas pendentes" => i.IsTarefaPendente,
                "Renovados" => i.RenovacaoConcluida,
                _ => true
            })
            .Where(i => tipo is "" or "Todos" || string.Equals(i.Tipo?.Trim(), tipo, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.VencimentoData)
            .ToList();
    }

    private async void RenovarPrazo_Click(object sender, RoutedEventArgs e)
    {
        var itens = VencidosDataGrid.SelectedItems.OfType<EpolVencidoItem>().ToList();
        if (itens.Count == 0)
        {
            ShowValidationError("Selecione ao menos um caso na lista de vencidos para renovar o prazo.");
            return;
        }

        // Only the digits of the combo text are kept, so "60 dias" gives 60; text with no digits,
        // or a number that does not fit in an int, gives 30.
        var dias = int.TryParse(new string(ComboValue(VencidosPrazoComboBox).Where(char.IsDigit).ToArray()), out var valor) ? valor : 30;
        var history = new OperationHistoryRecord
        {
            OperationType = "Renovar prazo ePol",
            EpolNumber = string.Join(", ", itens.Select(i => i.NumeroEpol)),
            ProcessNumber = string.Join(", ", itens.Select(i => i.NumeroProcesso).Where(p => !string.IsNullOrWhiteSpace(p))),
            Observation = $"{itens.Count} caso(s), {dias} dias"
        };

        await ExecuteOperationAsync(RobotState.Moving, VencidosStopButton, history, async token =>
        {
            var browser = await EnsureBrowserWindowAsync();
            var falhas = new List<string>();
            foreach (var item in itens)
            {
                // Cancelling stops between cases, and results already written for earlier cases
                // stay saved.
                token.ThrowIfCancellationRequested();
                var link = LinkDoVencido(item);
                // An item without a link counts as a failure without opening the browser; a
                // missing case id is taken from the link.
                var erro = link is null ? "caso sem link no ePol" : (await RenovarPrazoCasoEpolAsync(browser, link, item.CaseId ?? ExtractCaseIdFromLink(link), item.NumeroEpol ?? "", dias, token)).Erro;
                if (erro is not null)
                    falhas.Add($"{item.NumeroEpol}: {erro}");
                // The store is reloaded, saved and redrawn after each case, so every entry that
                // matches the item's key shows its outcome as soon as that case is done.
                var data = _vencidosStore.Load(paraGravar: true);
                foreach (var salvo in data.Items.Where(v => EpolVencidosStore.MatchesKey(v, EpolVencidosStore.BuildKey(item))))
                    salvo.Resultado = erro is null ? $"Renovado ({dias} dias)" : "Falha: " + erro;
                _vencidosStore.Save(data);
                CarregarVencidosNaTela(data);
            }

            // With three cases and one failure the message reads "2 de 3" and the result is
            // "Sucesso Parcial"; if all three fail the result is "Falha".
            var renovados = itens.Count - falhas.Count;
            var mensagem = $"{renovados} de {itens.Count} prazo(s) renovado(s)." + (falhas.Count > 0 ? " Falhas: " + string.Join("; ", falhas) : "");
            return new AutomationPlaceholderResult(falhas.Count == 0 ? "Sucesso" : renovados > 0 ? "Sucesso Parcial" : "Falha", mensagem);
        });
    }

    /// <summary>The item's link, else the indexed URL of its number, else a stored case id's; null when none is known.</summary>
    private string? LinkDoVencido(EpolVencidoItem item) =>
        string.IsNullOrWhiteSpace(item.LinkCompleto) ? LocalizarUrlCasoEpol(NormalizarNumeroEpol(item.NumeroEpol)) : item.LinkCompleto;

    /// <summary>
    /// Opens an overdue item's case, fills the Movimentação tab from it (with the task's movement
    /// type for a pending task) and refreshes the index with the type the item already knows. The
    /// caller's already opened case URL stands in for an item without a link.
    /// </summary>
    private async Task ExecutarNavegacaoESincronizacaoVencidoAsync(EpolVencidoItem item, string? urlAberta = null)
    {
        try
        {
            // When neither the link lookup nor urlAberta gives a URL, the throw is caught below
            // and only logged.
            var url = LinkDoVencido(item) ?? urlAberta ?? throw new InvalidOperationException("o item não tem link do caso no ePol.");
            var browser = await EnsureBrowserWindowAsync();
            // CancellationToken.None means this navigation and capture cannot be stopped partway.
            var automation = await EnsureEpolCaseAutomationAsync(browser, url, CancellationToken.None);
            _automation.SetWebViewAutomation(automation);
            await WaitForStableEpolCasePageAsync(automation, CancellationToken.None);
            var caseInfo = await _automation.CapturarDadosCasoEpolAsync(CancellationToken.None, item.NumeroEpol, autoSelectTipoAndExecute: false);

            // The fields are reset, link included, before the resolved URL is written back.
            ResetEpolMovimentacaoFields(preserveLink: false);
            EpolCaseLinkTextBox.Text = url;
            ApplyEpolCaseInfo(caseInfo, true, true);
            await AtualizarFolhasMovimentacaoAutomaticamenteAsync(automation, CancellationToken.None);
            DefinirSalvarTarefaPosRemessa(item.IsTarefaPendente);
            // A rule is looked up only for a pending task, matching its action type while ignoring
            // case, and the first match wins; with no rule the movement type stays as
            // ApplyEpolCaseInfo left it.
            var regra = _settings.TaskRules.FirstOrDefault(r => item.IsTarefaPendente && string.Equals(r.TipoAcao, item.TipoAcaoTarefa, StringComparison.OrdinalIgnoreCase));
            if (regra is not null)
                SelectComboItem(EpolMovementTypeComboBox, regra.TipoMovimentacao);
            MainTabControl.SelectedItem = MovimentacaoTabItem;
            _logger.Info($"Caso vencido {item.NumeroEpol} sincronizado. Abrindo seção Movimentação.");

            // The index is updated after the Movimentação tab is shown, using the type the item
            // already holds.
            await AtualizarIndiceComCasoEpolCapturadoAsync(browser, automation, url, caseInfo, item.Tipo);
        }
        catch (Exception ex)
        {
            // No exception gets past this method; a failure at any step ends as a warning in the
            // log.
            _logger.Warning($"Não foi possível sincronizar o caso vencido {item.NumeroEpol}: {ex.Message}");
        }
    }
}
