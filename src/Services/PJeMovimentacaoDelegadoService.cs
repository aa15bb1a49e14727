/*
 * Drives the PJe web interface through injected JavaScript, first to open a subsection's
 * expedientes box and then to move one case's expedientes into a destination box. Each public
 * operation serializes a small config object to camelCase JSON and splices it into a script
 * template in place of __CONFIG__. It then runs the script once through IBrowserAutomationService
 * and parses the stringified JSON the script returns. The service remembers which subsection's box
 * it last opened, so AbrirCaixaAsync can skip reopening while the panel is still on screen. The
 * source box should be opened before a move, because the move script only searches the table that
 * is currently displayed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SolvaLio.Models;

namespace SolvaLio.Services
{
    /// <summary>
    /// The only mutable state is _subsecaoCaixaAtual; the other instance fields are readonly and
    /// the helpers are static or build constant script text.
    /// </summary>
    public sealed class PJeMovimentacaoDelegadoService
    {
        /// <summary>
        /// Receives the progress and failure messages of every operation; failures are also
        /// returned to the caller as result objects, not thrown.
        /// </summary>
        private readonly Logger _logger;
        /// <summary>
        /// Cache of the subsection whose box was last opened successfully, stored trimmed. The
        /// empty string means "unknown", which forces AbrirCaixaAsync to run the full open script.
        /// </summary>
        private string _subsecaoCaixaAtual = "";

        /// <summary>
        /// Keys are searched as substrings of a delegate name, not looked up exactly. An accented
        /// and an unaccented spelling of one name both lead to the same box text. The
        /// case-insensitive comparer means that adding a key differing only in letter case would
        /// throw when the dictionary is built.
        /// </summary>
        private readonly Dictionary<string, string> _mapaCaixasDelegados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FERRAZ", "PCA/DPF FERRAZ" },
            { "RAFAEL", "PCA/DPF RAFAEL" },
            { "GUSTAVO", "PCA/DPF GUSTAVO" },
            { "MARIO", "PCA/DPF MARIO" },
            { "MÁRIO", "PCA/DPF MARIO" },
            { "MOREIRA", "PCA/DPF MOREIRA" },
            { "OTAVIO", "PCA/DPF OTAVIO" }
        };

        /// <summary>
        /// The logger is stored as given and used by every operation in this class.
        /// </summary>
        public PJeMovimentacaoDelegadoService(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Lets a caller record that a subsection's box is already open, so the next
        /// AbrirCaixaAsync for it only checks the panel. Null becomes "", which disables the reuse
        /// path.
        /// </summary>
        public void MarcarCaixaAtual(string subsecao)
        {
            _subsecaoCaixaAtual = subsecao?.Trim() ?? "";
        }

        /// <summary>
        /// Clearing the cache makes the next AbrirCaixaAsync run the open script even for the same
        /// subsection.
        /// </summary>
        public void InvalidarCaixaAtual()
        {
            _subsecaoCaixaAtual = "";
        }

        /// <summary>
        /// Returns the value of the first key found anywhere inside nomeDelegado, ignoring case.
        /// For example, a name containing one of the keys in lowercase still matches. If no key
        /// occurs in the name, it returns null, and callers must handle that before moving. When a
        /// name contains two keys, the dictionary's enumeration order decides which box wins.
        /// </summary>
        public string MapearCaixaDoDelegado(string nomeDelegado)
        {
            foreach (var mapeamento in _mapaCaixasDelegados)
            {
                if (nomeDelegado.Contains(mapeamento.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return mapeamento.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Selects every table row of the case, opens the move modal, picks caixaDestino and,
        /// unless dryRun is set, confirms the move. It then waits for the rows to leave the table.
        /// Script failures come back as an unsuccessful result with a step name; they are not
        /// thrown as exceptions.
        /// </summary>
        public async Task<IntegracaoMovimentacaoResultado> MoverExpedienteParaCaixaAsync(
            IBrowserAutomationService pjeAutomation,
            string processo,
            string caixaDestino,
            bool dryRun,
            CancellationToken cancellationToken = default)
        {
            // Checked once before any page work; after the script starts, the token only ends the
            // wait below.
            cancellationToken.ThrowIfCancellationRequested();
            _logger.Info($"Movendo expediente '{processo}' para '{caixaDestino}' no PJe (DryRun: {dryRun})...");

            // The script reads these camelCase keys as config.processo, config.caixaDestino and
            // config.clicarBotaoFinal. A dry run sends clicarBotaoFinal false, so the script stops
            // after choosing the destination.
            var config = new
            {
                processo,
                caixaDestino,
                clicarBotaoFinal = !dryRun
            };

            string configJson = JsonSerializer.Serialize(config, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            // The JSON text becomes a JavaScript object literal inside the script, so the values
            // travel as escaped strings rather than being concatenated into code.
            string script = BuildMoverExpedienteScript().Replace("__CONFIG__", configJson);

            // The script can run for a long time before it returns. Each pagination click may wait
            // up to 40 x 250 ms, over up to 100 pages. Waiting for the move button takes up to 10
            // s, and the final check for the rows leaving takes up to another 10 s. An exception
            // from the execution itself is not caught here and reaches the caller.
            string rawResult = await pjeAutomation.ExecuteScriptAwaitingPromiseOnceAsync(script).WaitAsync(cancellationToken);
            try
            {
                // The script returns numeroProcesso, caixaDestinoPje, etapaFalha, motivoErro,
                // botaoFinalClicado and, on failure, diagnostico, all matched to properties
                // without regard to case.
                var result = DeserializeWebView2Result<IntegracaoMovimentacaoResultado>(rawResult);
                if (result != null)
                {
                    // A dry run also reports success, with botaoFinalClicado false, so Sucesso
                    // alone does not show that the page moved anything.
                    if (result.Sucesso)
                    {
                        _logger.Success($"Expediente {result.NumeroProcesso} movido com sucesso para {result.CaixaDestinoPje}.");
                    }
                    else
                    {
                        // EtapaFalha names the step that stopped the script, such as
                        // localizar_processo, checkbox, modal, selecionar caixa, botão final or
                        // confirmar_saida. confirmar_saida is sent with botaoFinalClicado true,
                        // because the move command was already clicked.
                        _logger.Warning($"Falha ao mover expediente ({result.EtapaFalha}): {result.MotivoErro}");
                        if (result.Diagnostico != null)
                        {
                            // The diagnostic holds the page URL, the active pagination label, the
                            // row count, whether the case number is still in the table and whether
                            // the move button exists.
                            _logger.Info($"PJe: diagnóstico da caixa na falha: {JsonSerializer.Serialize<object>(result.Diagnostico)}");
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Erro ao deserializar resultado da movimentação no PJe: {ex.Message}");
            }

            // Reached when the raw result is empty, "null" or cannot be parsed, so the caller
            // always gets a non-null failure result.
            return new IntegracaoMovimentacaoResultado
            {
                Sucesso = false,
                MotivoErro = "Erro desconhecido na execução do script do PJe."
            };
        }

        /// <summary>
        /// Returns true when the box of the requested subsection is ready on the panel, either
        /// reused or freshly opened, and false otherwise. It does not throw on script failures.
        /// </summary>
        public async Task<bool> AbrirCaixaAsync(
            IBrowserAutomationService pjeAutomation,
            string subsecao,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string subsecaoSegura = subsecao ?? "";

            // The && order means the panel is probed only when the cached subsection matches.
            // After a failed probe the code falls through to a full open.
            if (string.Equals(_subsecaoCaixaAtual, subsecaoSegura.Trim(), StringComparison.OrdinalIgnoreCase) &&
                await PainelDaCaixaEstaAbertoAsync(pjeAutomation, cancellationToken))
            {
                _logger.Info($"PJe: Caixa da subseção '{subsecaoSegura}' já está aberta. Reutilizando o painel atual.");
                return true;
            }
            // The open below may leave the panel on another subsection's nodes, even when it fails.
            InvalidarCaixaAtual();

            _logger.Info($"PJe: Abrindo a caixa alvo para a subseção '{subsecaoSegura}'...");
            // A subsection equal to or containing "são paulo", ignoring case, uses the box
            // "DPF/PCA/SP", and every other subsection uses "Caixa de entrada". For example,
            // "Subseção Judiciária de São Paulo" resolves to "DPF/PCA/SP", while a spelling
            // without the accent resolves to "Caixa de entrada".
            string nomeCaixa = subsecaoSegura.Equals("SÃO PAULO", StringComparison.OrdinalIgnoreCase) || subsecaoSegura.Contains("são paulo", StringComparison.OrdinalIgnoreCase)
                ? "DPF/PCA/SP"
                : "Caixa de entrada";

            // The script uses jurisdicao to find the subsection node and caixa to find the box
            // node beneath it.
            var config = new
            {
                jurisdicao = subsecaoSegura,
                caixa = nomeCaixa
            };

            string configJson = JsonSerializer.Serialize(config, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            string script = BuildAbrirCaixaScript().Replace("__CONFIG__", configJson);

            // The open script can take up to about 30 s waiting for the panel, plus fixed pauses
            // of 1.5 s and 2 s for each expansion and 2 s after the final click.
            string rawResult = await pjeAutomation.ExecuteScriptAwaitingPromiseOnceAsync(script).WaitAsync(cancellationToken);
            try
            {
                var result = DeserializeWebView2Result<AbrirCaixaResultado>(rawResult);
                if (result != null)
                {
                    if (result.Sucesso)
                    {
                        // The cache is set again only on success, and stored trimmed to match the
                        // comparison above.
                        _subsecaoCaixaAtual = subsecaoSegura.Trim();
                        _logger.Success($"PJe: Caixa '{nomeCaixa}' da subseção '{subsecaoSegura}' aberta com sucesso.");
                        return true;
                    }
                    else
                    {
                        // An empty or whitespace error from the script is logged as a generic
                        // message; the method still returns false.
                        string erroStr = string.IsNullOrWhiteSpace(result.Erro) ? "Erro desconhecido" : result.Erro;
                        _logger.Warning($"PJe: Falha ao abrir a caixa '{nomeCaixa}' da subseção '{subsecaoSegura}'. Erro: {erroStr}");
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure leaves the cache cleared and returns false, like any other
                // failed open.
                _logger.Error($"Erro ao deserializar resultado de AbrirCaixa: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Answers whether the expedientes panel is on screen. That is the case when the
        /// expedientes table exists, or when both the form and its search button exist. It does not
        /// check which subsection's box is shown, which is why the caller pairs it with the cached
        /// name.
        /// </summary>
        private static async Task<bool> PainelDaCaixaEstaAbertoAsync(
            IBrowserAutomationService pjeAutomation,
            CancellationToken cancellationToken)
        {
            const string script = @"(() => {
  const tabela = document.querySelector('#formExpedientes\\:tbExpedientes, table[id*=""tbExpedientes""]');
  const formulario = document.querySelector('#formExpedientes');
  const pesquisa = document.querySelector('#formExpedientes\\:btPesq, input[id$="":btPesq""]');
  return Boolean(tabela || (formulario && pesquisa));
})()";

            var raw = await pjeAutomation.ExecuteScriptAwaitingPromiseOnceAsync(script).WaitAsync(cancellationToken);
            // The boolean may arrive as true or as the quoted "true", so surrounding quotes are
            // stripped before the comparison; any other text counts as false.
            return string.Equals(raw.Trim().Trim('"'), "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case-insensitive matching lets the camelCase keys written by the scripts fill PascalCase
        /// properties, for example sucesso into Sucesso.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Scripts return JSON.stringify text, and that string itself comes back encoded as a JSON
        /// string literal. Here the outer literal is decoded once and the inner JSON is then parsed
        /// into T. For example, "{\"sucesso\":true}" first becomes {"sucesso":true} and then an
        /// object with Sucesso true. Empty input, a bare null or an empty inner string give
        /// default(T). Malformed JSON throws, and the callers catch that.
        /// </summary>
        private static T DeserializeWebView2Result<T>(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return default;

            string normalized = raw.Trim();
            if (string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase))
                return default;

            if (normalized.StartsWith("\"", StringComparison.Ordinal))
            {
                // This first pass only removes the outer string encoding; the result is still JSON
                // text.
                string innerJson = JsonSerializer.Deserialize<string>(normalized, JsonOptions);
                if (string.IsNullOrWhiteSpace(innerJson))
                    return default;
                return JsonSerializer.Deserialize<T>(innerJson, JsonOptions);
            }

            // Unquoted input is parsed directly, for when a result arrives as a plain JSON object.
            return JsonSerializer.Deserialize<T>(normalized, JsonOptions);
        }

        /// <summary>
        /// Builds the panel navigation script whose __CONFIG__ placeholder AbrirCaixaAsync
        /// replaces. The script always resolves with a JSON string holding sucesso and, on failure,
        /// erro, because every error path, including thrown exceptions, is turned into that shape.
        /// </summary>
        private string BuildAbrirCaixaScript()
        {
            // The script polls up to 60 times at 500 ms for the task tree, and stops early with an
            // error if the page looks like the login or certificate screen. It expands the pending
            // group only when the jurisdiction node is not yet visible. It then scans the task
            // names after the jurisdiction node until it meets another subsection node, matching
            // the box by equality or substring after accent-stripping normalization. If the box is
            // not found, it expands the jurisdiction, waits 2 s and scans again before clicking
            // the box.
            return @"(async function() {
  const config = __CONFIG__;

  const esperar = ms => new Promise(resolve => setTimeout(resolve, ms));

  function limpar(txt) {
    return (txt || '').replace(/\s+/g, ' ').trim();
  }

  function normalizar(txt) {
    return limpar(txt).toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '');
  }

  function clicar(el) {
    if (!el) return false;
    try { el.scrollIntoView({ block: 'center' }); } catch {}
    el.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
    el.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
    el.click();
    return true;
  }

  function buscarSpanNomeTarefa(texto) {
    const alvo = normalizar(texto);
    return [...document.querySelectorAll('span.nomeTarefa')]
      .find(span => normalizar(span.innerText || span.textContent).includes(alvo));
  }

  function buscarLinhaDoSpan(span) {
    return span ? (span.closest('tr') || span.closest('div.rich-tree-node') || span.closest('div') || span.parentElement) : null;
  }

  function buscarAcionadorDaLinha(linha) {
    if (!linha) return null;
    let acionador = linha.querySelector('i.fa-chevron-right, i.fa-chevron-down, i.fa-angle-right, i.fa-angle-down, i.fa-caret-right, i.fa-caret-down');
    if (!acionador) acionador = linha.querySelector('i.fa-university, i.fa-inbox, i.fa-folder');
    return acionador ? (acionador.closest('a') || acionador) : (linha.querySelector('a') || linha);
  }

  function estaEmLoginPje() {
    const href = String(location.href || '');
    const texto = normalizar(document.body?.innerText || document.body?.textContent || '');
    return /sso\.cloud\.pje\.jus\.br|openid-connect|login-actions|\/login\.seam|autenticar/i.test(href) ||
           texto.includes('certificado digital') ||
           texto.includes('formas de acesso') ||
           (texto.includes('cpf/cnpj') && texto.includes('senha'));
  }

  async function aguardarPainelExpedientes() {
    for (let i = 0; i < 60; i++) {
      if (estaEmLoginPje()) return 'login';
      if (document.querySelector('#formAbaExpediente') ||
          document.querySelector('span.nomeTarefa') ||
          buscarSpanNomeTarefa('pendentes de ciencia ou de resposta')) {
        return 'pronto';
      }
      await esperar(500);
    }

    return estaEmLoginPje() ? 'login' : 'timeout';
  }

  try {
    const estadoPainel = await aguardarPainelExpedientes();
    if (estadoPainel === 'login') {
      return JSON.stringify({ sucesso: false, erro: 'PJe ainda esta na tela de login/certificado digital.' });
    }

    if (estadoPainel !== 'pronto') {
      return JSON.stringify({ sucesso: false, erro: 'Painel de expedientes do PJe nao carregou antes de abrir a caixa.' });
    }

    // 1. Expandir Grupo Principal ""Pendentes de ciência ou de resposta""
    const grupo = buscarSpanNomeTarefa('pendentes de ciência ou de resposta');
    if (!grupo) return JSON.stringify({ sucesso: false, erro: 'Grupo ""Pendentes de ciência ou de resposta"" não encontrado.' });
    
    // Verifica se a jurisdição já tá visível
    let jurisdicaoSpan = buscarSpanNomeTarefa(config.jurisdicao);
    if (!jurisdicaoSpan) {
      clicar(buscarAcionadorDaLinha(buscarLinhaDoSpan(grupo)));
      await esperar(1500);
      jurisdicaoSpan = buscarSpanNomeTarefa(config.jurisdicao);
    }

    if (!jurisdicaoSpan) return JSON.stringify({ sucesso: false, erro: 'Jurisdição não encontrada mesmo após expandir o grupo.' });

    // 2. Expandir a Jurisdição
    // Verifica se a caixa já está visível logo após a jurisdição
    const spans = [...document.querySelectorAll('span.nomeTarefa')];
    const idxJurisdicao = spans.findIndex(s => s === jurisdicaoSpan);
    let caixaVisivel = false;
    let caixaSpan = null;

    for (let i = idxJurisdicao + 1; i < spans.length; i++) {
        if (normalizar(spans[i].innerText).includes('subsecao judiciaria') && !normalizar(spans[i].innerText).includes(normalizar(config.jurisdicao))) break;
        if (normalizar(spans[i].innerText) === normalizar(config.caixa) || normalizar(spans[i].innerText).includes(normalizar(config.caixa))) {
            caixaVisivel = true;
            caixaSpan = spans[i];
            break;
        }
    }

    if (!caixaVisivel) {
        clicar(buscarAcionadorDaLinha(buscarLinhaDoSpan(jurisdicaoSpan)));
        await esperar(2000); // aguarda ajax

        // Busca novamente
        const spans2 = [...document.querySelectorAll('span.nomeTarefa')];
        const idxJurisdicao2 = spans2.findIndex(s => normalizar(s.innerText).includes(normalizar(config.jurisdicao)));
        for (let i = idxJurisdicao2 + 1; i < spans2.length; i++) {
            if (normalizar(spans2[i].innerText).includes('subsecao judiciaria') && !normalizar(spans2[i].innerText).includes(normalizar(config.jurisdicao))) break;
            if (normalizar(spans2[i].innerText) === normalizar(config.caixa) || normalizar(spans2[i].innerText).includes(normalizar(config.caixa))) {
                caixaVisivel = true;
                caixaSpan = spans2[i];
                break;
            }
        }
    }

    if (!caixaSpan) return JSON.stringify({ sucesso: false, erro: `Caixa '${config.caixa}' não apareceu na subseção.` });

    // 3. Clicar na Caixa
    clicar(caixaSpan.closest('a') || caixaSpan);
    await esperar(2000); // aguarda a tabela recarregar

    return JSON.stringify({ sucesso: true });
  } catch(e) {
    return JSON.stringify({ sucesso: false, erro: e.toString() });
  }
})();";
        }

        /// <summary>
        /// The move script has no try/catch, so the cancellation error thrown by its wait helper
        /// rejects the promise instead of returning a result object. Rows are found by the case
        /// number extracted from config.processo; with no number found, the script fails at
        /// localizar_processo. Before selecting, it unticks checked rows of other cases so that
        /// only the target rows get moved. Page changes are detected by comparing the text of the
        /// first five rows before and after each click. The destination comes from a native select
        /// when one exists, otherwise from the highest-scoring dropdown control and option.
        /// </summary>
        private string BuildMoverExpedienteScript()
        {
            // The script keeps every wait in steps of at most 100 ms and checks
            // window.__solvalioAbortAutomation and window.__solvalioAbortAndamento after each step.
            // A raised flag therefore stops the page work within about 100 ms. Cancelling the C#
            // token only stops awaiting and does not stop the script.
            return @"(async function() {
  const config = __CONFIG__;
  window.__solvalioAbortAutomation = false;

  const cancelado = () => window.__solvalioAbortAutomation === true || window.__solvalioAbortAndamento === true;
  const esperar = async ms => {
    let restante = ms;
    while (restante > 0) {
      if (cancelado()) throw new Error('__SOLVALIO_CANCELADO__');
      const passo = Math.min(100, restante);
      await new Promise(resolve => setTimeout(resolve, passo));
      restante -= passo;
    }
    if (cancelado()) throw new Error('__SOLVALIO_CANCELADO__');
  };

  function limpar(txt) {
    return (txt || '').replace(/\s+/g, ' ').trim();
  }

  function normalizar(txt) {
    return limpar(txt)
      .toLowerCase()
      .normalize('NFD')
      .replace(/[\u0300-\u036f]/g, '')
      .replace(/\s*\/\s*/g, '/')
      .replace(/\s+/g, ' ')
      .trim();
  }

  function clicar(el) {
    if (!el) return false;

    el.scrollIntoView({
      behavior: 'smooth',
      block: 'center',
      inline: 'center'
    });

    el.dispatchEvent(new MouseEvent('mouseover', { bubbles: true, cancelable: true, view: window }));
    el.dispatchEvent(new MouseEvent('mousedown', { bubbles: true, cancelable: true, view: window }));
    el.dispatchEvent(new MouseEvent('mouseup', { bubbles: true, cancelable: true, view: window }));
    el.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, view: window }));

    return true;
  }

  function diagnosticoCaixa() {
    const linhas = [...document.querySelectorAll('#formExpedientes\\:tbExpedientes tbody tr.rich-table-row')];
    const processoAlvo = extrairNumeroProcesso(config.processo);
    return {
      url: String(location.href || ''),
      pagina: limpar(document.querySelector('.rich-datascr-act')?.innerText || ''),
      totalLinhas: linhas.length,
      processoPresente: linhas.some(linha => limpar(linha.innerText || linha.textContent).includes(processoAlvo)),
      botaoMoverPresente: Boolean(localizarBotaoMoverSeguro())
    };
  }

  function retornarErro(etapa, motivo, botaoFinalClicado = false) {
      return JSON.stringify({
          sucesso: false,
          numeroProcesso: config.processo,
          caixaDestinoPje: config.caixaDestino,
          etapaFalha: etapa,
          motivoErro: motivo,
          botaoFinalClicado,
          diagnostico: diagnosticoCaixa()
      });
  }

  function retornarSucesso(clicado) {
      return JSON.stringify({
          sucesso: true,
          numeroProcesso: config.processo,
          caixaDestinoPje: config.caixaDestino,
          botaoFinalClicado: clicado,
          movimentado: clicado
      });
  }

  function extrairNumeroProcesso(txt) {
    const m = limpar(txt).match(/\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}/);
    return m ? m[0] : '';
  }

  function localizarLinhasProcesso() {
    const linhas = [...document.querySelectorAll('#formExpedientes\\:tbExpedientes tbody tr.rich-table-row')];

    if (!linhas.length) return [];

    const processoAlvo = extrairNumeroProcesso(config.processo);

    if (!processoAlvo) return [];

    return linhas.filter(linha => {
      const texto = limpar(linha.innerText || linha.textContent);
      return texto.includes(processoAlvo);
    });
  }

  function obterBotoesPaginacao() {
    return [...document.querySelectorAll('#formExpedientes td.rich-datascr-button, #formExpedientes td.rich-datascr-inact')]
      .filter(el => {
        const style = getComputedStyle(el);
        return style.display !== 'none' && style.visibility !== 'hidden';
      });
  }

  function botaoPaginacaoHabilitado(el) {
    return !!el &&
      !el.classList.contains('rich-datascr-button-dsbld') &&
      el.getAttribute('aria-disabled') !== 'true' &&
      !el.hasAttribute('disabled');
  }

  function obterBotaoPrimeiraPagina() {
    const botoes = obterBotoesPaginacao();
    return botoes.find(el => limpar(el.innerText) === '1' && botaoPaginacaoHabilitado(el)) ||
      botoes.find(el => limpar(el.innerText) === '«' && botaoPaginacaoHabilitado(el)) ||
      null;
  }

  function obterBotaoProximaPagina() {
    return obterBotoesPaginacao()
      .find(el => limpar(el.innerText) === '»' && botaoPaginacaoHabilitado(el)) || null;
  }

  function assinaturaTabela() {
    return [...document.querySelectorAll('#formExpedientes\\:tbExpedientes tbody tr.rich-table-row')]
      .slice(0, 5)
      .map(el => limpar(el.innerText || el.textContent))
      .join('|');
  }

  async function clicarPaginacaoEEsperar(botao) {
    if (!botao) return false;
    const antes = assinaturaTabela();
    clicar(botao);
    for (let i = 0; i < 40; i++) {
      await esperar(250);
      const depois = assinaturaTabela();
      if (depois && depois !== antes) return true;
    }
    return false;
  }

  async function localizarLinhasProcessoEmPaginas() {
    let linhas = localizarLinhasProcesso();
    if (linhas.length) return linhas;

    const primeira = obterBotaoPrimeiraPagina();
    if (primeira) {
      await clicarPaginacaoEEsperar(primeira);
      linhas = localizarLinhasProcesso();
      if (linhas.length) return linhas;
    }

    for (let pagina = 0; pagina < 100; pagina++) {
      const proxima = obterBotaoProximaPagina();
      if (!proxima) break;
      const mudou = await clicarPaginacaoEEsperar(proxima);
      if (!mudou) break;
      linhas = localizarLinhasProcesso();
      if (linhas.length) return linhas;
    }

    return [];
  }

  function localizarCheckboxNaLinha(linha) {
    if (!linha) return null;
    return linha.querySelector('input[type=""checkbox""]') || linha.querySelector('[type=""checkbox""]');
  }

  async function limparSelecoesResiduais(linhasAlvo) {
    const alvos = new Set(linhasAlvo);
    const selecionados = [...document.querySelectorAll('#formExpedientes\\:tbExpedientes tbody tr.rich-table-row input[type=""checkbox""]:checked')];
    for (const checkbox of selecionados) {
      const linha = checkbox.closest('tr.rich-table-row');
      if (linha && !alvos.has(linha)) {
        clicar(checkbox);
        await esperar(150);
      }
    }
  }

  async function aguardarBotaoMoverPronto(timeoutMs = 10000) {
    const inicio = Date.now();
    while (Date.now() - inicio < timeoutMs) {
      const botao = localizarBotaoMoverSeguro();
      if (botao && !botao.hasAttribute('disabled') && botao.getAttribute('aria-disabled') !== 'true') return botao;
      await esperar(200);
    }
    return null;
  }

  function localizarBotaoMoverSeguro() {
    return document.querySelector('#moverPara') ||
           document.querySelector('a[title=""Mover itens selecionados""]') ||
           [...document.querySelectorAll('a, button')].find(el => String(el.getAttribute('onclick') || '').includes(""showModal('#modalMoverPara')"")) ||
           null;
  }

  async function aguardarModalMover() {
    for (let i = 0; i < 20; i++) {
      const modal = document.querySelector('#modalMoverPara');
      if (modal) {
        const visivel =
          modal.offsetParent !== null ||
          getComputedStyle(modal).display !== 'none' ||
          modal.classList.contains('in') ||
          modal.getAttribute('aria-hidden') === 'false';

        const texto = normalizar(modal.innerText || modal.textContent);
        if (visivel || texto.includes('selecione a caixa de destino')) {
          return modal;
        }
      }
      await esperar(250);
    }
    return document.querySelector('#modalMoverPara');
  }

  function localizarSelectDestino(modal) {
    const raiz = modal || document;
    const selects = [...raiz.querySelectorAll('select')];
    if (!selects.length) return null;

    return selects.find(sel =>
      [...sel.options].some(opt => normalizar(opt.textContent || opt.innerText).includes('pca/dpf'))
    ) || selects[0];
  }

  function selecionarEmSelect(select, textoBusca) {
    const alvo = normalizar(textoBusca);
    const options = [...select.options];

    const option =
      options.find(opt => normalizar(opt.textContent || opt.innerText).includes(alvo)) ||
      options.find(opt => normalizar(opt.value || '').includes(alvo));

    if (!option) return false;

    select.value = option.value;
    option.selected = true;

    select.dispatchEvent(new Event('input', { bubbles: true }));
    select.dispatchEvent(new Event('change', { bubbles: true }));
    select.dispatchEvent(new Event('blur', { bubbles: true }));

    return true;
  }

  function localizarControleDropdownDestino(modal) {
    const raiz = modal || document;
    const candidatos = [...raiz.querySelectorAll('button, a, input, span, div, .dropdown-toggle, .select2-choice, .chosen-single, [role=""combobox""]')]
      .map(el => {
        const texto = limpar(el.innerText || el.textContent);
        const title = limpar(el.getAttribute('title') || '');
        const aria = limpar(el.getAttribute('aria-label') || '');
        const placeholder = limpar(el.getAttribute('placeholder') || '');
        const cls = String(el.className || '');
        const id = String(el.id || '');
        const combinado = normalizar(`${texto} ${title} ${aria} ${placeholder} ${cls} ${id}`);

        let score = 0;
        if (combinado.includes('selecione a caixa de destino')) score += 200;
        if (combinado.includes('caixa de destino')) score += 150;
        if (combinado.includes('destino')) score += 100;
        if (combinado.includes('select')) score += 40;
        if (combinado.includes('combo')) score += 40;
        if (combinado.includes('dropdown')) score += 40;
        if (el.getAttribute('role') === 'combobox') score += 80;
        if (texto.length > 300) score -= 100;

        if (score <= 0) return null;
        return { el, score };
      }).filter(Boolean).sort((a, b) => b.score - a.score);

    return candidatos[0]?.el || null;
  }

  function localizarOpcaoAberta(textoBusca, modal) {
    const alvo = normalizar(textoBusca);
    const raizes = [modal, document].filter(Boolean);

    for (const raiz of raizes) {
      const candidatos = [...raiz.querySelectorAll('li, a, span, div, option')]
        .map(el => {
          const texto = limpar(el.innerText || el.textContent);
          const value = limpar(el.value || '');
          const textoNorm = normalizar(`${texto} ${value}`);

          if (!textoNorm.includes(alvo)) return null;

          let score = 0;
          if (textoNorm === alvo) score += 300;
          if (textoNorm.includes(alvo)) score += 200;
          if (el.matches('option')) score += 80;
          if (el.matches('li, a')) score += 60;
          if (el.closest('#modalMoverPara')) score += 100;
          if (texto.length > 200) score -= 100;

          return { el, score };
        }).filter(Boolean).sort((a, b) => b.score - a.score);

      if (candidatos.length) return candidatos[0].el;
    }
    return null;
  }

  function localizarBotaoFinalMover(modal) {
    const raiz = modal || document;
    const candidatos = [...raiz.querySelectorAll('button, a, input[type=""button""], input[type=""submit""]')]
      .map(el => {
        const texto = normalizar(`${el.innerText || ''} ${el.textContent || ''} ${el.value || ''} ${el.getAttribute('title') || ''} ${el.id || ''} ${el.className || ''}`);
        let score = 0;
        if (texto.includes('mover expedientes')) score += 300;
        if (texto.includes('mover expediente')) score += 250;
        if (texto.includes('mover os processos relacionados')) score += 200;
        if (texto.includes('mover')) score += 100;
        if (el.matches('button, input[type=""submit""], input[type=""button""]')) score += 50;

        if (score <= 0) return null;
        return { el, score };
      }).filter(Boolean).sort((a, b) => b.score - a.score);

    return candidatos[0]?.el || null;
  }

  const linhas = await localizarLinhasProcessoEmPaginas();
  if (!linhas.length) return retornarErro('localizar_processo', 'Processo não encontrado na caixa atual');

  await limparSelecoesResiduais(linhas);

  const checkboxes = linhas.map(localizarCheckboxNaLinha).filter(Boolean);
  if (checkboxes.length !== linhas.length) {
    return retornarErro('checkbox', `Checkbox não encontrado em todas as linhas do processo (${checkboxes.length}/${linhas.length})`);
  }

  for (const checkbox of checkboxes) {
    if (!checkbox.checked) {
      clicar(checkbox);
      await esperar(250);
    }
  }

  const botaoMover = await aguardarBotaoMoverPronto();
  if (!botaoMover) return retornarErro('botão mover', 'Botão #moverPara não encontrado');

  clicar(botaoMover);
  await esperar(1000);

  const modal = await aguardarModalMover();
  if (!modal) return retornarErro('modal', 'Modal #modalMoverPara não apareceu');

  const textoBuscaCaixa = config.caixaDestino;
  const select = localizarSelectDestino(modal);

  if (select) {
    if (!selecionarEmSelect(select, textoBuscaCaixa)) {
      return retornarErro('selecionar caixa', `Opção ""${textoBuscaCaixa}"" não encontrada no select`);
    }
  } else {
    const controle = localizarControleDropdownDestino(modal);
    if (!controle) return retornarErro('dropdown', 'Controle de dropdown não encontrado dentro do modal');

    clicar(controle);
    await esperar(800);

    const opcao = localizarOpcaoAberta(textoBuscaCaixa, modal);
    if (!opcao) return retornarErro('selecionar caixa', `Opção ""${textoBuscaCaixa}"" não encontrada após abrir dropdown`);

    clicar(opcao);
    await esperar(700);
  }

  await esperar(700);

  if (!config.clicarBotaoFinal) {
    return retornarSucesso(false);
  }

  if (cancelado()) return retornarErro('cancelado', 'Operacao cancelada antes da confirmacao final');

  const botaoFinal = localizarBotaoFinalMover(modal);
  if (!botaoFinal) return retornarErro('botão final', 'Botão final ""Mover expedientes"" não encontrado');

  clicar(botaoFinal);
  
  // Esperar o modal de confirmação (#modalMessage) aparecer (aguarda até 5 segundos)
  let modalMensagem = null;
  for (let i = 0; i < 25; i++) {
    const el = document.querySelector('#modalMessage');
    if (el) {
      const style = window.getComputedStyle(el);
      const visivel = style.display !== 'none' || el.classList.contains('in');
      if (visivel) {
        modalMensagem = el;
        break;
      }
    }
    await esperar(200);
  }

  if (modalMensagem) {
    try {
      const botaoFechar = modalMensagem.querySelector('a.fa-times, a[title=""Fechar""], a[data-dismiss=""modal""]');
      if (botaoFechar) {
        botaoFechar.click();
      }

      if (typeof window.jQuery !== 'undefined') {
        window.jQuery('#modalMessage').modal('hide');
      } else if (typeof jQuery !== 'undefined') {
        jQuery('#modalMessage').modal('hide');
      }

      await esperar(500);

      const modalAtualizado = document.querySelector('#modalMessage');
      if (modalAtualizado && (modalAtualizado.style.display !== 'none' || getComputedStyle(modalAtualizado).display !== 'none')) {
        modalAtualizado.style.display = 'none';
        modalAtualizado.classList.remove('in');
        document.querySelectorAll('.modal-backdrop').forEach(el => el.remove());
      }
    } catch (err) {
      // ignore
    }
  }

  for (let i = 0; i < 40; i++) {
    if (!localizarLinhasProcesso().length) return retornarSucesso(true);
    await esperar(250);
  }

  return retornarErro('confirmar_saida', 'O comando de movimentação foi enviado, mas o processo ainda aparece na caixa de origem', true);
})();";
        }

        /// <summary>
        /// Mirrors the {sucesso, erro} object returned by the open script. Its fields are filled
        /// through the case-insensitive JsonOptions.
        /// </summary>
        private sealed class AbrirCaixaResultado
        {
            /// <summary>
            /// False also covers the login screen, a panel timeout and a subsection or box node not
            /// found.
            /// </summary>
            public bool Sucesso { get; set; }
            /// <summary>
            /// Free text from the script, which is either a fixed message or a JavaScript
            /// exception's toString; it may be null on success.
            /// </summary>
            public string Erro { get; set; }
        }
    }
}
