/*
 * Maps the pending-notice panel of PJe into classified rows and, for rows linked to an ePol
 * number, asks the host to act in ePol. MapearAsync runs one read-only browser script that walks
 * jurisdictions and folders and returns every row. It passes that script the keys of cached rows
 * that are already classified, so their autos are not fetched again. Each returned row then either
 * inherits the cached classification or goes through Classificar. Rows for which AcaoEpol names an
 * action are sent as one batch to a second script, and SincronizarAsync writes each answer back
 * onto its row by position. RegistrarArquivamentoEpolAsync separately drives the Andamento
 * Processual page of an open ePol case: a repeatable script reaches the page, then a single run
 * fills and saves the decision form.
 */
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
    /// <summary>
    /// Serializes only the sync batch, so the anonymous wrapper and the request objects reach the
    /// script with camelCase names such as pedido.status, pedido.sync.acao and
    /// pedido.sync.processo, which the sync script reads.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private readonly Logger _logger;

    public PjeMapeamentoService(Logger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Runs the mapping script, classifies its rows unless only indexing folders, syncs the
    /// actionable ones with ePol, then fills the counters. A script failure returns at once with
    /// ExecucaoCompleta false and no classification; a failed sync keeps the classified rows but
    /// also marks the run incomplete. WaitAsync only stops the waiting on cancellation: the page
    /// scripts themselves stop early only when window.__solvalioAbortAutomation becomes true.
    /// </summary>
    public async Task<PjeMapeamentoResultado> MapearAsync(
        IBrowserAutomationService browser,
        PjeMapeamentoTipo tipo,
        string? subsecaoAlvo,
        IEnumerable<PjeMapeamentoItem>? cacheMapeamento,
        bool confirmSmartRemittance,
        CancellationToken cancellationToken)
    {
        // Cancels before any log or browser work, so a token cancelled in advance leaves the page
        // untouched.
        cancellationToken.ThrowIfCancellationRequested();
        _logger.Info($"Mapeamento PJe ({tipo}) iniciado{(string.IsNullOrWhiteSpace(subsecaoAlvo) ? "" : $" na subseção '{subsecaoAlvo}'")}.");

        // A cached row is known when its key and last movement are unchanged and it was already
        // classified: its autos are not read again and its classification is reused.
        var conhecidos = (cacheMapeamento ?? [])
            .Where(i => !string.IsNullOrWhiteSpace(i.TipoPendencia) || !string.IsNullOrWhiteSpace(i.DecisaoContextual))
            .GroupBy(i => PjeMapeamentoStore.BuildKey(i) + "|" + i.UltimoMovimento, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // The known keys travel inside the script's config. The script fetches autos only for rows
        // whose key, joined in the page from processo, jurisdição, pasta and último movimento, is
        // not among them. A cached row whose last movement changed is therefore read and
        // classified again.
        var raw = await browser.ExecuteScriptAwaitingPromiseAsync(
            BuildMapearScript(tipo, subsecaoAlvo ?? "", conhecidos.Keys)).WaitAsync(cancellationToken);
        // An unreadable or null answer becomes a result that carries only an error message, so the
        // checks below never see a null result.
        var resultado = EpolPecasDownloadService.DeserializeWebView2Result<PjeMapeamentoResultado>(raw) ?? new PjeMapeamentoResultado { Erro = "O script de mapeamento do PJe não retornou um resultado legível." };
        // Tipo is always taken from the argument, whatever the script echoed.
        resultado.Tipo = tipo.ToString();
        if (!resultado.Ok)
        {
            // The script's row list is returned untouched: nothing is classified, synced or
            // filtered on this path.
            resultado.ExecucaoCompleta = false;
            _logger.Warning($"Mapeamento PJe não concluído: {resultado.Erro}");
            return resultado;
        }

        var todos = resultado.Itens;
        // IndexarPastas only inventories folders: its rows are neither classified nor sent to
        // ePol, and all of them come back in Itens.
        if (tipo != PjeMapeamentoTipo.IndexarPastas)
        {
            foreach (var item in todos)
            {
                // Built like the keys of conhecidos. A hit copies the cached classification
                // together with the anchor document fields, which the script left empty because it
                // skipped the autos of that row.
                if (conhecidos.TryGetValue(PjeMapeamentoStore.BuildKey(item) + "|" + item.UltimoMovimento, out var cache))
                    CopiarClassificacao(cache, item);
                else
                    Classificar(item);
            }

            // Rows already remitted are skipped. AcaoEpol returns null for rows without an ePol
            // number, for ambiguous cotas and for classifications with no automatic action.
            var acionaveis = todos.Where(i => !i.RemessaExecutada && AcaoEpol(i) is not null).ToList();
            if (acionaveis.Count > 0)
            {
                _logger.Info($"Mapeamento PJe: {acionaveis.Count} expediente(s) dependem do ePol.");
                // Status is consulted for each row before its sync, and confirmSmartRemittance
                // makes the page ask the user to confirm each remittance.
                var sincronizacao = await SincronizarAsync(browser, acionaveis, true, confirmSmartRemittance, cancellationToken);
                // On success Conflitos is the number of rows that failed without partial success.
                // On failure Conflitos keeps the value from the mapping result, and the sync
                // changed no row.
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
        // Outside IndexarPastas only rows linked to ePol or already remitted are listed, while the
        // counters use every row. With 10 rows, of which 4 have an ePol number and none was
        // remitted, Itens holds 4, Quantidade is 10 and Vinculados is 4.
        resultado.Itens = tipo == PjeMapeamentoTipo.IndexarPastas
            ? todos
            : todos.Where(i => i.NumeroEpolExibicao is not null || i.RemessaExecutada).ToList();
        resultado.Quantidade = todos.Count;
        resultado.Vinculados = todos.Count(i => i.NumeroEpolExibicao is not null);
        // Pendentes also counts rows with no ePol number, since it only needs a TipoPendencia on a
        // row not yet remitted.
        resultado.Pendentes = todos.Count(i => !i.RemessaExecutada && !string.IsNullOrWhiteSpace(i.TipoPendencia));
        _logger.Success($"Mapeamento PJe concluído{(resultado.ExecucaoCompleta ? "" : " parcialmente")}: {resultado.Quantidade} expediente(s), {resultado.Vinculados} vinculado(s) ao ePol, {resultado.Pendentes} pendente(s), {resultado.Conflitos} conflito(s).");
        return resultado;
    }

    /// <summary>
    /// Registers the arquivamento decision in the Andamento Processual of the case open in the Caso
    /// ePol tab: the decision form gets the type, the host injects the PDF (Downloads,
    /// "2024.1234567-arquivamento.pdf") and clicks the penal options by DevTools input, and the form is saved.
    /// </summary>
    public async Task<AutomationPlaceholderResult> RegistrarArquivamentoEpolAsync(
        IBrowserAutomationService epolAutomation,
        string pdfPath,
        CancellationToken cancellationToken)
    {
        // The menu may load another document, so the short opening script is repeated until the
        // page shows up; the form is filled once.
        EtapaEpolResposta? resposta = null;
        // Allows up to 15 runs with 2 s between them, about 28 s of waiting in all. Each opener
        // run either confirms the page is already shown, or schedules a click on the menu and
        // reports failure. A later run, once the click has navigated, finds the page.
        for (var tentativa = 0; tentativa < 15 && resposta is not { Ok: true }; tentativa++)
        {
            // There is no delay before the first run, so a case already on the page answers at
            // once.
            if (tentativa > 0) await Task.Delay(2000, cancellationToken);
            resposta = EpolPecasDownloadService.DeserializeWebView2Result<EtapaEpolResposta>(
                await epolAutomation.ExecuteScriptAwaitingPromiseAsync(BuildAbrirAndamentoProcessualScript()).WaitAsync(cancellationToken));
        }

        // Runs only after the page was reached; otherwise resposta keeps the opener's last
        // failure, and its error is what the caller gets. Only the file name reaches the page,
        // which passes it on in its upload request to the host.
        if (resposta is { Ok: true })
            resposta = EpolPecasDownloadService.DeserializeWebView2Result<EtapaEpolResposta>(
                await epolAutomation.ExecuteScriptAwaitingPromiseOnceAsync(BuildDecisaoArquivamentoScript(Path.GetFileName(pdfPath))).WaitAsync(cancellationToken));
        // Logs come from whichever script answered last, so after a successful opener they are the
        // form script's log lines.
        foreach (var linha in resposta?.Logs ?? [])
            _logger.Info("[Arquivamento] " + linha);

        // A null answer from either script also ends here, with the generic message.
        if (resposta is not { Ok: true })
            return new AutomationPlaceholderResult("Falha", resposta?.Erro ?? "O script do Andamento Processual do ePol não retornou um resultado legível.");
        _logger.Success("[Arquivamento] Decisão de arquivamento registrada no Andamento Processual do ePol.");
        return new AutomationPlaceholderResult("Sucesso", "Decisão de arquivamento registrada no Andamento Processual do ePol.");
    }

    /// <summary>
    /// Sends all requests in one script run and maps the answers back by position. The boolean is
    /// false only when the script's answer is missing or not ok; per-row failures are counted in
    /// Falhas instead. Rows past the end of Resultados, for example after an abort in the page, are
    /// left unchanged and are not counted.
    /// </summary>
    private async Task<(bool Ok, string? Erro, int Falhas)> SincronizarAsync(
        IBrowserAutomationService browser,
        List<PjeMapeamentoItem> itens,
        bool consultarStatus,
        bool confirmar,
        CancellationToken cancellationToken)
    {
        // Each entry pairs an optional status query with the sync request built by PedidoSync. For
        // a cota with no parsed number of days, that request carries "90 dias". Serialized with
        // CamelCase, the entries become pedido.status and pedido.sync in the page.
        var pedidos = itens.Select(item => new
        {
            status = consultarStatus
                ? new ConsultarStatusEpolRequest { Processo = item.ProcessoNumero ?? "", NumeroEpol = item.NumeroEpolExibicao ?? "", EpolUrl = item.EpolUrl ?? "", ManterEpolAtivoParaSincronizacao = true }
                : null,
            sync = PedidoSync(item)
        });

        var raw = await browser.ExecuteScriptAwaitingPromiseOnceAsync(
            BuildSincronizarScript(JsonSerializer.Serialize(pedidos, CamelCase), confirmar)).WaitAsync(cancellationToken);
        var resposta = EpolPecasDownloadService.DeserializeWebView2Result<SincronizacaoResposta>(raw);
        // A batch-level failure touches no row and reports zero failures.
        if (resposta is null || !resposta.Ok)
            return (false, resposta?.Erro ?? "O script de sincronização com o ePol não retornou um resultado legível.", 0);

        var falhas = 0;
        // Zip stops at the shorter list. With 5 rows and an abort after the third, only 3 answers
        // exist, and rows 4 and 5 keep their state.
        foreach (var (item, retorno) in itens.Zip(resposta.Resultados ?? []))
        {
            // Status is copied only from an ok answer, and a blank EpolUrl never erases a known
            // one.
            if (retorno.Status is { Ok: true } status)
            {
                item.StatusEpol = status.StatusEpol;
                item.EmAndamentoEpol = status.EmAndamentoEpol;
                if (!string.IsNullOrWhiteSpace(status.EpolUrl)) item.EpolUrl = status.EpolUrl;
            }

            // A sync of null is what the page sends when the user declines the confirmation. Such
            // a row keeps its state and is not counted as a failure.
            if (retorno.Sync is not { } sync)
                continue;
            // A blank step keeps the previous step, while the error is always replaced, so a blank
            // error clears an old one. Rows that are neither arquivamento nor cota only get
            // RemessaExecutada below.
            if (item.EhArquivamento) (item.EtapaArquivamento, item.ErroArquivamento) = (NuloSeVazio(sync.Etapa) ?? item.EtapaArquivamento, NuloSeVazio(sync.Erro));
            else if (item.EhCotaMinisterial) (item.EtapaCota, item.ErroCota) = (NuloSeVazio(sync.Etapa) ?? item.EtapaCota, NuloSeVazio(sync.Erro));
            // A row counts as remitted only when the sync succeeded and either the expediente was
            // moved or the reported step is PjeRemetido; otherwise the flag is reset to false.
            item.RemessaExecutada = sync.Ok && (sync.ExpedienteMovido || sync.Etapa == ArquivamentoEtapas.PjeRemetido);
            // The diagnosis reads PRAZO_DEFERIDO as the fast track done: only a synced row gets it.
            if (item.RemessaExecutada && item.TipoPendencia == "PRAZO_DEFERIDO") item.DecisaoContextual = "PRAZO_DEFERIDO";
            // A partial success is not a failure even though it is not ok.
            if (!sync.Ok && !sync.SucessoParcial)
            {
                falhas++;
                _logger.Warning($"Mapeamento PJe: {item.ProcessoNumero} não resolvido no ePol: {sync.Erro}");
            }
        }

        return (true, null, falhas);
    }

    /// <summary>The host's "sync-manifestacao-epol" request for a classified item, as the mapping page sends it.</summary>
    internal static SyncManifestacaoEpolRequest PedidoSync(PjeMapeamentoItem item) => new()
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
    };

    /// <summary>What the host must do in ePol for a classified item; null when the item needs nothing automatic.</summary>
    private static string? AcaoEpol(PjeMapeamentoItem item)
    {
        // Checked in order: no ePol number means nothing to do, and arquivamento wins over cota.
        // An ambiguous cota gets no automatic action. PRAZO_DEFERIDO maps to resolver_prazo, while
        // PRAZO_DEFERIDO_HOJE and every other type map to null.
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
        // Rows whose autos were refused or whose fetch threw are left unclassified, so they are
        // never actionable here. Unless they already carry a TipoPendencia or DecisaoContextual,
        // they cannot count as known on a later run.
        if (item.TemPecaDilatacaoPrazo == "ACESSO NEGADO" || item.UltimoMovimento?.StartsWith("ERRO:") == true)
            return;

        // The title of the newest document and the last movement are searched together, so a word
        // in either one triggers a rule.
        var texto = $"{item.TituloPeca} {item.UltimoMovimento}";
        bool Tem(string padrao) => Regex.IsMatch(texto, padrao, RegexOptions.IgnoreCase);
        // Takes the first number of 1 to 3 digits followed by "dias", allowing a parenthesized
        // word between them. "prazo de 30 (trinta) dias" gives 30, "15dias" gives 15, and text
        // without such a number gives null.
        var diasMatch = Regex.Match(texto, @"(\d{1,3})\s*(?:\([^)]*\)\s*)?dias", RegexOptions.IgnoreCase);
        int? dias = diasMatch.Success ? int.Parse(diasMatch.Groups[1].Value) : null;
        // Names the document in the justification and in MotivoClassificacaoCota, preferring the
        // document title over the movement.
        var documento = item.TituloPeca ?? item.UltimoMovimento;
        // Only a granting decision is actionable: a denial ("indeferido") or a party's request is not.
        var concedido = Tem(@"\b(deferid|concedid)");
        // Because concedido needs a word start before "deferid", "indeferido" never counts as
        // granted. "Pedido de dilação deferido" has a request word but is granted, so
        // negadoOuPedido is false. "Indeferido o pedido" is both denied and requested.
        var negadoOuPedido = Tem("indeferid") || (Tem(@"\b(peti[cç][aã]o|pedido)\b") && !concedido);

        // The first matching rule wins, in this order: cautelar, arquivamento, deferred deadline,
        // cota, ciência, then generic decision. A cautelar only needs a granting word, while the
        // arquivamento and deadline rules also reject denials and requests. "desarquivamento" is
        // excluded because it contains "arquivamento".
        if ((Tem("medida cautelar") || Tem(@"busca e apreens")) && concedido)
            (item.TipoPendencia, item.DecisaoContextual) = ("CAUTELAR_POLICIAL_DEFERIDA", "CAUTELAR_POLICIAL_DEFERIDA");
        else if (Tem("arquivamento") && !Tem("desarquiv") && !negadoOuPedido)
            (item.TipoPendencia, item.DecisaoContextual) = ("ARQUIVAMENTO", "ARQUIVAMENTO_DETERMINADO");
        else if (Tem(@"(dila[cç][aã]o|dilata[cç][aã]o|prorroga[cç][aã]o|prazo)") && concedido && !negadoOuPedido)
        {
            // "Pedido de dilação de prazo de 30 dias deferido" lands here with 30 days. A cota
            // text that also grants a deadline is therefore classified as a deadline, not as a
            // cota.
            item.TemPecaDilatacaoPrazo = "SIM";
            item.PrazoManifestacaoDias = dias;
            // DataPeca is the dd/mm/yyyy date the script found near the newest document, or the
            // one copied from the cache. When it equals today the row gets no action; otherwise it
            // becomes PRAZO_DEFERIDO, which AcaoEpol turns into resolver_prazo.
            if (item.DataPeca == DateTime.Today.ToString("dd/MM/yyyy"))
                (item.TipoPendencia, item.DocumentoAncoraTipo, item.DecisaoContextual) = ("PRAZO_DEFERIDO_HOJE", "MANIFESTACAO_DILATACAO_DEFERIDA_HOJE", "NENHUMA_ACAO");
            else
                item.TipoPendencia = "PRAZO_DEFERIDO";
        }
        else if (Tem(@"\bcota\b") || Tem(@"minist[eé]rio p[uú]blico") || Tem(@"\bMPF\b"))
        {
            // The cota rule needs no granting word. With days, as in "Cota do MPF: 60 dias",
            // confidence is ALTA and PrazoCotaDias is 60; without a number it is AMBIGUA.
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

        // Reached only when a rule matched. A rule that sets no DecisaoContextual, such as
        // PRAZO_DEFERIDO or COTA_MINISTERIAL, leaves ContextoConclusivo false unless the row
        // already carried one; REVISAO is never conclusive.
        item.ContextoConclusivo = item.DecisaoContextual is not null && item.DecisaoContextual != "REVISAO";
        item.JustificativaContextual = $"Classificado pelo documento '{documento}'.";
    }

    /// <summary>
    /// Copies the classification and the anchor document data from a cached row. RemessaExecutada,
    /// StatusEpol, EmAndamentoEpol and the error fields are not copied, so they keep what the
    /// script's row carries.
    /// </summary>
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

    /// <summary>
    /// Blank or whitespace-only text becomes null, so the coalescing in SincronizarAsync can fall
    /// back to the previous step.
    /// </summary>
    private static string? NuloSeVazio(string? valor) => string.IsNullOrWhiteSpace(valor) ? null : valor;

    /// <summary>
    /// Answer of the sync script. Ok is true whenever the bridge existed, and Resultados holds one
    /// entry per request processed, in request order.
    /// </summary>
    private sealed record SincronizacaoResposta(bool Ok, string? Erro, List<SincronizacaoItem>? Resultados);

    /// <summary>
    /// Status is null when no status was requested; Sync is null when the user declined the
    /// remittance.
    /// </summary>
    private sealed record SincronizacaoItem(ConsultarStatusEpolResult? Status, SyncManifestacaoEpolResult? Sync);

    /// <summary>
    /// Shared by the opener and the form script; Logs carry the page's log lines to the logger.
    /// </summary>
    private sealed record EtapaEpolResposta(bool Ok, string? Erro, List<string>? Logs);

    // The Andamento Processual page helpers; the host serves upload and option clicks only on
    // that page (…/epol2/…?itemMenu=ANDAMENTO_PROCESSUAL).
    private const string AndamentoHelpersJs = """
            const logs = [];
            const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));
            const limpar = (txt) => String(txt || '').replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim();
            const normalizar = (txt) => limpar(txt).toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '');
            const visivel = (el) => !!el && el.isConnected && el.getClientRects().length > 0 && getComputedStyle(el).visibility !== 'hidden';
            const porTexto = (raiz, seletor, re) => [...raiz.querySelectorAll(seletor)].filter(visivel).find(el => re.test(normalizar(el.innerText || el.textContent || el.value || el.getAttribute('aria-label'))));
            const clicar = (el) => {
                el.scrollIntoView({ block: 'center' });
                el.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
                el.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
                el.click();
            };
            const waitFor = async (resolver, ms) => {
                for (const fim = Date.now() + ms; Date.now() < fim; await sleep(250)) {
                    const achado = resolver();
                    if (achado) return achado;
                }
                return null;
            };
            const noAndamento = () => /\/epol2\/.*itemMenu=ANDAMENTO_PROCESSUAL/i.test(location.href);
    """;

    /// <summary>
    /// The menu entry must read exactly "andamento processual" once accents and case are removed.
    /// The click is scheduled 50 ms later instead of done inline, so the answer is returned before
    /// the page can navigate away. Both branches return ok false, so the caller tries again.
    /// </summary>
    private static string BuildAbrirAndamentoProcessualScript() => $$"""
        (async () => {
            {{AndamentoHelpersJs}}
            if (noAndamento()) return { ok: true, logs: ['Andamento Processual do caso aberto.'] };
            const menu = porTexto(document, 'a, li, button, span', /^andamento processual$/);
            if (menu) setTimeout(() => clicar(menu), 50);
            return { ok: false, erro: menu ? 'O ePol não abriu o Andamento Processual do caso (ePol2).' : 'Menu Andamento Processual do caso ePol não encontrado.', logs };
        })()
        """;

    /// <summary>
    /// Needs the host bridge and the Andamento page. It waits up to 15 s for an open decision form
    /// or a button that opens one, then picks an arquivamento type in a native select or a
    /// dropdown. It fills empty date fields with today's pt-BR date, asks the host to upload the
    /// PDF, marks each unselected penal option through host clicks, saves, and waits up to 20 s for
    /// a success message. The file name is embedded as a JSON string literal. Host requests time
    /// out after 60 s, and a type ending in -upload-cdp is answered by an event ending in
    /// -upload-result.
    /// </summary>
    private static string BuildDecisaoArquivamentoScript(string nomeArquivo) => $$"""
        (async () => {
            {{AndamentoHelpersJs}}
            const log = (message) => logs.push(message);
            const falha = (erro) => ({ ok: false, erro, logs });
            // The host answers with a CustomEvent "<type>-result" that echoes the requestId.
            const pedirHost = (type, dados) => new Promise(resolve => {
                const requestId = `arq-${Date.now()}-${Math.random().toString(36).slice(2)}`, evento = type.replace(/-cdp$/, '-result');
                const responder = (detail) => { window.removeEventListener(evento, ouvir); clearTimeout(limite); resolve(detail); };
                const ouvir = (e) => { if (e.detail?.requestId === requestId) responder(e.detail); };
                const limite = setTimeout(() => responder({ ok: false, error: 'O SolvaLio não respondeu.' }), 60000);
                window.addEventListener(evento, ouvir);
                window.chrome.webview.postMessage({ type, requestId, ...dados });
            });
            if (!window.chrome?.webview) return falha('A ponte com o SolvaLio não está disponível nesta aba.');
            if (!noAndamento()) return falha('A aba Caso ePol não está no Andamento Processual.');

            const formulario = () => [...document.querySelectorAll('app-form-decisao')].filter(visivel).pop();
            const abrirDecisao = () => porTexto(document, 'button, a, li, span', /(nova|incluir|adicionar|registrar|cadastrar).*decisao/) || porTexto(document, 'button, a, li', /^decisao$/);
            let form = await waitFor(() => formulario() || abrirDecisao(), 15000);
            if (!form) return falha('Opção de registrar decisão não encontrada no Andamento Processual.');
            if (form.tagName !== 'APP-FORM-DECISAO') {
                clicar(form);
                form = await waitFor(formulario, 15000);
                if (!form) return falha('Formulário de decisão não abriu no Andamento Processual.');
            }
            await sleep(800);

            // The decision type by its label: a native select or a dropdown whose list opens on click.
            const rotulo = porTexto(form, 'label', /^(tipo|decisao|resultado)\b/);
            const campo = rotulo && ((rotulo.htmlFor && document.getElementById(rotulo.htmlFor)) || rotulo.parentElement?.querySelector('select, [role="combobox"], [class*="dropdown"]'));
            if (campo?.tagName === 'SELECT') {
                const opcao = [...campo.options].find(o => /arquiv/.test(normalizar(o.textContent)));
                if (!opcao) return falha('Opção Arquivamento não encontrada no tipo de decisão.');
                campo.value = opcao.value;
                campo.dispatchEvent(new Event('change', { bubbles: true }));
            } else {
                if (!campo) return falha('Campo do tipo de decisão não encontrado no formulário.');
                clicar(campo);
                const opcao = await waitFor(() => porTexto(document, '[role="option"], li', /arquiv/), 5000);
                if (!opcao) return falha('Opção Arquivamento não encontrada no tipo de decisão.');
                clicar(opcao);
            }
            log('Tipo de decisão: arquivamento.');
            for (const data of [...form.querySelectorAll('input:not([type]), input[type="text"]')].filter(i => !i.value && /^data/.test(normalizar(i.closest('div')?.querySelector('label')?.textContent || i.placeholder)))) {
                data.value = new Date().toLocaleDateString('pt-BR');
                for (const tipo of ['input', 'change', 'blur']) data.dispatchEvent(new Event(tipo, { bubbles: true }));
            }

            const upload = await pedirHost('solvalio-arquivamento-upload-cdp', { fileName: {{JsonSerializer.Serialize(nomeArquivo)}} });
            if (!upload.ok) return falha('PDF da decisão não carregado: ' + (upload.error || 'falha no upload.'));
            log(`PDF ${upload.fileName} carregado.`);
            await sleep(1500);

            // Every penal option of the case is marked: the decision archives the whole case.
            const multiselect = form.querySelector('.pf-multiselect');
            if (multiselect) {
                clicar(multiselect);
                const itens = await waitFor(() => [...document.querySelectorAll('.pf-multiselect-panel li.pf-multiselect-item')].filter(visivel), 5000) || [];
                for (const item of itens.filter(i => i.getAttribute('aria-selected') !== 'true' && !i.classList.contains('pf-highlight'))) {
                    const opcao = limpar(item.getAttribute('aria-label') || item.textContent);
                    const clique = await pedirHost('solvalio-arquivamento-click-multiselect-cdp', { optionText: opcao });
                    if (!clique.ok) return falha(`Opção '${opcao}' não marcada: ${clique.error}`);
                    log(`Opção marcada: ${opcao}.`);
                    await sleep(500);
                }
                document.body.click();
                await sleep(500);
            }

            const salvar = porTexto(form, 'button', /^salvar/) || porTexto(document, 'button', /^salvar/);
            if (!salvar || salvar.disabled) return falha('Botão Salvar da decisão não encontrado ou desabilitado.');
            clicar(salvar);
            const sucesso = await waitFor(() => porTexto(document, '.p-toast-message, .toast, .alert, [role="alert"]', /sucesso/), 20000);
            if (!sucesso) return falha('O ePol não confirmou o salvamento da decisão de arquivamento.');
            log(limpar(sucesso.innerText));
            return { ok: true, logs };
        })()
        """;

    /// <summary>
    /// Builds the read-only mapping script. The page script rejects a login screen and waits up to
    /// 30 s for the "pendentes de ciência ou de resposta" group. It lists the jurisdictions under
    /// that group, narrowed by an accent-insensitive substring of subsecaoAlvo, and opens each
    /// in-scope folder: in a São Paulo jurisdiction only DPF/PCA/SP; elsewhere, folders starting
    /// with CAIXA DE ENTRADA for Pendentes or with PCA/ for other types. Each folder is read from
    /// page 1 for up to 100 pages. A page change not seen within 10 s marks the folder incomplete.
    /// Rows get page.row ids such as "2.3", and rows without a process number are dropped.
    /// </summary>
    private static string BuildMapearScript(PjeMapeamentoTipo tipo, string subsecaoAlvo, IEnumerable<string> conhecidos)
    {
        // Default options keep the anonymous property names, so the page reads config.tipo,
        // config.subsecaoAlvo and config.conhecidos; the JSON text is pasted in as a script object
        // literal.
        var config = JsonSerializer.Serialize(new { tipo = tipo.ToString(), subsecaoAlvo, conhecidos });

        // Read-only: it clicks tree nodes and pagination but changes nothing, so a retry after a
        // navigation is harmless. window.__solvalioAbortAutomation stops it between pages.
        return $$"""
        (async () => {
            const config = {{config}};
            window.__solvalioAbortAutomation = false;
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

    /// <summary>
    /// Builds the run-once sync script. Requests go one at a time: the status query, then the
    /// optional confirmation, then the sync. The abort flag is checked only before each request, so
    /// an abort yields fewer results than requests. A falsy host answer becomes an empty object,
    /// and a declined confirmation is logged as a warning and recorded with sync null.
    /// </summary>
    private static string BuildSincronizarScript(string pedidosJson, bool confirmar)
    {
        // One request at a time: each host answer comes back through the resolver the handler
        // calls (window.__solvalio…Resolver), so a second request must not replace it early.
        return $$"""
        (async () => {
            const pedidos = {{pedidosJson}};
            const confirmar = {{(confirmar ? "true" : "false")}};
            window.__solvalioAbortAutomation = false;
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
