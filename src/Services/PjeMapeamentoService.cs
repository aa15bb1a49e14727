using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// Maps the PJe "Expedientes" panel: one read-only script walks jurisdiction → caixa and reads every row
/// (and the autos of rows the cache does not already know); the rows are classified here; a second,
/// run-once script asks the host (web messages) to check and resolve in ePol the items that need it.
/// </summary>
public sealed class PjeMapeamentoService
{
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly Logger _logger;

    public PjeMapeamentoService(Logger logger)
    {
        _logger = logger;
    }

    public async Task<PjeMapeamentoResultado> MapearAsync(
        IBrowserAutomationService browser,
        PjeMapeamentoTipo tipo,
        string? subsecaoAlvo,
        IEnumerable<PjeMapeamentoItem>? cacheMapeamento,
        bool confirmSmartRemittance,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _logger.Info($"Mapeamento PJe ({tipo}) iniciado{(string.IsNullOrWhiteSpace(subsecaoAlvo) ? "" : $" na subseção '{subsecaoAlvo}'")}.");

        // A cached row is known when its key and last movement are unchanged and it was already
        // classified: its autos are not read again and its classification is reused.
        var conhecidos = (cacheMapeamento ?? [])
            .Where(i => !string.IsNullOrWhiteSpace(i.TipoPendencia) || !string.IsNullOrWhiteSpace(i.DecisaoContextual))
            .GroupBy(i => PjeMapeamentoStore.BuildKey(i) + "|" + i.UltimoMovimento, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var raw = await browser.ExecuteScriptAwaitingPromiseAsync(
            BuildMapearScript(tipo, subsecaoAlvo ?? "", conhecidos.Keys)).WaitAsync(cancellationToken);
        var resultado = EpolPecasDownloadService.DeserializeWebView2Result<PjeMapeamentoResultado>(raw) ?? new PjeMapeamentoResultado { Erro = "O script de mapeamento do PJe não retornou um resultado legível." };
        resultado.Tipo = tipo.ToString();
        if (!resultado.Ok)
        {
            resultado.ExecucaoCompleta = false;
            _logger.Warning($"Mapeamento PJe não concluído: {resultado.Erro}");
            return resultado;
        }

        var todos = resultado.Itens;
        if (tipo != PjeMapeamentoTipo.IndexarPastas)
        {
            foreach (var item in todos)
            {
                if (conhecidos.TryGetValue(PjeMapeamentoStore.BuildKey(item) + "|" + item.UltimoMovimento, out var cache))
                    CopiarClassificacao(cache, item);
                else
                    Classificar(item);
            }

            var acionaveis = todos.Where(i => !i.RemessaExecutada && AcaoEpol(i) is not null).ToList();
            if (acionaveis.Count > 0)
            {
                _logger.Info($"Mapeamento PJe: {acionaveis.Count} expediente(s) dependem do ePol.");
                var sincronizacao = await SincronizarAsync(browser, acionaveis, true, confirmSmartRemittance, cancellationToken);
                if (sincronizacao.Ok)
                    resultado.Conflitos = sincronizacao.Falhas;
                else
                {
                    resultado.ExecucaoCompleta = false;
                    _logger.Warning($"Mapeamento PJe: sincronização com o ePol não concluída: {sincronizacao.Erro}");
                }
            }
        }

        resultado.TodosItensAnalisados = todos;
        resultado.Itens = tipo == PjeMapeamentoTipo.IndexarPastas
            ? todos
            : todos.Where(i => i.NumeroEpolExibicao is not null || i.RemessaExecutada).ToList();
        resultado.Quantidade = todos.Count;
        resultado.Vinculados = todos.Count(i => i.NumeroEpolExibicao is not null);
        resultado.Pendentes = todos.Count(i => !i.RemessaExecutada && !string.IsNullOrWhiteSpace(i.TipoPendencia));
        _logger.Success($"Mapeamento PJe concluído{(resultado.ExecucaoCompleta ? "" : " parcialmente")}: {resultado.Quantidade} expediente(s), {resultado.Vinculados} vinculado(s) ao ePol, {resultado.Pendentes} pendente(s), {resultado.Conflitos} conflito(s).");
        return resultado;
    }

    /// <summary>
    /// Resumes one arquivamento item from the Processo PJe tab: the page asks the host to run the
    /// arquivamento steps (checkpointed by the host) and the item comes back with the reached stage.
    /// </summary>
    public async Task<PjeMapeamentoResultado> ProcessarPendenteAsync(
        IBrowserAutomationService automation,
        PjeMapeamentoItem item,
        IEnumerable<PjeMapeamentoItem> cache,
        CancellationToken cancellationToken)
    {
        // The host finds the saved checkpoint by document id: take it from the saved mapping when the row lost it.
        var salvo = cache.FirstOrDefault(i => i.ProcessoNumero == item.ProcessoNumero && !string.IsNullOrWhiteSpace(i.DocumentoPjeId));
        item.DocumentoPjeId ??= salvo?.DocumentoPjeId;
        item.DocumentoPjeUrl ??= salvo?.DocumentoPjeUrl;
        _logger.Info($"Retomando arquivamento de {item.ProcessoNumero} (etapa {item.EtapaArquivamento ?? ArquivamentoEtapas.Detectado}).");

        var sincronizacao = await SincronizarAsync(automation, [item], false, false, cancellationToken);
        return new PjeMapeamentoResultado
        {
            Ok = sincronizacao.Ok,
            Erro = sincronizacao.Erro,
            Tipo = "Arquivamento",
            Quantidade = 1,
            Itens = [item],
            TodosItensAnalisados = [item],
            ExecucaoCompleta = sincronizacao.Ok
        };
    }

    private async Task<(bool Ok, string? Erro, int Falhas)> SincronizarAsync(
        IBrowserAutomationService browser,
        List<PjeMapeamentoItem> itens,
        bool consultarStatus,
        bool confirmar,
        CancellationToken cancellationToken)
    {
        var pedidos = itens.Select(item => new
        {
            status = consultarStatus
                ? new ConsultarStatusEpolRequest { Processo = item.ProcessoNumero ?? "", NumeroEpol = item.NumeroEpolExibicao ?? "", EpolUrl = item.EpolUrl ?? "", ManterEpolAtivoParaSincronizacao = true }
                : null,
            sync = new SyncManifestacaoEpolRequest
            {
                Processo = item.ProcessoNumero ?? "",
                Ipl = item.NumeroEpolExibicao ?? "",
                TipoCasoEpol = IndiceProcessualService.FromPjeMapeamento([item]).FirstOrDefault()?.Tipo ?? "",
                Dias = AcaoEpol(item) == "resolver_cota" ? $"{item.PrazoCotaDias ?? 90} dias" : item.PrazoManifestacaoDias is int dias ? $"{dias} dias" : "",
                UrlDocumento = item.DocumentoPjeUrl ?? "",
                Subsecao = item.SubsecaoExibicao,
                Acao = AcaoEpol(item) ?? "arquivamento",
                DocumentoPjeId = item.DocumentoPjeId ?? "",
                MotivoClassificacao = item.MotivoClassificacaoCota ?? item.UltimoMovimento ?? "",
                EventoGatilho = item.EventoGatilho ?? "",
                DocumentoAncoraTitulo = item.DocumentoAncoraTitulo ?? "",
                EstadoEpolContexto = item.EstadoEpolContexto ?? "",
                DecisaoContextual = item.DecisaoContextual ?? "",
                JustificativaContextual = item.JustificativaContextual ?? "",
                ConsistenciaPjeEpol = item.ConsistenciaPjeEpol ?? ""
            }
        });

        var raw = await browser.ExecuteScriptAwaitingPromiseOnceAsync(
            BuildSincronizarScript(JsonSerializer.Serialize(pedidos, CamelCase), confirmar)).WaitAsync(cancellationToken);
        var resposta = EpolPecasDownloadService.DeserializeWebView2Result<SincronizacaoResposta>(raw);
        if (resposta is null || !resposta.Ok)
            return (false, resposta?.Erro ?? "O script de sincronização com o ePol não retornou um resultado legível.", 0);

        var falhas = 0;
        foreach (var (item, r) in itens.Zip(resposta.Resultados ?? []))
        {
            if (r.Status is { Ok: true } status)
            {
                item.StatusEpol = status.StatusEpol;
                item.EmAndamentoEpol = status.EmAndamentoEpol;
                if (!string.IsNullOrWhiteSpace(status.EpolUrl)) item.EpolUrl = status.EpolUrl;
            }

            if (r.Sync is not { } sync)
                continue;
            if (item.EhArquivamento) (item.EtapaArquivamento, item.ErroArquivamento) = (NuloSeVazio(sync.Etapa) ?? item.EtapaArquivamento, NuloSeVazio(sync.Erro));
            else if (item.EhCotaMinisterial) (item.EtapaCota, item.ErroCota) = (NuloSeVazio(sync.Etapa) ?? item.EtapaCota, NuloSeVazio(sync.Erro));
            item.RemessaExecutada = sync.Ok && (sync.ExpedienteMovido || sync.Etapa == ArquivamentoEtapas.PjeRemetido);
            if (!sync.Ok && !sync.SucessoParcial)
            {
                falhas++;
                _logger.Warning($"Mapeamento PJe: {item.ProcessoNumero} não resolvido no ePol: {sync.Erro}");
            }
        }

        return (true, null, falhas);
    }

    /// <summary>What the host must do in ePol for a classified item; null when the item needs nothing automatic.</summary>
    private static string? AcaoEpol(PjeMapeamentoItem item)
    {
        if (item.NumeroEpolExibicao is null) return null;
        if (item.EhArquivamento) return "arquivamento";
        if (item.EhCotaMinisterial) return item.EhCotaMinisterialAmbigua ? null : "resolver_cota";
        return item.TipoPendencia == "PRAZO_DEFERIDO" ? "resolver_prazo" : null;
    }

    /// <summary>
    /// Classifies a row by its newest document and last movement; the first rule that matches wins, in
    /// the precedence DiagnosticoMapeamentoWindow reads them.
    /// </summary>
    private static void Classificar(PjeMapeamentoItem item)
    {
        if (item.TemPecaDilatacaoPrazo == "ACESSO NEGADO" || item.UltimoMovimento?.StartsWith("ERRO:") == true)
            return;

        var texto = $"{item.TituloPeca} {item.UltimoMovimento}";
        bool Tem(string padrao) => Regex.IsMatch(texto, padrao, RegexOptions.IgnoreCase);
        var diasMatch = Regex.Match(texto, @"(\d{1,3})\s*(?:\([^)]*\)\s*)?dias", RegexOptions.IgnoreCase);
        int? dias = diasMatch.Success ? int.Parse(diasMatch.Groups[1].Value) : null;
        var documento = item.TituloPeca ?? item.UltimoMovimento;

        if ((Tem("medida cautelar") || Tem(@"busca e apreens")) && Tem("deferid"))
            (item.TipoPendencia, item.DecisaoContextual) = ("CAUTELAR_POLICIAL_DEFERIDA", "CAUTELAR_POLICIAL_DEFERIDA");
        else if (Tem("arquivamento") && !Tem("desarquiv"))
            (item.TipoPendencia, item.DecisaoContextual) = ("ARQUIVAMENTO", "ARQUIVAMENTO_DETERMINADO");
        else if (Tem(@"(dila[cç][aã]o|dilata[cç][aã]o|prorroga[cç][aã]o)") || (Tem("prazo") && Tem("(deferid|concedid)")))
        {
            item.TemPecaDilatacaoPrazo = "SIM";
            item.PrazoManifestacaoDias = dias;
            if (item.DataPeca == DateTime.Today.ToString("dd/MM/yyyy"))
                (item.TipoPendencia, item.DocumentoAncoraTipo, item.DecisaoContextual) = ("PRAZO_DEFERIDO_HOJE", "MANIFESTACAO_DILATACAO_DEFERIDA_HOJE", "NENHUMA_ACAO");
            else
                (item.TipoPendencia, item.DecisaoContextual) = ("PRAZO_DEFERIDO", "PRAZO_DEFERIDO");
        }
        else if (Tem(@"\bcota\b") || Tem(@"minist[eé]rio p[uú]blico") || Tem(@"\bMPF\b"))
        {
            item.TipoPendencia = "COTA_MINISTERIAL";
            item.PrazoCotaDias = dias;
            item.ConfiancaCota = dias is null ? "AMBIGUA" : "ALTA";
            item.MotivoClassificacaoCota = documento;
        }
        else if (Tem(@"ci[eê]ncia"))
            (item.TipoPendencia, item.DocumentoAncoraTipo, item.DecisaoContextual) = ("MERA_CIENCIA", "MERA_CIENCIA", "NENHUMA_ACAO");
        else if (Tem(@"(despacho|decis[aã]o|senten[cç]a)"))
            (item.TipoPendencia, item.DecisaoContextual) = ("CONTEXTO_PROCESSUAL_REVISAO", "REVISAO");
        else
            return;

        item.ContextoConclusivo = item.DecisaoContextual is not null && item.DecisaoContextual != "REVISAO";
        item.JustificativaContextual = $"Classificado pelo documento '{documento}'.";
    }

    private static void CopiarClassificacao(PjeMapeamentoItem de, PjeMapeamentoItem para)
    {
        para.TipoPendencia = de.TipoPendencia;
        para.DecisaoContextual = de.DecisaoContextual;
        para.DocumentoAncoraTipo = de.DocumentoAncoraTipo;
        para.ContextoConclusivo = de.ContextoConclusivo;
        para.JustificativaContextual = de.JustificativaContextual;
        para.TemPecaDilatacaoPrazo = de.TemPecaDilatacaoPrazo;
        para.PrazoManifestacaoDias = de.PrazoManifestacaoDias;
        para.PrazoCotaDias = de.PrazoCotaDias;
        para.ConfiancaCota = de.ConfiancaCota;
        para.MotivoClassificacaoCota = de.MotivoClassificacaoCota;
        para.TituloPeca = de.TituloPeca;
        para.DataPeca = de.DataPeca;
        para.DocumentoPjeId = de.DocumentoPjeId;
        para.DocumentoPjeUrl = de.DocumentoPjeUrl;
        para.DocumentoAncoraId = de.DocumentoAncoraId;
        para.DocumentoAncoraTitulo = de.DocumentoAncoraTitulo;
        para.EtapaArquivamento = de.EtapaArquivamento;
        para.EtapaCota = de.EtapaCota;
        para.EpolUrl = de.EpolUrl;
    }

    private static string? NuloSeVazio(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor;

    private sealed record SincronizacaoResposta(bool Ok, string? Erro, List<SincronizacaoItem>? Resultados);

    private sealed record SincronizacaoItem(ConsultarStatusEpolResult? Status, SyncManifestacaoEpolResult? Sync);

    private static string BuildMapearScript(PjeMapeamentoTipo tipo, string subsecaoAlvo, IEnumerable<string> conhecidos)
    {
        var config = JsonSerializer.Serialize(new { tipo = tipo.ToString(), subsecaoAlvo, conhecidos });

        // Read-only: it clicks tree nodes and pagination but changes nothing, so a retry after a
        // navigation is harmless. window.__solvalioAbortAutomation stops it between pages.
        return $$"""
        (async () => {
            const config = {{config}};
            const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
            const cancelado = () => window.__solvalioAbortAutomation === true;
            const log = (message, level = 'log') => {
                try { window.chrome?.webview?.postMessage({ type: 'solvalio-mapeamento-log', level, message }); } catch { }
            };
            const limpar = (txt) => String(txt || '').replace(/\u00a0/g, ' ').replace(/[ \t]+/g, ' ').trim();
            const normalizar = (txt) => limpar(txt).toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '').replace(/\s*\/\s*/g, '/');
            const clicar = (el) => {
                if (!el) return false;
                try { el.scrollIntoView({ block: 'center' }); } catch { }
                el.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
                el.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
                el.click();
                return true;
            };
            const spans = () => [...document.querySelectorAll('span.nomeTarefa')];
            const nome = (span) => limpar(span.innerText || span.textContent).replace(/\s*\(\d+\)$/, '');
            const textoSpan = (span) => normalizar(span.innerText || span.textContent);
            const ehJurisdicao = (span) => textoSpan(span).includes('subsecao judiciaria');
            const ehOutroGrupo = (span) => /apenas pendentes|ciencia dada|prazo findou|sem prazo|respondidos/.test(textoSpan(span));
            const expandir = async (span) => {
                if (!span) return;
                const linha = span.closest('tr') || span.closest('div.rich-tree-node') || span.parentElement;
                let acionador = linha?.querySelector('i.fa-chevron-right, i.fa-chevron-down, i.fa-angle-right, i.fa-angle-down, i.fa-caret-right, i.fa-caret-down');
                if (!acionador) acionador = linha?.querySelector('i.fa-university, i.fa-inbox, i.fa-folder');
                clicar(acionador ? (acionador.closest('a') || acionador) : (linha?.querySelector('a') || span));
                await sleep(2000);
            };
            const filhos = (pai, ehFim) => {
                const lista = spans();
                const resultado = [];
                for (let i = lista.indexOf(pai) + 1; i > 0 && i < lista.length; i++) {
                    if (ehFim(lista[i])) break;
                    resultado.push(lista[i]);
                }
                return resultado;
            };
            const pastaNoEscopo = (jurisdicao, pasta) => {
                const jur = normalizar(jurisdicao), fnd = normalizar(pasta).toUpperCase();
                if (jur.includes('sao paulo')) return fnd === 'DPF/PCA/SP';
                return fnd.startsWith(config.tipo === 'Pendentes' ? 'CAIXA DE ENTRADA' : 'PCA/');
            };
            const linhasTabela = () => [...document.querySelectorAll('#formExpedientes\\:tbExpedientes tbody tr.rich-table-row')];
            const assinatura = () => linhasTabela().slice(0, 5).map(el => limpar(el.innerText || el.textContent)).join('|');
            const botoesPaginacao = () => [...document.querySelectorAll('#formExpedientes td.rich-datascr-button, #formExpedientes td.rich-datascr-inact')]
                .filter(el => getComputedStyle(el).display !== 'none' && !el.classList.contains('rich-datascr-button-dsbld'));
            const paginar = async (botao) => {
                const antes = assinatura();
                clicar(botao);
                for (let i = 0; i < 40; i++) {
                    await sleep(250);
                    if (assinatura() && assinatura() !== antes) return true;
                }
                return false;
            };
            const urlDoProcesso = (linha) => {
                const link = linha.querySelector('a[href*="listAutosDigitais"], a[href*="idProcesso"], a[onclick*="listAutosDigitais"], a[onclick*="idProcesso"]');
                if (!link) return '';
                const href = link.getAttribute('href') || '';
                const alvo = /listAutosDigitais|idProcesso/.test(href) ? href : ((link.getAttribute('onclick') || '').match(/['"]([^'"]*(?:listAutosDigitais|idProcesso)[^'"]*)['"]/) || [])[1];
                return alvo ? new URL(alvo, location.href).href : '';
            };
            const lerLinha = (linha, jurisdicao, pasta, indice) => {
                const partes = String(linha.innerText || linha.textContent || '').split(/[\n\t]+/).map(limpar).filter(Boolean);
                const plano = partes.join(' ');
                const numero = (plano.match(/(?:([A-Za-z]{2,12})\s+)?(\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4})/) || []);
                const comX = partes.find(p => / X /.test(p)) || '';
                const movimento = partes.find(p => /movimento/i.test(p)) || partes.filter(p => /\d{2}\/\d{2}\/\d{4}/.test(p)).pop() || '';
                return {
                    jurisdicao, pasta, item: String(indice),
                    processo: numero[2] || '',
                    processoCompleto: partes.find(p => numero[2] && p.includes(numero[2])) || '',
                    classe: numero[1] || '',
                    vara: partes.find(p => /vara|juizado|ju[ií]zo|turma/i.test(p)) || '',
                    aposX: comX ? limpar(comX.split(/ X /).slice(1).join(' X ')) : '',
                    ultimoMovimento: limpar(movimento.replace(/^.*movimento:?/i, '')) || null,
                    dataUltimoMovimento: (movimento.match(/\d{2}\/\d{2}\/\d{4}/) || [null])[0],
                    url: urlDoProcesso(linha) || null
                };
            };
            // The autos are read with a same-origin fetch: the newest document of the timeline
            // ("<id> - <título>" links) anchors the classification done by the program.
            const lerAutos = async (item) => {
                if (!item.url) return;
                try {
                    const resposta = await fetch(item.url, { credentials: 'include' });
                    const html = await resposta.text();
                    if (resposta.status === 403 || /acesso negado/i.test(html)) {
                        item.temPecaDilatacaoPrazo = 'ACESSO NEGADO';
                        return;
                    }
                    const doc = new DOMParser().parseFromString(html, 'text/html');
                    const docs = [...doc.querySelectorAll('a')].map(a => {
                        const m = limpar(a.textContent).match(/^(\d{5,})\s*-\s*(.+)$/);
                        if (!m) return null;
                        let bloco = a, data = '';
                        for (let i = 0; i < 4 && bloco && !data; i++, bloco = bloco.parentElement) data = (limpar(bloco.textContent).match(/\d{2}\/\d{2}\/\d{4}/) || [''])[0];
                        const href = a.getAttribute('href') || '';
                        return { id: m[1], titulo: m[2], data, url: href && !href.startsWith('javascript') && href !== '#' ? new URL(href, item.url).href : '' };
                    }).filter(Boolean);
                    const ancora = docs[0];
                    if (!ancora) return;
                    Object.assign(item, {
                        documentoAncoraId: ancora.id, documentoAncoraTitulo: ancora.titulo, documentoPjeId: ancora.id,
                        documentoPjeUrl: ancora.url || null, tituloPeca: ancora.titulo, dataPeca: ancora.data || null,
                        historicoContexto: docs.slice(0, 5).map(d => `${d.data} ${d.id} - ${d.titulo}`.trim()).join(' | ')
                    });
                } catch (e) {
                    item.ultimoMovimento = 'ERRO: ' + (e?.message || e);
                }
            };

            const texto = normalizar(document.body?.innerText || '');
            if (/sso\.cloud\.pje\.jus\.br|openid-connect|login-actions|\/login\.seam|autenticar/i.test(location.href) || texto.includes('certificado digital') || texto.includes('formas de acesso')) {
                return { ok: false, erro: 'PJe ainda esta na tela de login/certificado digital.' };
            }

            // Tree nodes may be re-rendered by every click, so each one is looked up again by its text.
            const grupo = () => spans().find(s => textoSpan(s).includes('pendentes de ciencia ou de resposta'));
            for (let i = 0; i < 60 && !grupo(); i++) await sleep(500);
            if (!grupo()) return { ok: false, erro: 'Grupo "Pendentes de ciência ou de resposta" não encontrado no painel de expedientes.' };
            if (!filhos(grupo(), ehOutroGrupo).some(ehJurisdicao)) await expandir(grupo());

            const alvo = normalizar(config.subsecaoAlvo);
            const jurisdicoes = filhos(grupo(), ehOutroGrupo).filter(ehJurisdicao).map(nome)
                .filter(j => !alvo || normalizar(j).includes(alvo));
            if (!jurisdicoes.length) return { ok: false, erro: alvo ? `Subseção '${config.subsecaoAlvo}' não encontrada no painel.` : 'Nenhuma jurisdição encontrada no painel.' };

            const itens = [], pastas = [];
            let completo = true;
            for (const jurisdicao of jurisdicoes) {
                const achar = () => spans().find(s => nome(s) === jurisdicao);
                const caixasDe = () => filhos(achar(), s => ehJurisdicao(s) || ehOutroGrupo(s));
                if (!caixasDe().length) await expandir(achar());
                for (const pasta of caixasDe().map(nome).filter(p => pastaNoEscopo(jurisdicao, p))) {
                    if (cancelado()) { completo = false; break; }
                    log(`Lendo ${jurisdicao} / ${pasta}...`);
                    const span = caixasDe().find(s => nome(s) === pasta);
                    clicar(span?.closest('a') || span);
                    await sleep(2000);
                    const primeira = botoesPaginacao().find(el => ['1', '«'].includes(limpar(el.innerText)));
                    if (primeira) await paginar(primeira);
                    let concluida = false;
                    for (let pagina = 1; pagina <= 100 && !cancelado(); pagina++) {
                        linhasTabela().forEach((linha, i) => itens.push(lerLinha(linha, jurisdicao, pasta, `${pagina}.${i + 1}`)));
                        const proxima = botoesPaginacao().find(el => limpar(el.innerText) === '»');
                        if (!proxima) { concluida = true; break; }
                        if (!await paginar(proxima)) break;
                    }
                    if (!concluida) { completo = false; log(`Leitura de ${pasta} incompleta.`, 'warn'); }
                    pastas.push({ jurisdicao, pasta, concluida });
                }
            }

            const validos = itens.filter(i => i.processo);
            if (config.tipo !== 'IndexarPastas') {
                for (const item of validos) {
                    if (cancelado()) { completo = false; break; }
                    if (!config.conhecidos.includes([item.processo, item.jurisdicao, item.pasta, item.ultimoMovimento || ''].join('|'))) await lerAutos(item);
                }
            }
            log(`${validos.length} expediente(s) lidos em ${pastas.length} pasta(s).`);
            return { ok: true, tipo: config.tipo, itens: validos, pastas, execucaoCompleta: completo };
        })()
        """;
    }

    private static string BuildSincronizarScript(string pedidosJson, bool confirmar)
    {
        // One request at a time: each host answer comes back through the resolver the handler
        // calls (window.__solvalio…Resolver), so a second request must not replace it early.
        return $$"""
        (async () => {
            const pedidos = {{pedidosJson}};
            const confirmar = {{(confirmar ? "true" : "false")}};
            const host = window.chrome?.webview;
            if (!host) return { ok: false, erro: 'A ponte com o SolvaLio não está disponível nesta aba.' };
            const pedirHost = (type, resolver, dados) => new Promise(resolve => {
                window[resolver] = (resposta) => { window[resolver] = undefined; resolve(resposta || {}); };
                host.postMessage({ type, ...dados });
            });
            const resultados = [];
            for (const pedido of pedidos) {
                if (window.__solvalioAbortAutomation === true) break;
                const status = pedido.status ? await pedirHost('consultar-status-epol', '__solvalioConsultarStatusEpolResolver', pedido.status) : null;
                if (confirmar && !window.confirm(`Confirmar a remessa inteligente (${pedido.sync.acao}) do processo ${pedido.sync.processo} / ePol ${pedido.sync.ipl}?`)) {
                    host.postMessage({ type: 'solvalio-mapeamento-log', level: 'warn', message: `Remessa de ${pedido.sync.processo} não confirmada pelo usuário.` });
                    resultados.push({ status, sync: null });
                    continue;
                }
                resultados.push({ status, sync: await pedirHost('sync-manifestacao-epol', '__solvalioSyncManifestacaoEpolResolver', pedido.sync) });
            }
            return { ok: true, resultados };
        })()
        """;
    }
}
