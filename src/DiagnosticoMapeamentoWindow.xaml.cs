/*
 * Builds and shows a modal table that explains, one mapped PJe process at a time, which action was
 * recorded and why. Exibir is the entry point: it ignores empty input and opens the window, whose
 * constructor sets the subtitle and passes the items to CarregarItens. CarregarItens drops items
 * without a process number and runs each one through FormatarCasoIpl and ClassificarItem. It
 * stores the resulting rows in the shared _itensDiagnostico list, binds that list to the grid and
 * fills the summary counters. CopiarRelatorio_Click later reads the same list to put a Markdown
 * table on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using SolvaLio.Models;

namespace SolvaLio
{
    public sealed partial class DiagnosticoMapeamentoWindow : Window
    {
        /// <summary>
        /// Rows shown in the grid and exported by the copy button. Only CarregarItens fills it, and
        /// it clears the list first. The grid is bound to this same instance, and a List raises no
        /// change notifications, so later edits would not show until ItemsSource is set again.
        /// </summary>
        private readonly List<DiagnosticoProcessoItem> _itensDiagnostico = new();
        /// <summary>
        /// Scope label for the report header. It holds the trimmed scope, or "Todas as Subseções"
        /// when the scope is null or whitespace.
        /// </summary>
        private readonly string _escopo;

        /// <summary>
        /// One grid row per mapped process. CasoIpl defaults to an em dash, the same marker
        /// FormatarCasoIpl returns when it finds no case number.
        /// </summary>
        public sealed class DiagnosticoProcessoItem
        {
            public int Indice { get; set; }
            public string Processo { get; set; } = "";
            public string CasoIpl { get; set; } = "—";
            public string AcaoExecutada { get; set; } = "";
            public string DiagnosticoTecnico { get; set; } = "";
            public string Subsecao { get; set; } = "";
        }

        public DiagnosticoMapeamentoWindow(IEnumerable<PjeMapeamentoItem> itens, string? escopo = null)
        {
            InitializeComponent();
            // NaN lets each row take the height its content needs instead of a fixed height.
            DiagnosticoDataGrid.RowHeight = double.NaN;
            _escopo = string.IsNullOrWhiteSpace(escopo) ? "Todas as Subseções" : escopo.Trim();
            
            // The subtitle shows the untrimmed scope when one is given, and a generic mapping
            // label otherwise. Both forms carry the time the window opened.
            if (!string.IsNullOrWhiteSpace(escopo))
            {
                SubtitleTextBlock.Text = $"Subseção: {escopo} • {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            else
            {
                SubtitleTextBlock.Text = $"Mapeamento PJe • {DateTime.Now:dd/MM/yyyy HH:mm}";
            }
            
            CarregarItens(itens);
        }

        /// <summary>
        /// Makes selection follow keyboard focus. A text box inside a row has that row's item as
        /// DataContext, and that item becomes the grid's selected item.
        /// </summary>
        private void SelectableTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement element && element.DataContext is DiagnosticoProcessoItem item)
            {
                DiagnosticoDataGrid.SelectedItem = item;
            }
        }

        /// <summary>
        /// Materializes the items once, so the caller's sequence is enumerated a single time. A
        /// null or empty input returns without opening anything. The dialog is modal, so this call
        /// blocks until the window closes.
        /// </summary>
        public static void Exibir(Window owner, IEnumerable<PjeMapeamentoItem> itens, string? escopo = null)
        {
            var listaItens = itens?.ToList() ?? new List<PjeMapeamentoItem>();
            if (listaItens.Count == 0)
            {
                return;
            }

            var window = new DiagnosticoMapeamentoWindow(listaItens, escopo);
            // An owner is set only when one is passed and it is visible. Otherwise the window
            // opens without an owner.
            if (owner is not null && owner.IsVisible)
            {
                window.Owner = owner;
            }
            window.ShowDialog();
        }

        private void CarregarItens(IEnumerable<PjeMapeamentoItem> itens)
        {
            _itensDiagnostico.Clear();
            var index = 1;
            var totalCautelares = 0;
            var totalDilacoes = 0;
            var totalRemetidos = 0;
            var totalPreservados = 0;

            // Items whose Processo is null, empty or whitespace are skipped before numbering, so
            // Indice has no gaps. Four items with the second one blank give three rows numbered 1
            // to 3.
            var listaValida = itens.Where(i => !string.IsNullOrWhiteSpace(i.Processo)).ToList();

            foreach (var item in listaValida)
            {
                // Prefers ProcessoNumero whenever it is non-null, even if it is empty. Otherwise
                // it uses Processo, which the filter above guarantees is not blank.
                var numeroProcesso = item.ProcessoNumero ?? item.Processo ?? "";
                var casoIpl = FormatarCasoIpl(item);

                ClassificarItem(
                    item,
                    out var acaoExecutada,
                    out var diagnostico,
                    out var ehCautelar,
                    out var ehDilacao,
                    out var ehRemessa,
                    out var ehPreservado);

                // ClassificarItem clears ehPreservado exactly when it sets ehDilacao or ehRemessa,
                // and every path sets one of these three. So preserved plus dilações plus
                // remetidos equals the row count, and cautelares are a subset of the preserved
                // count. Example: 10 rows with 2 cautelares, 3 dilações and 1 remessa show 6
                // preserved.
                if (ehCautelar) totalCautelares++;
                if (ehDilacao) totalDilacoes++;
                if (ehRemessa) totalRemetidos++;
                if (ehPreservado) totalPreservados++;

                _itensDiagnostico.Add(new DiagnosticoProcessoItem
                {
                    Indice = index++,
                    Processo = numeroProcesso,
                    CasoIpl = casoIpl,
                    AcaoExecutada = acaoExecutada,
                    DiagnosticoTecnico = diagnostico,
                    Subsecao = item.SubsecaoExibicao
                });
            }

            DiagnosticoDataGrid.ItemsSource = _itensDiagnostico;

            TotalProcessosText.Text = _itensDiagnostico.Count.ToString();
            TotalPreservadosText.Text = totalPreservados.ToString();
            TotalCautelaresText.Text = totalCautelares.ToString();
            TotalDilacoesText.Text = totalDilacoes.ToString();
            TotalRemetidosText.Text = totalRemetidos.ToString();
        }

        /// <summary>
        /// Picks the case label in priority order: NumeroEpolExibicao as it is, then the first
        /// number found in AposX, then the first in JustificativaContextual, else an em dash. Every
        /// found value gets the "IPL " prefix, whatever prefix the source text carried.
        /// </summary>
        private static string FormatarCasoIpl(PjeMapeamentoItem item)
        {
            if (!string.IsNullOrWhiteSpace(item.NumeroEpolExibicao))
            {
                return "IPL " + item.NumeroEpolExibicao;
            }

            if (!string.IsNullOrWhiteSpace(item.AposX))
            {
                // Captures a year 20xx, a dot and 4 to 8 digits, optionally preceded by IPL, RE,
                // RDE, PIPL or PIC in any case. "RE 2023.0012345" yields "IPL 2023.0012345".
                // "2023.123" has too few digits, and "2023.123456789" has too many for the closing
                // word boundary, so neither matches.
                var iplMatch = Regex.Match(item.AposX, @"\b(?:IPL|RE|RDE|PIPL|PIC)?\s*(20\d{2}\.\d{4,8})\b", RegexOptions.IgnoreCase);
                if (iplMatch.Success)
                {
                    return "IPL " + iplMatch.Groups[1].Value;
                }
            }

            if (!string.IsNullOrWhiteSpace(item.JustificativaContextual))
            {
                var iplMatch = Regex.Match(item.JustificativaContextual, @"\b(?:IPL|RE|RDE|PIPL|PIC)?\s*(20\d{2}\.\d{4,8})\b", RegexOptions.IgnoreCase);
                if (iplMatch.Success)
                {
                    return "IPL " + iplMatch.Groups[1].Value;
                }
            }

            return "—";
        }

        /// <summary>
        /// Maps one item to an action text, a diagnostic text and four counting flags. The rules
        /// are tested in a fixed order and the first match returns, so the order settles overlaps.
        /// For example, an ARQUIVAMENTO item that also has a positive PrazoManifestacaoDias and
        /// RemessaExecutada is reported as a dilação, not as an archiving.
        /// </summary>
        private static void ClassificarItem(
            PjeMapeamentoItem item,
            out string acaoExecutada,
            out string diagnostico,
            out bool ehCautelar,
            out bool ehDilacao,
            out bool ehRemessa,
            out bool ehPreservado)
        {
            ehCautelar = false;
            ehDilacao = false;
            ehRemessa = false;
            ehPreservado = true;

            // Codes are upper-cased with the invariant culture, so comparing them with the
            // upper-case constants ignores case. Null fields become empty strings and match no
            // rule.
            var decisao = (item.DecisaoContextual ?? "").ToUpperInvariant();
            var tipoPendencia = (item.TipoPendencia ?? "").ToUpperInvariant();
            var docTipo = (item.DocumentoAncoraTipo ?? "").ToUpperInvariant();
            var ultimo = item.UltimoMovimento ?? "";
            var titulo = (item.TituloPeca ?? "").ToUpperInvariant();
            var temPecaDilatacao = (item.TemPecaDilatacaoPrazo ?? "").ToUpperInvariant();
            var justificativa = item.JustificativaContextual ?? "";
            // Combined error text. The last movement counts only when it starts with "ERRO:", and
            // the two error fields are appended after it; null parts add nothing. Non-blank text
            // here drives both the 403 check and rule 7.
            var erro = (ultimo.StartsWith("ERRO:", StringComparison.OrdinalIgnoreCase) ? ultimo : "") + item.ErroCota + item.ErroArquivamento;
            
            // docId is either " (id)" or empty, so it can be appended straight onto sentences.
            // docTitulo falls back to TituloPeca when the anchor title is blank.
            var docId = !string.IsNullOrWhiteSpace(item.DocumentoAncoraId) ? $" ({item.DocumentoAncoraId})" : "";
            var docTitulo = string.IsNullOrWhiteSpace(item.DocumentoAncoraTitulo) ? (item.TituloPeca ?? "") : item.DocumentoAncoraTitulo;

            // 0. Checagem de Segurança: Acesso Negado / Segredo de Justiça
            if (temPecaDilatacao.Contains("ACESSO NEGADO") || titulo.Contains("ACESSO NEGADO") || 
                justificativa.Contains("Acesso negado", StringComparison.OrdinalIgnoreCase) || 
                erro.Contains("403") || erro.Contains("acesso negado", StringComparison.OrdinalIgnoreCase))
            {
                // Tested first, so a denied item is reported here even when it also matches later
                // rules. "403" matches anywhere in the combined error text.
                ehPreservado = true;
                acaoExecutada = "Preservado (Acesso Negado / Segredo de Justiça)";
                diagnostico = "Nível 7 (Segurança): Acesso negado aos autos no PJe (HTTP 403 / Segredo de Justiça). O perfil atual não possui permissão para consultar os documentos deste processo. Mantido intacto na Caixa de Entrada para verificação de perfil/habilitação.";
                return;
            }

            // 1. Medida Cautelar Deferida / Busca e Apreensão
            if (decisao == "CAUTELAR_POLICIAL_DEFERIDA" || tipoPendencia == "CAUTELAR_POLICIAL_DEFERIDA" ||
                (ultimo.Contains("medida cautelar", StringComparison.OrdinalIgnoreCase) && ultimo.Contains("deferida", StringComparison.OrdinalIgnoreCase)) ||
                (titulo.Contains("MEDIDA CAUTELAR") && titulo.Contains("DEFERIDA")))
            {
                // A deferred cautelar counts both in the cautelares total and as preserved.
                ehCautelar = true;
                ehPreservado = true;
                acaoExecutada = "Preservado (Medida Cautelar / Busca e Apreensão Deferida)";
                diagnostico = $"Nível 4 (Cautelar Deferida): Decisão de busca e apreensão / medida cautelar policial deferida{docId}. Processo mantido na Caixa de Entrada para cumprimento e deliberações da autoridade policial. ePol 100% preservado.";
                return;
            }

            // 2. Dilação de Prazo Dinâmica
            if (decisao == "PRAZO_DEFERIDO" || decisao == "RETORNO_PF_COM_PRAZO" || 
                (temPecaDilatacao == "SIM" && item.RemessaExecutada) ||
                (item.PrazoManifestacaoDias is not null && item.PrazoManifestacaoDias > 0 && item.RemessaExecutada))
            {
                // Reached through a deferred-deadline decision code. It is also reached when a
                // remessa was executed together with a dilação piece marked "SIM" or a positive
                // PrazoManifestacaoDias.
                ehDilacao = true;
                ehPreservado = false;
                // Falls back to 90 days when no positive deadline is recorded. A PRAZO_DEFERIDO
                // decision with null days reads "Sincronizou 90 dias no ePol".
                var prazo = item.PrazoManifestacaoDias is not null && item.PrazoManifestacaoDias > 0 ? item.PrazoManifestacaoDias.Value : 90;
                var destinoCaixa = !string.IsNullOrWhiteSpace(item.DestinatarioManifestacao) && item.DestinatarioManifestacao != "INDEFINIDO" 
                    ? item.DestinatarioManifestacao 
                    : "caixa do delegado";
                acaoExecutada = $"Sincronizou {prazo} dias no ePol → Moveu PJe para {destinoCaixa}";
                
                var docIDDilatar = "";
                // Prefers the anchor document ID. Otherwise it uses docTitulo with surrounding
                // whitespace and trailing parenthesis characters removed, then wraps it in
                // parentheses.
                if (!string.IsNullOrWhiteSpace(item.DocumentoAncoraId))
                {
                    docIDDilatar = $" (ID {item.DocumentoAncoraId})";
                }
                else if (!string.IsNullOrWhiteSpace(docTitulo))
                {
                    var idFromTitulo = docTitulo.Trim().TrimEnd(')', '(').Trim();
                    docIDDilatar = $" ({idFromTitulo})";
                }

                diagnostico = $"Nível 1 (Fast-Track): Dilação de prazo deferida recente ({prazo} dias){docIDDilatar}. Validou peças no ePol, realizou upload da manifestação ('{prazo} dias') e moveu o processo no PJe para {destinoCaixa}.";
                return;
            }

            // 3. Arquivamento Judicial Determinado
            if (decisao == "ARQUIVAMENTO_DETERMINADO" || tipoPendencia == "ARQUIVAMENTO")
            {
                // The same decision has two outcomes. It counts as a remessa only when
                // RemessaExecutada is set; otherwise it is preserved as still in progress.
                if (item.RemessaExecutada)
                {
                    ehRemessa = true;
                    ehPreservado = false;
                    acaoExecutada = "Arquivamento registrado no ePol → Termo de Remessa ao Judiciário no PJe";
                    diagnostico = $"Nível 3 (Arquivamento): Decisão de arquivamento judicial confirmada{docId}. Registrou arquivamento no ePol e expediu Termo de Remessa ao Judiciário no PJe.";
                }
                else
                {
                    ehPreservado = true;
                    acaoExecutada = "Preservado (Arquivamento em Andamento)";
                    diagnostico = $"Nível 3 (Arquivamento): Decisão de arquivamento judicial confirmada{docId}. Processo mantido na Caixa de Entrada aguardando conclusão das etapas.";
                }
                return;
            }

            // 4. Mera Ciência / Petição de Ciência
            if (docTipo == "MERA_CIENCIA" || tipoPendencia == "MERA_CIENCIA" || 
                decisao == "NENHUMA_ACAO" || tipoPendencia == "PRAZO_DEFERIDO_HOJE" || docTipo == "MANIFESTACAO_DILATACAO_DEFERIDA_HOJE")
            {
                ehPreservado = true;
                // Deadlines granted today get their own preserved message. The other codes in this
                // branch share the mera ciência message.
                if (tipoPendencia == "PRAZO_DEFERIDO_HOJE" || docTipo == "MANIFESTACAO_DILATACAO_DEFERIDA_HOJE")
                {
                    acaoExecutada = "Preservado (Dilação Concedida Hoje)";
                    diagnostico = $"Nível 1 (Fast-Track): Dilação de prazo emitida na data de hoje{docId}. Processo mantido na Caixa de Entrada aguardando virada de ciclo.";
                }
                else
                {
                    acaoExecutada = "Preservado (Mera Ciência - Mantido na Caixa)";
                    diagnostico = $"Nível 4 (Mera Ciência): Petição de ciência sem novos requerimentos{docId}. Processo mantido na Caixa de Entrada para avaliação da autoridade policial.";
                }
                return;
            }

            // 5. Remessa Executada (Termo de Remessa)
            if (item.RemessaExecutada)
            {
                ehRemessa = true;
                ehPreservado = false;
                // Only the exact code PROCURADOR_MPF selects the MPF text. Any other recipient,
                // null included, is described as addressed to the Juízo.
                if (item.DestinatarioManifestacao == "PROCURADOR_MPF")
                {
                    acaoExecutada = "Termo de Remessa ao MPF juntado e assinado via PJeOffice no PJe";
                    diagnostico = $"Nível 4 (Destinatário Explícito): Manifestação dirigida explicitamente ao Ministério Público Federal{docId}. Termo de Remessa gerado, juntado e assinado digitalmente via PJeOffice.";
                }
                else
                {
                    acaoExecutada = "Termo de Remessa juntado e assinado via PJeOffice no PJe";
                    diagnostico = $"Nível 4 (Destinatário Explícito): Manifestação dirigida ao Juízo{docId}. Termo de Remessa gerado, juntado e assinado digitalmente via PJeOffice.";
                }
                return;
            }

            // 6. Revisão Manual (REVISAO)
            if (decisao == "REVISAO" || tipoPendencia == "CONTEXTO_PROCESSUAL_REVISAO")
            {
                ehPreservado = true;
                acaoExecutada = "Preservado (Decisão Judicial / Revisão Manual)";
                // Titles containing Despacho, Decisão or Decisao get the judicial-barrier message.
                // Otherwise the contextual justification is used, and the generic text appears
                // only when there is none.
                if (docTitulo.Contains("Despacho", StringComparison.OrdinalIgnoreCase) || 
                    docTitulo.Contains("Decisão", StringComparison.OrdinalIgnoreCase) || 
                    docTitulo.Contains("Decisao", StringComparison.OrdinalIgnoreCase))
                {
                    diagnostico = $"Nível 4 (Barreira Judicial): Ato judicial ({docTitulo}){docId} identificado no topo da timeline. Barreira de ciclo ativa (sem remessa retroativa). Não foram encontrados comandos automáticos conclusivos. Processo mantido na Caixa de Entrada para revisão manual.";
                }
                else if (!string.IsNullOrWhiteSpace(justificativa))
                {
                    diagnostico = "Nível 7 (Trava de Segurança): " + justificativa + ". Processo mantido na Caixa de Entrada para revisão manual.";
                }
                else
                {
                    diagnostico = $"Nível 7 (Trava de Segurança): Ato judicial/decisão identificada{docId}. Não foram encontrados comandos automáticos conclusivos. Processo mantido na Caixa de Entrada para revisão manual.";
                }
                return;
            }

            // 7. Erro Técnico / Outros Casos
            if (!string.IsNullOrWhiteSpace(erro))
            {
                // Reached only when no classification rule matched, so an error on an item already
                // classified above never shows.
                ehPreservado = true;
                acaoExecutada = "Falha na Análise (Mantido na Caixa)";
                diagnostico = "Erro na execução: " + erro + ". Processo mantido na Caixa de Entrada.";
                return;
            }

            // Fallback for items that match no rule and carry no error. They are preserved, with
            // the justification text when there is one.
            ehPreservado = true;
            acaoExecutada = "Preservado (Mantido na Caixa)";
            diagnostico = !string.IsNullOrWhiteSpace(justificativa)
                ? "Nível Contextual: " + justificativa
                : "Nível 7 (Trava de Segurança): Processo mantido na Caixa de Entrada da PF para deliberações posteriores.";
        }

        /// <summary>
        /// Builds a Markdown table from the current rows in grid order, headed by the scope and the
        /// generation time.
        /// </summary>
        private void CopiarRelatorio_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"### Diagnóstico Processo a Processo ({_escopo})");
                sb.AppendLine($"*Gerado em: {DateTime.Now:dd/MM/yyyy HH:mm}*");
                sb.AppendLine();
                sb.AppendLine("| # | Processo PJe | Caso / IPL | Ação Executada | Diagnóstico |");
                sb.AppendLine("|---|---|---|---|---|");
                
                foreach (var item in _itensDiagnostico)
                {
                    var processo = "`" + item.Processo + "`";
                    var acao = "**" + item.AcaoExecutada + "**";
                    // Only the diagnostic column escapes pipes and turns line breaks into spaces,
                    // which keeps each row on one table line. The other columns are inserted as
                    // they are.
                    var diagnostico = item.DiagnosticoTecnico.Replace("|", "\\|").Replace("\r\n", " ").Replace("\n", " ");
                    sb.AppendLine($"| {item.Indice} | {processo} | {item.CasoIpl} | {acao} | {diagnostico} |");
                }
                
                // The clipboard call can throw, and the catch below turns any failure into a
                // warning box.
                System.Windows.Clipboard.SetText(sb.ToString());
                System.Windows.MessageBox.Show("Relatório em formato de tabela copiado para a área de transferência com sucesso!", 
                    "Copiado", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Falha ao copiar relatório: {ex.Message}", "Erro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Fechar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
