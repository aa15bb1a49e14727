/*
 * Connects PJe mapping rows, the processual index store and the ePol browser window. Mapping items
 * are merged into the index store and given ePol links found there. The click handlers work out a
 * case or process URL from the row, then the index, then an on-demand ePol search, and open it in
 * the browser window. The live page's data is then captured back into the index. ePol link clicks
 * coming from the browser are ignored while an automation runs (_cts set) or while
 * _programmaticEpolCaseNavigationDepth counts a navigation the app started itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using SolvaLio.Controls;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Without replaceScope the converted items are merged with the Pje source tag; with it,
        /// the list and subsecaoAlvo (which may be null) go to MergePjeSnapshotAndSave instead.
        /// </summary>
        private void MergeIndiceFromPjeMapeamento(IEnumerable<PjeMapeamentoItem> itens, bool replaceScope = false, string? subsecaoAlvo = null)
        {
            // Materialized once so the store receives a concrete list rather than a lazy query
            // over the caller's items.
            var indiceAtual = IndiceProcessualService.FromPjeMapeamento(itens).ToList();
            if (!replaceScope)
            {
                _indiceProcessualStore.MergeAndSave(indiceAtual, IndiceProcessualStore.FonteMerge.Pje);
                return;
            }

            _indiceProcessualStore.MergePjeSnapshotAndSave(indiceAtual, subsecaoAlvo);
        }

        /// <summary>
        /// Mutates the given items in place, filling only a blank EpolUrl from index entries that
        /// carry both an ePol number and a URL.
        /// </summary>
        private void EnriquecerMapeamentoComLinksEpol(IEnumerable<PjeMapeamentoItem> itens)
        {
            // Keys are normalized numbers compared case-insensitively, and the grouping uses the
            // same comparer as the dictionary, so duplicate keys cannot occur; when two index
            // entries normalize to the same number, the first entry's URL wins.
            var linksPorNumeroEpol = _indiceProcessualStore.Load().Items
                .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) && !string.IsNullOrWhiteSpace(item.EpolUrl))
                .GroupBy(item => NormalizarNumeroEpol(item.NumeroEpol), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().EpolUrl!, StringComparer.OrdinalIgnoreCase);

            foreach (var item in itens)
            {
                var numero = NormalizarNumeroEpol(item.NumeroEpolExibicao);
                // Rows that already have a link, or whose number normalizes to blank, are left
                // untouched.
                if (!string.IsNullOrWhiteSpace(item.EpolUrl) || String.IsNullOrWhiteSpace(numero))
                    continue;

                if (linksPorNumeroEpol.TryGetValue(numero, out var url))
                    item.EpolUrl = CanonicalizarEpolCaseInfoUrl(url) ?? url;
            }
        }

        /// <summary>
        /// Resolves the URL in this order: the row's own EpolUrl, the matching index entry's
        /// EpolUrl, a document URL built from that entry's EpolCaseId, and finally a live ePol
        /// search.
        /// </summary>
        private async void OpenMappedEpolCase_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: PjeMapeamentoItem item })
                return;

            if (!string.IsNullOrWhiteSpace(item.NumeroEpolExibicao))
                ManifestacaoPrazoEpolInput.EpolNumber = item.NumeroEpolExibicao;
            var numero = NormalizarNumeroEpol(item.NumeroEpolExibicao);
            // This lookup compares normalized numbers with ==, so it is case-sensitive, unlike the
            // dictionary used for enrichment.
            var indiceItem = String.IsNullOrWhiteSpace(numero)
                ? null
                : _indiceProcessualStore.Load().Items
                    .FirstOrDefault(indice => NormalizarNumeroEpol(indice.NumeroEpol) == numero);
            var url = string.IsNullOrWhiteSpace(item.EpolUrl) ? indiceItem?.EpolUrl : item.EpolUrl;
            if (string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(indiceItem?.EpolCaseId))
                url = BuildEpolDocumentoCaseUrl(indiceItem.EpolCaseId);

            if (string.IsNullOrWhiteSpace(url))
            {
                EpolCaseInfo? caseInfo = null;
                string resolvedUrl = "";
                var searchHistory = new OperationHistoryRecord
                {
                    OperationType = "Abrir caso ePol pelo Mapeamento PJe",
                    ProcessNumber = item.ProcessoNumero,
                    EpolNumber = item.NumeroEpolExibicao,
                    Observation = "Resolução sob demanda do link ePol"
                };
                // The callback hands back the found case data and URL through the captured locals,
                // which are checked once the search returns.
                var searchResult = await SearchAndSyncEpolCaseAsync(
                    item.NumeroEpolExibicao,
                    searchHistory,
                    CancellationToken.None,
                    (info, foundUrl) =>
                    {
                        caseInfo = info;
                        resolvedUrl = foundUrl;
                    },
                    collapseLeftPanel: true,
                    refreshVencidos: true,
                    persistVencidosWebViewSession: true);

                // The result counts as success only when it is "Sucesso" (ignoring case) and the
                // callback supplied both case data and a non-blank URL; otherwise nothing is
                // opened.
                if (!string.Equals(searchResult.Result, "Sucesso", StringComparison.OrdinalIgnoreCase) ||
                    caseInfo is null || string.IsNullOrWhiteSpace(resolvedUrl))
                {
                    _logger.Warning("Mapeamento PJe: não foi possível resolver o link do ePol " + item.NumeroEpolExibicao + ": " + searchResult.Observation);
                    return;
                }

                var processoMapeamento = NormalizeProcessoNumber(item.ProcessoNumero);
                var processoEpol = NormalizeProcessoNumber(caseInfo.Processo);
                // Keeps a link from being attached to the wrong row: the found case must belong to
                // the same normalized process number, and a blank number on either side also
                // aborts.
                if (string.IsNullOrWhiteSpace(processoMapeamento) ||
                    string.IsNullOrWhiteSpace(processoEpol) ||
                    !string.Equals(processoMapeamento, processoEpol, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Warning($"Mapeamento PJe: o ePol {item.NumeroEpolExibicao} pertence ao processo '{caseInfo.Processo}', não a '{item.ProcessoNumero}'.");
                    return;
                }

                url = resolvedUrl;
                // The resolved link is written back to the row and passed to the mapping status
                // update, so the next click can skip the search.
                item.EpolUrl = resolvedUrl;
                AtualizarMapeamentoComStatusEpolConsultado(item.ProcessoNumero, item.NumeroEpolExibicao, caseInfo, resolvedUrl);
            }

            var browser = await EnsureBrowserWindowAsync();
            // After the browser exists, an indexed URL for the number takes precedence, then
            // canonicalization is applied; if the result still isn't a case or document URL, it is
            // rebuilt from the index case id when one exists.
            url = TryGetIndexedEpolCaseUrlForSelection(numero, url) ?? url;
            url = CanonicalizarEpolCaseInfoUrl(url) ?? url;
            if (!IsEpolCaseOrDocumentUrl(url) && !string.IsNullOrWhiteSpace(indiceItem?.EpolCaseId))
                url = BuildEpolDocumentoCaseUrl(indiceItem.EpolCaseId);
            await browser.OpenEpolCaseAsync(url, selectPecasTab: false);
            // The final argument asks for the Peças tab while waiting for the page to settle
            // before capture.
            await AtualizarIndiceComCasoEpolAbertoAsync(browser, url, true);
        }

        /// <summary>
        /// Handles a case link clicked inside the ePol browser, mirroring the mapping flow but also
        /// syncing overdue items and filling the Movimentação or Cadastro forms.
        /// </summary>
        private async Task HandleEpolCaseLinkSelectedAsync(string url, string caseNumber)
        {
            if (_cts != null)
            {
                _logger.Warning("[MainWindow] Evento de clique de caso no ePol ignorado porque há uma automação em execução.");
                return;
            }

            // Volatile.Read reads the current counter value; any value above zero means the app
            // itself started the navigation, so the event is dropped.
            if (Volatile.Read(ref _programmaticEpolCaseNavigationDepth) > 0)
            {
                _logger.Info("[MainWindow] Evento de caso ePol ignorado porque a navegação foi iniciada pelo próprio app.");
                return;
            }

            DefinirSalvarTarefaPosRemessa(false);
            _logger.Info($"[MainWindow] Evento de clique de caso recebido. URL: '{url}', Numero: '{caseNumber}'");

            var numberNorm = NormalizarNumeroEpol(caseNumber);
            var targetUrl = url;

            IndiceProcessualItem? matchedIndexItem = null;
            if (!string.IsNullOrWhiteSpace(numberNorm))
            {
                matchedIndexItem = _indiceProcessualStore.Load().Items
                    .FirstOrDefault(i => string.Equals(NormalizarNumeroEpol(i.NumeroEpol), numberNorm, StringComparison.OrdinalIgnoreCase));

                // The index supplies a URL only when the event carried none, preferring the stored
                // EpolUrl over one built from the case id.
                if (matchedIndexItem != null && string.IsNullOrWhiteSpace(targetUrl))
                {
                    targetUrl = matchedIndexItem.EpolUrl;
                    if (string.IsNullOrWhiteSpace(targetUrl) && !string.IsNullOrWhiteSpace(matchedIndexItem.EpolCaseId))
                        targetUrl = BuildEpolDocumentoCaseUrl(matchedIndexItem.EpolCaseId);
                }
            }

            // A matching overdue item is found by normalized ePol number or by its case link, and its
            // link is used only when the index gave none.
            EpolVencidoItem? matchedVencidoItem = null;
            // If the grid is not bound to EpolVencidoItem objects, no overdue match is attempted.
            if (VencidosDataGrid.ItemsSource is IEnumerable<EpolVencidoItem> vencidos)
            {
                // Links are compared after canonicalizing both sides, each falling back to its raw
                // value, so different forms of the same case URL still match.
                matchedVencidoItem = vencidos.FirstOrDefault(v =>
                    (!string.IsNullOrWhiteSpace(numberNorm) && string.Equals(NormalizarNumeroEpol(v.NumeroEpol), numberNorm, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(targetUrl) && string.Equals(CanonicalizarEpolCaseInfoUrl(v.LinkCompleto) ?? v.LinkCompleto, CanonicalizarEpolCaseInfoUrl(targetUrl) ?? targetUrl, StringComparison.OrdinalIgnoreCase)));
            }

            if (string.IsNullOrWhiteSpace(targetUrl) && matchedVencidoItem != null)
                targetUrl = matchedVencidoItem.LinkCompleto;

            // Reached only when the event, the index and the overdue list all gave no URL.
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                _logger.Warning("Não foi possível determinar a URL de destino para o caso '" + caseNumber + "'.");
                return;
            }

            targetUrl = TryGetIndexedEpolCaseUrlForSelection(numberNorm, targetUrl) ?? targetUrl;
            targetUrl = CanonicalizarEpolCaseInfoUrl(targetUrl) ?? targetUrl;

            var browser = await EnsureBrowserWindowAsync();
            await browser.OpenEpolCaseAsync(targetUrl, selectPecasTab: false);

            // An overdue match hands the whole sync to
            // ExecutarNavegacaoESincronizacaoVencidoAsync; otherwise the case is captured here
            // directly.
            if (matchedVencidoItem != null)
            {
                _logger.Info("Sincronizando caso com o item vencido correspondente.");
                await ExecutarNavegacaoESincronizacaoVencidoAsync(matchedVencidoItem, targetUrl);
            }
            else
            {
                // The index's ePol number is preferred over the raw number from the click event.
                if (matchedIndexItem != null && !string.IsNullOrWhiteSpace(matchedIndexItem.NumeroEpol))
                    ManifestacaoPrazoEpolInput.EpolNumber = matchedIndexItem.NumeroEpol;
                else if (!string.IsNullOrWhiteSpace(caseNumber))
                    ManifestacaoPrazoEpolInput.EpolNumber = caseNumber;

                await browser.WaitForEpolLoginCompletionAsync(CancellationToken.None);
                var epolAutomation = browser.EpolCaseAutomationService;
                // Without an automation service, no capture runs and the index is not updated.
                if (epolAutomation != null)
                {
                    _automation.SetWebViewAutomation(epolAutomation);

                    // URLs under "/epol2/" are treated as the legacy case page, where the Peças
                    // tab is not selected while waiting.
                    var isLegacyEpolCaseUsage = targetUrl.Contains("/epol2/", StringComparison.OrdinalIgnoreCase);
                    await WaitForStableEpolCasePageAsync(epolAutomation, CancellationToken.None, selectPecasTab: !isLegacyEpolCaseUsage);
                    var caseInfo = await _automation.CapturarDadosCasoEpolAsync(CancellationToken.None, onProgress: null, autoSelectTipoAndExecute: false);

                    // A case with a process number goes to the Movimentação tab; one without goes
                    // to Cadastro, where its type is captured, selected in the combo box and then
                    // used for tipificação.
                    if (!string.IsNullOrWhiteSpace(caseInfo.Processo))
                    {
                        ResetEpolMovimentacaoFields(preserveLink: false);
                        EpolCaseLinkTextBox.Text = targetUrl;
                        ApplyEpolCaseInfo(caseInfo, true, true);
                        await AtualizarFolhasMovimentacaoAutomaticamenteAsync(epolAutomation, CancellationToken.None);
                        MainTabControl.SelectedItem = MovimentacaoTabItem;
                        _logger.Info($"Caso com processo ({caseInfo.Processo}) sincronizado com sucesso. Abrindo seção Movimentação.");
                    }
                    else
                    {
                        ResetEpolMovimentacaoFields(preserveLink: false);
                        EpolCaseLinkTextBox.Text = targetUrl;
                        ApplyEpolCaseInfo(caseInfo, true, true);
                        await AtualizarFolhasMovimentacaoAutomaticamenteAsync(epolAutomation, CancellationToken.None);
                        MainTabControl.SelectedItem = CadastroTabItem;
                        var tipoCaso = await CapturarTipoCasoEpolAbertoAsync(epolAutomation);
                        if (!string.IsNullOrWhiteSpace(tipoCaso))
                            SelectComboItem(CadastroEpolTypeComboBox, tipoCaso);
                        await ProcessarTipificacaoCasoAsync(CancellationToken.None);
                        _logger.Info("Caso sem processo sincronizado com sucesso. Abrindo seção Cadastro.");
                    }
                    // Peças tab selection during the index refresh follows whether the captured
                    // case had a process number.
                    await AtualizarIndiceComCasoEpolAbertoAsync(browser, targetUrl, !string.IsNullOrWhiteSpace(caseInfo.Processo));
                }
            }
        }

        /// <summary>
        /// Opens the PJe process of a mapping row, reusing its stored link when still fresh, and
        /// then records it in the index.
        /// </summary>
        private async void OpenMappedPjeProcess_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement { DataContext: PjeMapeamentoItem item })
                return;

            if (!string.IsNullOrWhiteSpace(item.NumeroEpolExibicao))
                ManifestacaoPrazoEpolInput.EpolNumber = item.NumeroEpolExibicao;

            // Link dinâmico com validade de 12 horas
            string? targetUrl = null;
            // Worked example: a row checked at 08:00 reuses its link on a click at 19:59, but at
            // 20:01 the link is dropped and the process is looked up by number; times use local
            // DateTime.Now.
            if (!string.IsNullOrWhiteSpace(item.Url) && (DateTime.Now - item.UltimaVerificacao) < TimeSpan.FromHours(12))
            {
                targetUrl = item.Url;
            }

            var numeroProcesso = item.ProcessoNumero;
            if (string.IsNullOrWhiteSpace(targetUrl) && string.IsNullOrWhiteSpace(numeroProcesso))
            {
                _logger.Warning("Processo do mapeamento sem número ou link PJe disponível.");
                return;
            }

            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                _logger.Info("Link PJe dinâmico ausente ou expirado (>12h). Consultando pelo número do processo.");
            }

            // targetUrl is null here when the link was missing or stale, with the process number
            // passed as the alternative.
            if (!await AbrirProcessoPjeOuReconsultarAsync(targetUrl, numeroProcesso, CancellationToken.None))
            {
                _logger.Warning("Não foi possível abrir o processo do mapeamento.");
                return;
            }

            var browser = await EnsureBrowserWindowAsync();
            // The row is merged with the default, non-snapshot merge, then converted again for the
            // index refresh; FirstOrDefault yields null if the conversion produced no entry.
            MergeIndiceFromPjeMapeamento(new[] { item });
            await AtualizarIndiceComProcessoPjeAbertoAsync(browser, IndiceProcessualService.FromPjeMapeamento(new[] { item }).FirstOrDefault());
        }

        /// <summary>
        /// Captures the open case and merges it into the index; every exception is caught and
        /// logged as a warning, so the async void callers never see a failure.
        /// </summary>
        private async Task AtualizarIndiceComCasoEpolAbertoAsync(
            BrowserWindow browser,
            string? fallbackUrl,
            bool selectPecasTab = true,
            EpolCaseInfo? caseInfoFallback = null,
            string? numeroEpolFallback = null)
        {
            try
            {
                await browser.WaitForEpolLoginCompletionAsync(CancellationToken.None);
                var automation = browser.EpolCaseAutomationService;
                if (automation is null)
                    return;

                await WaitForStableEpolCasePageAsync(automation, CancellationToken.None, selectPecasTab);
                _automation.SetWebViewAutomation(automation);
                var capturadoCaseInfo = await _automation.CapturarDadosCasoEpolAsync(CancellationToken.None, onProgress: null, autoSelectTipoAndExecute: false);

                // Each field takes the captured value when non-blank, else the fallback case's
                // value, else ""; the ePol number also tries numeroEpolFallback before "".
                var estado = !string.IsNullOrWhiteSpace(capturadoCaseInfo.Estado) ? capturadoCaseInfo.Estado : (caseInfoFallback?.Estado ?? "");
                var processo = !string.IsNullOrWhiteSpace(capturadoCaseInfo.Processo) ? capturadoCaseInfo.Processo : (caseInfoFallback?.Processo ?? "");
                var numeroEpol = !string.IsNullOrWhiteSpace(capturadoCaseInfo.NumeroEpol) ? capturadoCaseInfo.NumeroEpol : (caseInfoFallback?.NumeroEpol ?? numeroEpolFallback ?? "");
                var tipificacao = !string.IsNullOrWhiteSpace(capturadoCaseInfo.TipificacaoPenal) ? capturadoCaseInfo.TipificacaoPenal : (caseInfoFallback?.TipificacaoPenal ?? "");

                var caseInfo = new EpolCaseInfo(estado, processo, numeroEpol, tipificacao);

                // No type fallback is passed, so the type capture gets the longer 15000 ms
                // timeout.
                await AtualizarIndiceComCasoEpolCapturadoAsync(browser, automation, fallbackUrl, caseInfo, null);
            }
            catch (Exception ex)
            {
                _logger.Warning("Nao foi possivel atualizar o indice com o caso ePol aberto: " + ex.Message);
            }
        }

        private async Task AtualizarIndiceComCasoEpolCapturadoAsync(
            BrowserWindow browser,
            WebViewAutomationService automation,
            string? fallbackUrl,
            EpolCaseInfo caseInfo,
            string? tipoFallback = null)
        {
            // With no fallback type the capture waits up to 15000 ms; with one it waits 3000 ms,
            // because a failed capture can then use the fallback.
            var timeout = string.IsNullOrWhiteSpace(tipoFallback) ? 15000 : 3000;
            var tipo = await CapturarTipoCasoEpolAbertoAsync(automation, caseInfo.NumeroEpol, timeout);
            if (string.IsNullOrWhiteSpace(tipo))
                tipo = tipoFallback;
            var vencimento = await CapturarVencimentoCasoEpolAbertoAsync(automation);
            // The live location href is read from the page, with fallbackUrl or the browser's
            // current case URL given as the default.
            var liveUrl = await TryGetBrowserLocationHrefAsync(automation, fallbackUrl ?? browser.EpolCaseCurrentUrl);
            // The effective URL is the live href when non-blank, else fallbackUrl, in canonical
            // form when canonicalization succeeds.
            var effectiveUrl = CanonicalizarEpolCaseInfoUrl(string.IsNullOrWhiteSpace(liveUrl) ? fallbackUrl : liveUrl)
                ?? (string.IsNullOrWhiteSpace(liveUrl) ? fallbackUrl : liveUrl);

            // The page captures above have already run; an entry with neither an ePol number nor a
            // process number is not saved.
            if (string.IsNullOrWhiteSpace(caseInfo.NumeroEpol) && string.IsNullOrWhiteSpace(caseInfo.Processo))
                return;

            // The case id is extracted from the effective URL, and the active flag is derived from
            // the captured Estado.
            var item = new IndiceProcessualItem
            {
                Tipo = tipo,
                NumeroEpol = caseInfo.NumeroEpol,
                NumeroProcesso = caseInfo.Processo,
                Vencimento = vencimento,
                EpolUrl = effectiveUrl,
                EpolCaseId = ExtractCaseIdFromLink(effectiveUrl),
                StatusEpol = caseInfo.Estado,
                EmAndamentoEpol = EstadoEpolIndicaCasoAtivo(caseInfo.Estado),
                Origem = "ePol",
                UltimaVerificacao = DateTime.Now
            };

            // Merged with the Auto source tag, unlike the mapping merges, which use Pje.
            _indiceProcessualStore.MergeAndSave(new[] { item }, IndiceProcessualStore.FonteMerge.Auto);
        }
    }
}
