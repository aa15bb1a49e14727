/*
 * Reads and drives a case-pieces list in a WebView2 page by injecting JavaScript, and turns each
 * script's JSON reply into a result model. Each public method serializes its options to JSON and
 * builds a self-invoking async script from the shared helper library in CommonScript plus a task
 * body. It runs the script through the executor, waits for the promise, and decodes the reply with
 * DeserializeWebView2Result, falling back to an Ok=false result when that yields null. The class
 * keeps no state between calls; all state lives in the page, such as the current pagination page.
 * By default the scan leaves the list on page one for later steps, and
 * ValidarUltimaPecaCertidaoMovimentacaoAsync reuses the scan limited to the first page.
 */
using SolvaLio.Models;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace SolvaLio.Services
{
    /// <summary>
    /// Serviço especializado no download de peças do ePol (PJe Cliente Externo) via WebView2.
    /// Concentra a automação de DOM, a paginação Angular e a seleção de peças.
    ///
    /// Responsabilidades:
    /// - Cálculo da maior folha na lista de peças
    /// - Download por intervalo de folhas
    /// - Cálculo automático da folha inicial a partir de peças de referência
    /// </summary>
    public sealed class EpolPecasDownloadService
    {
        /// <summary>
        /// Receives progress lines, warnings and the first entries of each script's own log array;
        /// it is the only instance state, so nothing carries over from one call to the next.
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// The logger is stored as given with no null check, so a null logger only fails when a
        /// public method first logs.
        /// </summary>
        public EpolPecasDownloadService(Logger logger)
        {
            _logger = logger;
        }

        // ===================================================================
        // API PÚBLICA
        // ===================================================================

        /// <summary>
        /// Varre as páginas da lista de peças (Documentos) do ePol para encontrar
        /// a maior folha atual e coletar todas as peças (folhas) com seus metadados.
        /// </summary>
        /// <param name="executor">Executor de automação do navegador (WebView2)</param>
        /// <param name="folhaMinima">Folha mínima para filtrar; null = sem filtro</param>
        /// <param name="apenasPrimeiraPagina">Se true, lê apenas a primeira página (mais rápido)</param>
        /// <param name="cancellationToken">Token de cancelamento</param>
        /// <param name="retornarPrimeiraPaginaAoFinal">Se true, volta para a primeira página ao terminar a varredura</param>
        public async Task<EpolMaiorFolhaResultado> CalcularMaiorFolhaAsync(
            IBrowserAutomationService executor,
            int? folhaMinima = null,
            bool apenasPrimeiraPagina = false,
            CancellationToken cancellationToken = default,
            bool retornarPrimeiraPaginaAoFinal = true)
        {
            // This is the only cancellation check in the method, because the token is not handed
            // to the executor call below.
            cancellationToken.ThrowIfCancellationRequested();
            // The text reflects only the mode chosen; in first-page mode folhaMinima is still sent
            // to the script and still filters rows, it is just not mentioned.
            _logger.Info(apenasPrimeiraPagina
                ? "Calculando a maior folha na primeira página da lista de peças do ePol."
                : folhaMinima.HasValue
                    ? $"Calculando a maior folha atual na lista de peças do ePol, ignorando valores menores que {folhaMinima.Value}."
                    : "Calculando a maior folha atual na lista de peças do ePol.");

            // A null folhaMinima becomes 0, and since the script keeps rows whose sheet is >=
            // folhaMinima, 0 keeps every row with a readable sheet. The options set no naming
            // policy, so property names go out as written (folhaMinima, apenasPrimeiraPagina,
            // retornarPrimeiraPaginaAoFinal), which are exactly the keys the script reads from
            // config. Example: null, false, true gives
            // {"folhaMinima":0,"apenasPrimeiraPagina":false,"retornarPrimeiraPaginaAoFinal":true}.
            var configJson = JsonSerializer.Serialize(new
            {
                folhaMinima = folhaMinima ?? 0,
                apenasPrimeiraPagina,
                retornarPrimeiraPaginaAoFinal
            }, JsonOptions);

            // The script waits up to 3 s for Angular HTTP requests to settle, may spend up to 15 s
            // opening the pieces list, waits up to 10 s for rows and rewinds to page one before
            // reading. Each page move can wait up to 8 s, so this await can last a long time on a
            // long list. When more than one page was read and the flag is not false, it rewinds to
            // page one again at the end.
            var raw = await executor.ExecuteScriptAwaitingPromiseAsync(BuildCalcularMaiorFolhaScript(configJson));
            // A null from an empty or unparsable reply becomes an Ok=false result with a fixed
            // message, so the logging below and the caller always get an object.
            var resultado = DeserializeWebView2Result<EpolMaiorFolhaResultado>(raw)
                ?? new EpolMaiorFolhaResultado { Ok = false, Erro = "Não foi possível interpretar o retorno do cálculo da maior folha." };

            // Only the first four script log entries reach the application log; the full list
            // stays in resultado.Log for the caller.
            if (resultado.Log.Count > 0)
                foreach (var item in resultado.Log.Take(4))
                    _logger.Info("Varredura ePol: " + item);

            // In the script Ok is true exactly when the highest sheet found is above 0. On
            // failure, the first sampled row text (up to 220 characters) is logged to show what
            // the page held when no sheet number could be read.
            if (resultado.Ok)
                _logger.Info($"Varredura ePol encontrou {resultado.FolhasEncontradas.Count} folha(s); maior folha: {resultado.MaiorFolha}.");
            else if (resultado.LinhasDetectadas.Count > 0)
                _logger.Warning("Varredura ePol não extraiu folhas. Primeira linha detectada: " + resultado.LinhasDetectadas[0]);

            // From the script, FolhasEncontradas holds the distinct sheets in ascending order and
            // MaiorFolha is 0 when no row passed the filter.
            return resultado;
        }

        /// <summary>
        /// Valida se a última peça identificada no ePol é de fato uma Certidão Movimentação.
        /// </summary>
        public async Task<EpolUltimaPecaResultado> ValidarUltimaPecaCertidaoMovimentacaoAsync(
            IBrowserAutomationService executor,
            CancellationToken cancellationToken = default)
        {
            // The nested scan checks the same token again before it injects its script.
            cancellationToken.ThrowIfCancellationRequested();
            // This check only reads the page; it selects nothing and downloads nothing.
            _logger.Info("Validando se a ultima peca do ePol e uma Certidao Movimentacao.");

            // Only page one is read, so the "last piece" is the row with the highest sheet among
            // that page's rows. Rows with the same sheet go to the later row. For example, two
            // rows at sheet 40 with indexes 3 and 5 pick index 5. The certificate flag comes from
            // the row text containing "certidao" together with "movimentacao" or "remessa", after
            // accents are stripped.
            var varredura = await CalcularMaiorFolhaAsync(
                executor,
                folhaMinima: null,
                apenasPrimeiraPagina: true,
                cancellationToken: cancellationToken,
                retornarPrimeiraPaginaAoFinal: true);

            // The name is the row text cut to 500 characters; null becomes empty so the messages
            // and the result always carry a string.
            var ultimaPecaResumo = varredura.UltimaPecaNome ?? "";
            // A failed scan means the page could not be read, not that the check was negative.
            // That covers no sheet above 0, a script exception or an unreadable reply. It is
            // reported as Ok=false with the scan's error, and a generic reason is used only when
            // Erro is null.
            if (!varredura.Ok)
            {
                // The scan log is passed on so a caller can show which steps ran before the
                // failure.
                return new EpolUltimaPecaResultado
                {
                    Ok = false,
                    UltimaPecaEhCertidaoMovimentacao = false,
                    UltimaPecaResumo = ultimaPecaResumo,
                    Motivo = varredura.Erro ?? "Nao foi possivel identificar a ultima peca do ePol.",
                    Erro = varredura.Erro,
                    Log = varredura.Log
                };
            }

            // The page was read, but the last piece did not match. This is reported as Ok=true
            // with the flag false, so callers can tell a negative answer from a read failure.
            if (!varredura.UltimaPecaEhCertidaoMovimentacao)
            {
                // The reason includes the row text when one was captured, so the warning shows
                // which piece was found instead.
                var motivo = string.IsNullOrWhiteSpace(ultimaPecaResumo)
                    ? "A ultima peca do ePol nao foi identificada como Certidao Movimentacao."
                    : "A ultima peca do ePol nao e Certidao Movimentacao: " + ultimaPecaResumo;
                // This is logged as a warning because the scan worked but the expected piece is
                // not last.
                _logger.Warning(motivo);

                // Erro is left unset here because no failure occurred; only Motivo explains the
                // negative result.
                return new EpolUltimaPecaResultado
                {
                    Ok = true,
                    UltimaPecaEhCertidaoMovimentacao = false,
                    UltimaPecaResumo = ultimaPecaResumo,
                    Motivo = motivo,
                    Log = varredura.Log
                };
            }

            // The success path needs both a readable scan and a positive certificate flag.
            _logger.Success("Ultima peca validada como Certidao Movimentacao: " + ultimaPecaResumo);
            return new EpolUltimaPecaResultado
            {
                Ok = true,
                UltimaPecaEhCertidaoMovimentacao = true,
                UltimaPecaResumo = ultimaPecaResumo,
                Motivo = "Ultima peca validada como Certidao Movimentacao.",
                Log = varredura.Log
            };
        }

        /// <summary>
        /// Baixa todas as peças entre duas folhas (inclusive) via seleção de checkboxes
        /// no modal de Download de Peças do ePol.
        /// </summary>
        /// <param name="executor">Executor de automação do navegador (WebView2)</param>
        /// <param name="folhaInicial">Folha inicial do intervalo (inclusive)</param>
        /// <param name="folhaFinal">Folha final do intervalo (inclusive)</param>
        /// <param name="arquivoUnico">Se true, clica em "Arquivo único" no modal de download</param>
        /// <param name="cancellationToken">Token de cancelamento</param>
        public async Task<EpolDownloadPecasResultado> BaixarPecasPorIntervaloAsync(
            IBrowserAutomationService executor,
            int folhaInicial,
            int folhaFinal,
            bool arquivoUnico,
            CancellationToken cancellationToken = default)
        {
            // This is the only cancellation check; once the script is injected it runs to the end,
            // including the clicks that start the download.
            cancellationToken.ThrowIfCancellationRequested();
            // The range is logged as requested; this method does no validation, and the script is
            // the one that rejects bad bounds.
            _logger.Info($"Baixando peças do ePol por intervalo: folhas {folhaInicial} a {folhaFinal}.");

            // The bounds are sent unchanged. In the script, folhaInicial < 1 or folhaFinal <
            // folhaInicial throws and comes back as Ok=false. For example, 0..10 returns "Folha
            // inicial inválida." and 30..20 returns "Folha final inválida." arquivoUnico is always
            // a bool here, and the script treats anything but false as true.
            var configJson = JsonSerializer.Serialize(new
            {
                folhaInicial,
                folhaFinal,
                arquivoUnico
            }, JsonOptions);

            // The script changes the page: it selects the bulk download action and ticks the
            // checkboxes in range. After ticking, navegarParaFolhasMaiores tries the Previous
            // control and then the Next control. It keeps a move if the sheets rose or the new
            // page overlaps the range, and otherwise goes back to the page it left. The reply
            // comes after the final button clicks, not after any file has arrived.
            var raw = await executor.ExecuteScriptAwaitingPromiseAsync(BuildBaixarPecasPorIntervaloScript(configJson));
            // The fallback repeats the requested range so the caller can still report which
            // interval failed.
            var resultado = DeserializeWebView2Result<EpolDownloadPecasResultado>(raw)
                ?? new EpolDownloadPecasResultado
                {
                    Ok = false,
                    Erro = "Não foi possível interpretar o retorno do download por intervalo.",
                    Intervalo = new EpolDownloadIntervalo { FolhaInicial = folhaInicial, FolhaFinal = folhaFinal }
                };

            // Up to eight entries are relayed, since this script writes a log line for each page
            // it searches and each page it ticks.
            if (resultado.Log.Count > 0)
                foreach (var item in resultado.Log.Take(8))
                    _logger.Info("Download ePol: " + item);

            // TotalSelecionado counts ticked rows. A row counts when its span overlaps the range,
            // so it can reach past either bound: with range 50–60, a row spanning 45–52 is ticked
            // because 45 <= 60 and 52 >= 50.
            if (resultado.Ok)
                _logger.Info($"Download ePol selecionou {resultado.TotalSelecionado} peça(s) entre as folhas {folhaInicial} e {folhaFinal}.");

            // On failure the script returns downloadExecutado false, an empty selection and the
            // error text, along with the log so far.
            return resultado;
        }

        /// <summary>
        /// Calcula a folha inicial a partir da primeira página da lista de peças (Documentos/peças).
        /// Escolhe, entre as peças abaixo da maior folha atual, a de maior folha que seja:
        ///   - Manifestação de prazo ou peça com prazo em dias no nome
        ///   - Comprovante de Protocolo
        ///   - Certidão Movimentação/Remessa
        /// Retorna a folha inicial = folha da peça de referência + 1.
        /// </summary>
        public async Task<EpolFolhaInicialPrazoResultado> CalcularFolhaInicialPrazoAsync(
            IBrowserAutomationService executor,
            CancellationToken cancellationToken = default)
        {
            // This is the only cancellation check; the script needs no options.
            cancellationToken.ThrowIfCancellationRequested();
            // Only the first page is read, after rewinding to page one, so reference pieces on
            // later pages are not considered.
            _logger.Info("Calculando automaticamente a Fls. inicial pela primeira página de peças do ePol.");

            // Each row's sheet range comes from the sheet column. The type and name come from the
            // columns whose headers contain "tipo"/"nome" together with "peca", and the process
            // number from a "processo" column. The reply describes the chosen reference row, or
            // Ok=false with up to 20 row texts when no row qualifies.
            var raw = await executor.ExecuteScriptAwaitingPromiseAsync(BuildCalcularFolhaInicialPrazoScript());
            // A null from an empty or unparsable reply becomes an Ok=false result, so the logging
            // below always has an object.
            var resultado = DeserializeWebView2Result<EpolFolhaInicialPrazoResultado>(raw)
                ?? new EpolFolhaInicialPrazoResultado { Ok = false, Erro = "Não foi possível interpretar o retorno do cálculo da Fls. inicial." };

            // FolhaReferencia is the chosen piece's highest sheet and FolhaInicial is one more: a
            // protocol receipt at sheet 121 gives 121 and 122. Criterio names the rule that
            // matched, for example "Comprovante de Protocolo" or "Nome da peca: 15 dias".
            if (resultado.Ok)
                _logger.Info($"Fls. inicial sugerida: {resultado.FolhaInicial} ({resultado.Criterio}, folha {resultado.FolhaReferencia}).");
            else
                _logger.Info("Fls. inicial automática não identificada: " + (resultado.Erro ?? "nenhum critério encontrado."));

            // The caller gets Ok=false, FolhaInicial 0 and an error text when no reference piece
            // was found or the script threw.
            return resultado;
        }

        // ===================================================================
        // JSON / HELPERS
        // ===================================================================

        internal static T? DeserializeWebView2Result<T>(string raw)
        {
            // Empty or whitespace input returns default, which is null for the reference result
            // models, and that triggers each caller's fallback.
            if (string.IsNullOrWhiteSpace(raw))
                return default;

            // Surrounding whitespace is removed so the quote test below looks at the real first
            // and last characters.
            var trimmed = raw.Trim();
            // Every parse failure is caught and turned into default, so malformed script output
            // reaches callers as null, not as an exception.
            try
            {
                // A reply that starts and ends with a quote is treated as a JSON string literal
                // whose content is itself JSON. For example, "{\"ok\":true}" wrapped in quotes
                // unwraps to {"ok":true} before the second parse.
                if (trimmed.StartsWith("\"") && trimmed.EndsWith("\""))
                {
                    // Deserializing to string strips the outer quotes and unescapes the inner
                    // text.
                    var unwrapped = JsonSerializer.Deserialize<string>(trimmed, JsonOptions);
                    // An empty string inside the quotes also yields default, not a parse error.
                    return string.IsNullOrWhiteSpace(unwrapped)
                        ? default
                        : JsonSerializer.Deserialize<T>(unwrapped, JsonOptions);
                }

                // The options match names case-insensitively, so the script's camelCase keys (ok,
                // maiorFolha, folhaInicial, ...) fill the PascalCase properties. A literal null
                // reply gives default.
                return JsonSerializer.Deserialize<T>(trimmed, JsonOptions);
            }
            catch
            {
                // The error itself is dropped; callers only see their generic "could not
                // interpret" message.
                return default;
            }
        }

        // ===================================================================
        // COMMON SCRIPT (shared between methods)
        // ===================================================================

        internal static string CommonScript()
        {
            // This helper library is pasted at the top of every script body, so its log array,
            // esperar and registrar share scope with the task code, and log is what each script
            // returns. Text is compared after normalizar, which collapses whitespace, lowercases
            // and strips accents, so "Peças" matches "pecas". Clicks first run the element's
            // ng-click through its Angular scope, and fall back to a dispatched pointer-and-mouse
            // sequence. A page move counts as done once the first five row texts or the active
            // page number change. Sheet parsing prefers labelled numbers: "Fls. 10 a 15" gives 15
            // for the highest sheet and 10 for the lowest.
            return @"  const log = [];
  const esperar = ms => new Promise(resolve => setTimeout(resolve, ms));
  const registrar = (msg, detalhe) => log.push(detalhe ? `${msg}: ${detalhe}` : msg);

  function limparTexto(texto) {
    return String(texto || '')
      .replace(/\u00a0/g, ' ')
      .replace(/\s+/g, ' ')
      .trim();
  }

  function normalizar(texto) {
    return limparTexto(texto)
      .toLowerCase()
      .normalize('NFD')
      .replace(/[\u0300-\u036f]/g, '');
  }

  function elementoVisivel(el) {
    if (!el) return false;
    const rect = el.getBoundingClientRect();
    return (
      rect.width > 0 &&
      rect.height > 0 &&
      rect.bottom >= 0 &&
      rect.right >= 0 &&
      rect.top <= window.innerHeight &&
      rect.left <= window.innerWidth
    );
  }

  function elementoDesabilitado(el) {
    const li = el?.closest?.('li');
    return !el ||
      el.disabled ||
      el.getAttribute('disabled') !== null ||
      el.classList.contains('disabled') ||
      li?.classList.contains('disabled');
  }

  function cliqueUnico(el) {
    if (!el) return false;

    el.scrollIntoView({
      block: 'center',
      inline: 'nearest'
    });

    el.focus?.();

    const rect = el.getBoundingClientRect();
    const x = rect.left + rect.width / 2;
    const y = rect.top + rect.height / 2;
    const optsMouse = {
      bubbles: true,
      cancelable: true,
      composed: true,
      view: window,
      clientX: x,
      clientY: y,
      button: 0,
      buttons: 1
    };
    const optsPointer = {
      ...optsMouse,
      pointerId: 1,
      pointerType: 'mouse',
      isPrimary: true
    };

    el.dispatchEvent(new PointerEvent('pointerover', optsPointer));
    el.dispatchEvent(new MouseEvent('mouseover', optsMouse));
    el.dispatchEvent(new PointerEvent('pointermove', optsPointer));
    el.dispatchEvent(new MouseEvent('mousemove', optsMouse));
    el.dispatchEvent(new PointerEvent('pointerdown', optsPointer));
    el.dispatchEvent(new MouseEvent('mousedown', optsMouse));
    el.dispatchEvent(new PointerEvent('pointerup', optsPointer));
    el.dispatchEvent(new MouseEvent('mouseup', optsMouse));
    el.dispatchEvent(new MouseEvent('click', optsMouse));
    return true;
  }

  function clickAngular(el) {
    if (!el || !window.angular) return false;

    try {
      const ngEl = angular.element(el);
      const scope = ngEl.scope() || ngEl.isolateScope();
      const ngClick = el.getAttribute('ng-click') || el.getAttribute('data-ng-click');
      if (!scope || !ngClick) return false;

      const aplicar = () => scope.$eval(ngClick);
      if (scope.$root && scope.$root.$$phase) aplicar();
      else scope.$apply(aplicar);
      return true;
    } catch (e) {
      console.warn('[ePol] clickAngular falhou:', e);
      return false;
    }
  }

  function obterEscoposAngular(el) {
    if (!el || !window.angular) return [];

    const candidatos = [];
    const incluir = alvo => {
      if (!alvo) return;
      try {
        const ngEl = angular.element(alvo);
        const scope = ngEl.scope && ngEl.scope();
        const isolateScope = ngEl.isolateScope && ngEl.isolateScope();
        if (scope && !candidatos.includes(scope)) candidatos.push(scope);
        if (isolateScope && !candidatos.includes(isolateScope)) candidatos.push(isolateScope);
      } catch {}
    };

    incluir(el);
    incluir(el.closest('ul.pagination, ul[uib-pagination], ul[pagination], pagination, .pagination'));
    incluir(document.querySelector('ul.pagination, ul[uib-pagination], ul[pagination], pagination, .pagination'));
    return candidatos;
  }

  function aplicarAngular(scope, fn) {
    if (!scope) return false;

    try {
      if (scope.$root && scope.$root.$$phase) fn();
      else scope.$apply(fn);
      return true;
    } catch {
      return false;
    }
  }

  function obterPaginaAtual() {
    const ativos = [...document.querySelectorAll('.pagination li.active a, .pagination li.active span, .pagination li.active button, li.active a, li.active span, li.active button')]
      .map(a => limparTexto(a.innerText))
      .filter(t => /^\d+$/.test(t))
      .map(Number);
    return ativos.length ? ativos[ativos.length - 1] : null;
  }

  function maiorPaginaNumericaNaPaginacao() {
    const numeros = [...document.querySelectorAll('.pagination a, .pagination button, .pagination span, ul[uib-pagination] a, ul[uib-pagination] button, ul[uib-pagination] span')]
      .map(el => limparTexto(el.innerText || el.textContent || ''))
      .filter(texto => /^\d+$/.test(texto))
      .map(Number);
    return numeros.length ? Math.max(...numeros) : null;
  }

  function executarPaginacaoAngularDireta(botao) {
    if (!botao || !window.angular) return false;

    const ngClick = botao.getAttribute('ng-click') || botao.getAttribute('data-ng-click') || '';
    if (!ngClick.includes('selectPage')) return false;

    const paginaAtual = obterPaginaAtual() || 1;
    const matchNumero = ngClick.match(/selectPage\((\d+)\)/);
    const escopos = obterEscoposAngular(botao);

    for (const scope of escopos) {
      let paginaAlvo = null;
      if (matchNumero) paginaAlvo = Number(matchNumero[1]);
      else if (ngClick.includes('totalPages')) paginaAlvo = Number(scope.totalPages || scope.$parent?.totalPages || maiorPaginaNumericaNaPaginacao() || 0);
      else if (ngClick.includes('page + 1')) paginaAlvo = Number(scope.page || scope.paginaAtual || scope.$parent?.paginaAtual || paginaAtual) + 1;
      else if (ngClick.includes('page - 1')) paginaAlvo = Number(scope.page || scope.paginaAtual || scope.$parent?.paginaAtual || paginaAtual) - 1;

      if (paginaAlvo && typeof scope.selectPage === 'function' && aplicarAngular(scope, () => scope.selectPage(paginaAlvo))) return true;
      if (ngClick && aplicarAngular(scope, () => scope.$eval(ngClick))) return true;
    }

    return false;
  }

  async function esperarCondicao(fn, timeout = 30000, intervalo = 300) {
    const inicio = Date.now();
    while (Date.now() - inicio < timeout) {
      const resultado = fn();
      if (resultado) return resultado;
      await esperar(intervalo);
    }
    return null;
  }

  async function esperarAngularQuieto(timeout = 4000) {
    const inicio = Date.now();
    while (Date.now() - inicio < timeout) {
      try {
        if (!window.angular) {
          await esperar(300);
          return true;
        }

        const body = angular.element(document.body);
        const injector = body.injector && body.injector();
        if (!injector) {
          await esperar(300);
          return true;
        }

        const $http = injector.get('$http');
        if (!$http || !$http.pendingRequests || $http.pendingRequests.length === 0) {
          await esperar(300);
          return true;
        }

        const pendentes = $http.pendingRequests.filter(req => {
            const url = (req.url || '').toLowerCase();
            return !url.includes('notificacoes') && 
                   !url.includes('mensagens') && 
                   !url.includes('socket') && 
                   !url.includes('polling') &&
                   !url.includes('tarefa/resumo');
        });

        if (pendentes.length === 0) {
          await esperar(300);
          return true;
        }
      } catch {
        await esperar(300);
        return true;
      }

      await esperar(400);
    }
    return false;
  }

  function textoElementoCompleto(el) {
    return [
      el?.innerText || '',
      el?.textContent || '',
      el?.getAttribute?.('title') || '',
      el?.getAttribute?.('aria-label') || '',
      el?.getAttribute?.('href') || '',
      el?.getAttribute?.('ui-sref') || '',
      el?.getAttribute?.('ng-click') || '',
      el?.getAttribute?.('data-ng-click') || '',
      el?.id || '',
      el?.className || ''
    ].join(' ');
  }

  function obterLinhasPecas() {
    return [
      ...document.querySelectorAll('tr[id^=""linha-peca-s-""], tr[id^=""linha-pecas-""], table tbody tr')
    ].filter(tr => {
      const texto = limparTexto(tr.innerText);
      if (!texto || normalizar(texto).includes('tipo da peca nome da peca')) return false;

      if (/^linha-peca/i.test(tr.id || '')) return true;

      const tabela = tr.closest('table');
      const cabecalho = normalizar([...(tabela?.querySelectorAll?.('thead th, thead td, tr th') || [])]
        .map(th => th.innerText || th.textContent || '')
        .join(' '));
      const textoTabela = normalizar((tabela?.innerText || '').slice(0, 3000));

      return (
        (
          cabecalho.includes('folha') ||
          cabecalho.includes('fls')
        ) &&
        (
          cabecalho.includes('peca') ||
          cabecalho.includes('nome') ||
          cabecalho.includes('estado') ||
          textoTabela.includes('nome da peca') ||
          textoTabela.includes('tipo da peca')
        )
      );
    });
  }

  function obterAssinaturaTabela() {
    return obterLinhasPecas()
      .slice(0, 5)
      .map(tr => limparTexto(tr.innerText))
      .join(' || ');
  }

  async function abrirListaPecasSePossivel() {
    const jaNaAbaPecas = () => {
      const textoPagina = normalizar(document.body?.innerText || '');
      return obterLinhasPecas().length > 0 ||
        document.querySelector('#adicionar-peca-caso') ||
        document.querySelector('tr[id^=""linha-peca-s-""], tr[id^=""linha-pecas-""]') ||
        textoPagina.includes('download de pecas') ||
        textoPagina.includes('download de peças');
    };

    if (jaNaAbaPecas()) {
      return true;
    }

    const inicio = Date.now();
    const timeout = 15000;
    while (Date.now() - inicio < timeout) {
      if (jaNaAbaPecas()) {
        registrar('Confirmado: aba Peças carregada e ativa.');
        return true;
      }

      const linkPecas = [...document.querySelectorAll('a, button, [role=""button""], li, span')]
        .map(el => ({
          el,
          texto: normalizar(textoElementoCompleto(el)),
          visivel: elementoVisivel(el)
        }))
        .find(x =>
          x.visivel &&
          (
            x.texto === 'pecas' ||
            x.texto === 'peças' ||
            x.texto.includes('pecas do caso') ||
            x.texto.includes('peças do caso') ||
            x.texto.includes('documentos') ||
            x.texto.includes('lista de pecas') ||
            x.texto.includes('peca-caso') ||
            x.texto.includes('pecas')
          )
        )?.el;

      if (linkPecas) {
        registrar('Encontrou link para lista de peças. Clicando...');
        
        const parentAnchor = linkPecas.closest('a, button, li');
        
        if (!clickAngular(linkPecas)) {
          cliqueUnico(linkPecas);
        }
        
        if (parentAnchor && parentAnchor !== linkPecas) {
          if (!clickAngular(parentAnchor)) {
            cliqueUnico(parentAnchor);
          }
        }
        
        await esperar(1500);
        await esperarAngularQuieto(2000);
        
        if (jaNaAbaPecas()) {
          registrar('Sucesso ao abrir aba Peças.');
          return true;
        }
      }
      await esperar(500);
    }

    registrar('Timeout abrindo lista de peças.');
    return false;
  }

  function extrairNumeroFolhaDeTexto(texto, aceitarNumeroPuro = false) {
    const txt = limparTexto(texto);
    if (!txt) return null;

    const rotulados = [...txt.matchAll(/\b(?:fls?\.?|folhas?)\s*:?\s*(\d{1,6})(?:\s*(?:a|-|ate|até)\s*(\d{1,6}))?/gi)]
      .flatMap(match => [match[1], match[2]].filter(Boolean).map(Number))
      .filter(Number.isFinite);
    if (rotulados.length) return Math.max(...rotulados);

    const intervalo = txt.match(/^(\d{1,6})\s*(?:a|-|ate|até)\s*(\d{1,6})$/i);
    if (intervalo) return Math.max(Number(intervalo[1]), Number(intervalo[2]));

    if (aceitarNumeroPuro && /^\d{1,6}$/.test(txt)) return Number(txt);
    return null;
  }

  function extrairFolhaMinimaDeTexto(texto, aceitarNumeroPuro = false) {
    const txt = limparTexto(texto);
    if (!txt) return null;

    const rotulados = [...txt.matchAll(/\b(?:fls?\.?|folhas?)\s*:?\s*(\d{1,6})(?:\s*(?:a|-|ate|até)\s*(\d{1,6}))?/gi)]
      .flatMap(match => [match[1], match[2]].filter(Boolean).map(Number))
      .filter(Number.isFinite);
    if (rotulados.length) return Math.min(...rotulados);

    const intervalo = txt.match(/^(\d{1,6})\s*(?:a|-|ate|até)\s*(\d{1,6})$/i);
    if (intervalo) return Math.min(Number(intervalo[1]), Number(intervalo[2]));

    if (aceitarNumeroPuro && /^\d{1,6}$/.test(txt)) return Number(txt);
    return null;
  }

  function obterIndiceColunaFolha(tr) {
    const tabela = tr.closest('table');
    if (!tabela) return -1;

    const linhasCabecalho = [
      ...tabela.querySelectorAll('thead tr'),
      ...tabela.querySelectorAll('tr')
    ];

    for (const linha of linhasCabecalho) {
      const celulas = [...linha.querySelectorAll('th, td')];
      if (!celulas.length) continue;

      const indice = celulas.findIndex(celula => {
        const texto = normalizar(celula.innerText || celula.textContent || '');
        return texto === 'folha' || texto === 'fls' || texto.includes('folha') || texto.includes('fls.');
      });

      if (indice >= 0) return indice;
    }

    return -1;
  }

  function extrairFolhaDeObjetoAngular(obj, profundidade = 0, visitados = new Set()) {
    if (!obj || profundidade > 4) return null;
    if (visitados.has(obj)) return null;
    if (typeof obj === 'object') visitados.add(obj);

    const valores = [];
    const adicionar = valor => {
      if (typeof valor === 'number' && Number.isFinite(valor)) {
        valores.push(Math.trunc(valor));
        return;
      }

      if (typeof valor === 'string') {
        const folha = extrairNumeroFolhaDeTexto(valor, true);
        if (Number.isFinite(folha)) valores.push(folha);
      }
    };

    try {
      for (const [chave, valor] of Object.entries(obj)) {
        const chaveNormalizada = normalizar(chave);
        const chaveFolha = chaveNormalizada.includes('folha') || chaveNormalizada === 'fls' || chaveNormalizada.includes('fls');

        if (chaveFolha) {
          if (Array.isArray(valor)) valor.forEach(adicionar);
          else adicionar(valor);
        }

        if (valor && typeof valor === 'object' && profundidade < 3) {
          const folha = extrairFolhaDeObjetoAngular(valor, profundidade + 1, visitados);
          if (Number.isFinite(folha)) valores.push(folha);
        }
      }
    } catch {}

    return valores.length ? Math.max(...valores.filter(Number.isFinite)) : null;
  }

  function extrairFolhaAngularDaLinha(tr) {
    if (!window.angular) return null;

    const escopos = [];
    const incluir = el => {
      if (!el) return;
      try {
        const ngEl = angular.element(el);
        const scope = ngEl.scope && ngEl.scope();
        const isolateScope = ngEl.isolateScope && ngEl.isolateScope();
        if (scope && !escopos.includes(scope)) escopos.push(scope);
        if (isolateScope && !escopos.includes(isolateScope)) escopos.push(isolateScope);
      } catch {}
    };

    incluir(tr);
    tr.querySelectorAll('[ng-repeat], [data-ng-repeat], input, button, a').forEach(incluir);

    for (const scope of escopos) {
      const candidatos = [
        scope.peca,
        scope.item,
        scope.row,
        scope.documento,
        scope.$parent?.peca,
        scope.$parent?.item,
        scope.$parent?.documento
      ].filter(Boolean);

      for (const candidato of candidatos) {
        const folha = extrairFolhaDeObjetoAngular(candidato);
        if (Number.isFinite(folha)) return folha;
      }
    }

    return null;
  }

  function extrairFolhaDaLinha(tr) {
    const tds = [...tr.querySelectorAll('td')];

    const indiceFolha = obterIndiceColunaFolha(tr);
    if (indiceFolha >= 0 && tds[indiceFolha]) {
      const folha = extrairNumeroFolhaDeTexto(tds[indiceFolha].innerText, true);
      if (Number.isFinite(folha)) return folha;
    }

    for (const td of tds) {
      const attrs = [
        td.getAttribute('ng-show'),
        td.getAttribute('data-ng-show'),
        td.getAttribute('ng-if'),
        td.getAttribute('data-ng-if'),
        td.getAttribute('class')
      ].filter(Boolean).join(' ');

      if (normalizar(attrs).includes('folha')) {
        const folha = extrairNumeroFolhaDeTexto(td.innerText, true);
        if (Number.isFinite(folha)) return folha;
      }
    }

    return null;
  }

  function extrairFolhaMinimaDaLinha(tr) {
    const tds = [...tr.querySelectorAll('td')];

    const indiceFolha = obterIndiceColunaFolha(tr);
    if (indiceFolha >= 0 && tds[indiceFolha]) {
      const folha = extrairFolhaMinimaDeTexto(tds[indiceFolha].innerText, true);
      if (Number.isFinite(folha)) return folha;
    }

    for (const td of tds) {
      const attrs = [
        td.getAttribute('ng-show'),
        td.getAttribute('data-ng-show'),
        td.getAttribute('ng-if'),
        td.getAttribute('data-ng-if'),
        td.getAttribute('class')
      ].filter(Boolean).join(' ');

      if (normalizar(attrs).includes('folha')) {
        const folha = extrairFolhaMinimaDeTexto(td.innerText, true);
        if (Number.isFinite(folha)) return folha;
      }
    }

    return null;
  }

  function linhaEhCertidaoMovimentacao(tr) {
    const texto = normalizar(tr?.innerText || '');
    return texto.includes('certidao') && (texto.includes('movimentacao') || texto.includes('remessa'));
  }

  function obterCandidatosPaginacao() {
    const containers = [
      ...document.querySelectorAll('.pagination, ul[uib-pagination], ul[pagination], pagination, [data-pagination], [ng-repeat*=""page""], [data-ng-repeat*=""page""]')
    ];

    const elementos = new Set();
    const incluir = el => {
      if (!el) return;
      if (el.matches?.('a, button, span')) elementos.add(el);
      el.querySelectorAll?.('a, button, span')?.forEach(child => elementos.add(child));
    };

    containers.forEach(incluir);
    document.querySelectorAll('a, button, span').forEach(el => {
      const ngClick = el.getAttribute('ng-click') || el.getAttribute('data-ng-click') || '';
      const texto = normalizar(el.innerText || el.textContent || el.getAttribute('title') || el.getAttribute('aria-label') || '');
      if (
        String(ngClick).includes('selectPage') ||
        String(ngClick).includes('totalPages') ||
        /^\d+$/.test(texto) ||
        texto.includes('anterior') ||
        texto.includes('primeiro') ||
        texto.includes('proximo') ||
        texto.includes('proxima') ||
        texto.includes('seguinte') ||
        texto === '<<' ||
        texto === '<' ||
        texto === '>' ||
        texto === '>>' ||
        texto.includes('»') ||
        texto.includes('last') ||
        texto.includes('fim') ||
        texto.includes('ultimo')
      ) {
        elementos.add(el);
      }
    });

    return [...elementos].map(el => {
      const texto = normalizar(el.innerText || el.textContent || el.getAttribute('title') || el.getAttribute('aria-label') || '');
      const ngClick = el.getAttribute('ng-click') || el.getAttribute('data-ng-click') || '';
      const li = el.closest('li');
      return {
        el,
        texto,
        ngClick,
        numero: /^\d+$/.test(texto) ? Number(texto) : null,
        disabled: elementoDesabilitado(el) || li?.classList.contains('disabled'),
        renderizado: !!(el.offsetWidth || el.offsetHeight || el.getClientRects().length),
        visivel: elementoVisivel(el)
      };
    }).filter(c => c.renderizado || String(c.ngClick).includes('selectPage') || String(c.ngClick).includes('totalPages'));
  }

  function encontrarBotaoAnteriorPecas() {
    const paginaAtual = obterPaginaAtual();
    const candidatos = obterCandidatosPaginacao();
    const achado = candidatos.find(c => !c.disabled && (
      c.texto === 'anterior' ||
      c.texto.includes('anterior') ||
      c.texto === '<' ||
      String(c.ngClick).includes('selectPage(page - 1)') ||
      String(c.ngClick).includes('page - 1')
    ));
    if (achado) return achado.el;

    const paginasNumericas = candidatos
      .filter(c => !c.disabled && c.numero && c.numero < (paginaAtual || 999999))
      .sort((a, b) => b.numero - a.numero);
    return paginasNumericas[0]?.el || null;
  }

  function encontrarBotaoProximoPecas() {
    const paginaAtual = obterPaginaAtual();
    const candidatos = obterCandidatosPaginacao();
    const achado = candidatos.find(c => !c.disabled && (
      c.texto === 'proximo' ||
      c.texto === 'proxima' ||
      c.texto.includes('proximo') ||
      c.texto.includes('proxima') ||
      c.texto.includes('seguinte') ||
      c.texto === '>' ||
      String(c.ngClick).includes('selectPage(page + 1)') ||
      String(c.ngClick).includes('page + 1')
    ));
    if (achado) return achado.el;

    const paginasNumericas = candidatos
      .filter(c => !c.disabled && c.numero && c.numero > (paginaAtual || 1))
      .sort((a, b) => a.numero - b.numero);
    return paginasNumericas[0]?.el || null;
  }

  function encontrarBotaoPaginaNumerica(numeroPagina) {
    if (!Number.isFinite(numeroPagina)) return null;

    const candidatos = obterCandidatosPaginacao()
      .filter(c => !c.disabled && c.numero === numeroPagina)
      .sort((a, b) => Number(b.visivel) - Number(a.visivel));

    return candidatos[0]?.el || null;
  }

  async function clicarPaginacaoEEsperar(botao, nome, timeout = 8000) {
    if (!botao || elementoDesabilitado(botao)) return false;

    const assinaturaAntes = obterAssinaturaTabela();
    const paginaAntes = obterPaginaAtual();
    registrar('Clicando paginação', nome);

    const angularDiretoOk = executarPaginacaoAngularDireta(botao);
    const angularOk = angularDiretoOk || clickAngular(botao);
    if (!angularOk) cliqueUnico(botao);

    await esperar(200);
    const mudou = await esperarCondicao(() => {
      const assinaturaDepois = obterAssinaturaTabela();
      const paginaDepois = obterPaginaAtual();
      return (assinaturaDepois && assinaturaDepois !== assinaturaAntes) ||
        (paginaDepois && paginaDepois !== paginaAntes);
    }, timeout, 250);

    await esperarAngularQuieto(3000);
    await esperar(250);
    return !!mudou;
  }

  async function irParaPrimeiraPagina() {
    let movimentos = 0;
    while (movimentos < 50) {
      const pagina = obterPaginaAtual();
      if (pagina === 1) return true;

      const anterior = encontrarBotaoAnteriorPecas();
      if (!anterior) return pagina === 1 || movimentos > 0;

      const mudou = await clicarPaginacaoEEsperar(anterior, 'Anterior');
      if (!mudou) return pagina === 1 || movimentos > 0;
      movimentos++;
    }
    return true;
  }

  async function irParaPagina(numeroPagina) {
    if (!Number.isFinite(numeroPagina) || numeroPagina < 1) return false;

    let movimentos = 0;
    while (movimentos < 100) {
      const paginaAtual = obterPaginaAtual();
      if (paginaAtual === numeroPagina) return true;

      const botaoDireto = encontrarBotaoPaginaNumerica(numeroPagina);
      if (botaoDireto) {
        const mudou = await clicarPaginacaoEEsperar(botaoDireto, `Pagina ${numeroPagina}`);
        if (mudou) {
          movimentos++;
          continue;
        }
      }

      let botao = null;
      let nome = '';
      if (Number.isFinite(paginaAtual) && numeroPagina < paginaAtual) {
        botao = encontrarBotaoAnteriorPecas();
        nome = 'Anterior';
      } else if (Number.isFinite(paginaAtual) && numeroPagina > paginaAtual) {
        botao = encontrarBotaoProximoPecas();
        nome = 'Proximo';
      } else {
        botao = encontrarBotaoProximoPecas() || encontrarBotaoAnteriorPecas();
        nome = 'Pagina';
      }

      if (!botao) return false;

      const mudou = await clicarPaginacaoEEsperar(botao, nome);
      if (!mudou) return obterPaginaAtual() === numeroPagina;
      movimentos++;
    }

    return obterPaginaAtual() === numeroPagina;
  }";
        }

        // ===================================================================
        // CalcularMaiorFolhaScript
        // ===================================================================

        private static string BuildCalcularMaiorFolhaScript(string configJson)
        {
            // After the waits and the rewind, the scan reads each page and keeps rows whose
            // highest sheet is at least folhaMinima. It pages forward until there is no enabled
            // Next control, a click changes nothing, a page-number plus first-rows key repeats, or
            // 100 pages are read. Row order is page count × 1000 + row index, which breaks ties
            // for the last piece. Ok is MaiorFolha > 0. The scan also collects up to 20 sample row
            // texts, taken from the first eight rows of each page, for diagnosis. An exception
            // returns Ok=false with its message and the log so far.
            return $@"(async function calcularMaiorFolhaEpol(config) {{
{CommonScript()}

  try {{
    const folhaMinima = Number(config.folhaMinima || 0);
    const apenasPrimeiraPagina = config.apenasPrimeiraPagina === true;
    await esperarAngularQuieto(3000);
    await abrirListaPecasSePossivel();
    await esperarCondicao(() => obterLinhasPecas().length > 0, 10000, 250);
    await irParaPrimeiraPagina();

    const pecas = [];
    let paginasVarridas = 0;
    const paginasVisitadas = new Set();
    const linhasDetectadas = [];

    while (paginasVarridas < 100) {{
      const paginaAtual = obterPaginaAtual() || (paginasVarridas + 1);
      const assinatura = obterAssinaturaTabela();
      const chave = `${{paginaAtual}}|${{assinatura}}`;
      if (paginasVisitadas.has(chave)) break;
      paginasVisitadas.add(chave);

      const linhas = obterLinhasPecas();
      paginasVarridas++;

      linhas.slice(0, 8).forEach(tr => {{
        const resumo = limparTexto(tr.innerText).slice(0, 220);
        if (resumo && linhasDetectadas.length < 20) linhasDetectadas.push(resumo);
      }});

      for (const [index, tr] of linhas.entries()) {{
        const textoLinha = limparTexto(tr.innerText).slice(0, 500);
        const ordemGlobal = paginasVarridas * 1000 + index;
        const certidaoMovimentacao = linhaEhCertidaoMovimentacao(tr);

        const folha = extrairFolhaDaLinha(tr);
        if (Number.isFinite(folha) && folha >= folhaMinima) {{
          pecas.push({{
            folha,
            pagina: paginaAtual,
            ordem: ordemGlobal,
            textoLinha,
            certidaoMovimentacao
          }});
        }}
      }}

      if (apenasPrimeiraPagina) break;

      const proximo = encontrarBotaoProximoPecas();
      if (!proximo) break;

      const mudou = await clicarPaginacaoEEsperar(proximo, 'Próximo');
      if (!mudou) break;
    }}

    // Retornar para a primeira página após a varredura, para que o download
    // subsequente comece no início e não na última página varrida.
    if (paginasVarridas > 1 && config.retornarPrimeiraPaginaAoFinal !== false) {{
      await irParaPrimeiraPagina();
    }}

    const folhasUnicas = [...new Set(pecas.map(p => p.folha))].sort((a, b) => a - b);
    const maiorFolha = folhasUnicas.length ? Math.max(...folhasUnicas) : 0;
    const ultimaPeca = pecas
      .slice()
      .sort((a, b) => (a.folha - b.folha) || (a.ordem - b.ordem))
      .at(-1) || null;

    return {{
      ok: maiorFolha > 0,
      maiorFolha,
      paginasVarridas,
      folhasEncontradas: folhasUnicas,
      ultimaPecaFolha: ultimaPeca?.folha || 0,
      ultimaPecaNome: ultimaPeca?.textoLinha || '',
      ultimaPecaEhCertidaoMovimentacao: !!ultimaPeca?.certidaoMovimentacao,
      linhasDetectadas,
      erro: maiorFolha > 0 ? '' : `Nenhuma folha válida encontrada. Linhas detectadas: ${{linhasDetectadas.length}}.`,
      log
    }};
  }} catch (erro) {{
    return {{
      ok: false,
      maiorFolha: 0,
      paginasVarridas: 0,
      folhasEncontradas: [],
      ultimaPecaFolha: 0,
      ultimaPecaNome: '',
      ultimaPecaEhCertidaoMovimentacao: false,
      linhasDetectadas: [],
      erro: erro?.message || String(erro),
      log
    }};
  }}
}})({configJson});";
        }

        // ===================================================================
        // CalcularFolhaInicialPrazoScript
        // ===================================================================

        private static string BuildCalcularFolhaInicialPrazoScript()
        {
            // Among first-page rows whose highest sheet is below the page's top sheet, the script
            // picks the one with the greatest sheet matching a rule. The rules are a deadline
            // manifestation type, a name such as "15 dias", a protocol receipt, or a movement or
            // remittance certificate; ties go to the later row. For example, sheets 130, 121
            // (protocol receipt) and 118 (15 dias) give reference 121 and start 122. The top sheet
            // itself is excluded, so a page whose readable rows all share one sheet yields
            // Ok=false.
            return @"(async function calcularFolhaInicialPrazoEpol() {
" + CommonScript() + @"

  function indiceColunaPorTermos(tr, termosObrigatorios) {
    const tabela = tr.closest('table');
    if (!tabela) return -1;

    const linhasCabecalho = [
      ...tabela.querySelectorAll('thead tr'),
      ...tabela.querySelectorAll('tr')
    ];

    for (const linha of linhasCabecalho) {
      const celulas = [...linha.querySelectorAll('th, td')];
      if (!celulas.length) continue;

      const indice = celulas.findIndex(celula => {
        const texto = normalizar(celula.innerText || celula.textContent || '');
        return termosObrigatorios.every(termo => texto.includes(termo));
      });

      if (indice >= 0) return indice;
    }

    return -1;
  }

  function extrairTextoColuna(tr, termosObrigatorios) {
    const tds = [...tr.querySelectorAll('td')];
    const indice = indiceColunaPorTermos(tr, termosObrigatorios);
    if (indice >= 0 && tds[indice]) return limparTexto(tds[indice].innerText || tds[indice].textContent || '');
    return '';
  }

  function indiceColunaNumeroProcesso(tr) {
    const tabela = tr.closest('table');
    if (!tabela) return -1;

    const linhasCabecalho = [
      ...tabela.querySelectorAll('thead tr'),
      ...tabela.querySelectorAll('tr')
    ];

    for (const linha of linhasCabecalho) {
      const celulas = [...linha.querySelectorAll('th, td')];
      if (!celulas.length) continue;

      const indice = celulas.findIndex(celula => {
        const texto = normalizar(celula.innerText || celula.textContent || '').replace(/[\u00ba\u00b0]/g, 'o');
        return texto.includes('processo') && (
          texto.includes('numero') ||
          texto.includes('no processo') ||
          texto.startsWith('n processo') ||
          texto.startsWith('n. processo') ||
          texto === 'processo'
        );
      });

      if (indice >= 0) return indice;
    }

    return -1;
  }

  function extrairNumeroProcessoColuna(tr) {
    const tds = [...tr.querySelectorAll('td')];
    const indice = indiceColunaNumeroProcesso(tr);
    if (indice >= 0 && tds[indice]) return limparTexto(tds[indice].innerText || tds[indice].textContent || '');
    return '';
  }

  function montarPeca(tr, index) {
    const tipoPeca = extrairTextoColuna(tr, ['tipo', 'peca']);
    const nomePeca = extrairTextoColuna(tr, ['nome', 'peca']);
    const numeroProcesso = extrairNumeroProcessoColuna(tr);
    const textoLinha = limparTexto(tr.innerText || tr.textContent || '');
    return {
      index,
      folhaMinima: extrairFolhaMinimaDaLinha(tr),
      folha: extrairFolhaDaLinha(tr),
      tipoPeca,
      nomePeca,
      numeroProcesso,
      tipoNormalizado: normalizar(tipoPeca),
      nomeNormalizado: normalizar(nomePeca),
      textoLinha
    };
  }

  function criterioMarcoRemessaPje(peca) {
    const texto = `${peca.tipoNormalizado} ${peca.nomeNormalizado}`;

    if (texto.includes('comprovante') && texto.includes('protocolo')) {
      return 'Comprovante de Protocolo';
    }

    if (texto.includes('certidao') && (texto.includes('movimentacao') || texto.includes('remessa'))) {
      return 'Certidao Movimentacao/Remessa';
    }

    return '';
  }

  function pecaTemNumeroProcessoPje(peca) {
    const numeroProcesso = limparTexto(peca.numeroProcesso || '');
    return numeroProcesso.length > 0 && /\d/.test(numeroProcesso);
  }

  function pecaEhManifestacao(peca) {
    return peca.tipoNormalizado.includes('manifestacao') || peca.nomeNormalizado.includes('manifestacao');
  }

  function pecaPareceIntegradaAoPje(peca) {
    return pecaTemNumeroProcessoPje(peca) || pecaEhManifestacao(peca);
  }

  function escolherPecaIntegradaAcimaDeMarco(pecas) {
    const candidatas = [];
    const pecasComFolha = pecas
      .filter(peca => Number.isFinite(peca.folhaMinima) && Number.isFinite(peca.folha))
      .sort((a, b) => (a.folhaMinima - b.folhaMinima) || (a.folha - b.folha) || (a.index - b.index));

    for (let i = 0; i < pecas.length; i++) {
      const pecaMarco = pecas[i];
      const marco = criterioMarcoRemessaPje(pecaMarco);
      if (!marco) continue;

      const folhaMarco = pecaMarco.folha;
      if (!Number.isFinite(folhaMarco)) continue;

      let proximaFolha = folhaMarco + 1;

      const primeiraPecaAcima = pecasComFolha.find(candidata =>
        candidata.index !== pecaMarco.index &&
        candidata.folhaMinima <= proximaFolha &&
        candidata.folha >= proximaFolha);

      if (!primeiraPecaAcima) continue;

      candidatas.push({
        ...pecaMarco,
        folhaInicial: proximaFolha,
        primeiraPecaAcima,
        criterio: `Primeira peca acima de ${marco}`
      });
    }

    const escolhida = candidatas
      .sort((a, b) => (b.folha - a.folha) || (b.index - a.index))[0] || null;

    if (!escolhida) return null;

    registrar('Fls inicial', `${escolhida.criterio}; marco na folha ${escolhida.folha}; primeira peca acima: ${escolhida.primeiraPecaAcima?.textoLinha?.slice(0, 160) || ''}.`);
    return {
      ok: true,
      folhaReferencia: escolhida.folha,
      folhaInicial: escolhida.folhaInicial,
      criterio: escolhida.criterio,
      tipoPeca: escolhida.tipoPeca,
      nomePeca: escolhida.nomePeca,
      erro: '',
      linhasDetectadas: pecas.slice(0, 20).map(peca => peca.textoLinha.slice(0, 220)),
      log
    };
  }

  function criterioDocumentoPrazo(peca) {
    if (peca.tipoNormalizado.includes('manifestacao de prazo deferida') ||
      (
        peca.tipoNormalizado.includes('manifestacao') &&
        (peca.tipoNormalizado.includes('prazo') || peca.tipoNormalizado.includes('dilacao'))
      )) {
      return 'Manifestacao de prazo';
    }

    const nomeOriginal = limparTexto(peca.nomePeca || '');
    const nomeNormalizado = peca.nomeNormalizado || '';
    const prazoEmDias = nomeOriginal.match(/\b\d{1,4}\s*dias?\b/i) || nomeNormalizado.match(/\b\d{1,4}\s*dias?\b/i);
    if (prazoEmDias) {
      return `Nome da peca: ${prazoEmDias[0]}`;
    }

    return '';
  }

  function criterioDelimitadorFolhaInicial(peca) {
    const criterioPrazo = criterioDocumentoPrazo(peca);
    if (criterioPrazo) return criterioPrazo;

    const marco = criterioMarcoRemessaPje(peca);
    if (marco) return marco;

    if (
      (peca.tipoNormalizado.includes('certidao') && peca.tipoNormalizado.includes('remessa')) ||
      (peca.nomeNormalizado.includes('certidao') && peca.nomeNormalizado.includes('remessa'))
    ) {
      return 'Certidao de remessa';
    }

    if (peca.tipoNormalizado.includes('comprovante de protocolo')) {
      return 'Comprovante de Protocolo';
    }

    return '';
  }

  function escolherDelimitadorFolhaInicialMaisNovo(pecas) {
    const maiorFolhaAtual = Math.max(
      0,
      ...pecas
        .map(peca => peca.folha)
        .filter(Number.isFinite));

    const candidatas = pecas
      .map(peca => ({ ...peca, criterio: criterioDelimitadorFolhaInicial(peca) }))
      .filter(peca => Number.isFinite(peca.folha) && peca.folha < maiorFolhaAtual && peca.criterio)
      .sort((a, b) => (b.folha - a.folha) || (b.index - a.index));

    const escolhida = candidatas[0] || null;
    if (!escolhida) return null;

    registrar('Fls inicial', `${escolhida.criterio} mais recente; folha de referencia ${escolhida.folha}.`);
    return {
      ok: true,
      folhaReferencia: escolhida.folha,
      folhaInicial: escolhida.folha + 1,
      criterio: escolhida.criterio,
      tipoPeca: escolhida.tipoPeca,
      nomePeca: escolhida.nomePeca,
      erro: '',
      linhasDetectadas: pecas.slice(0, 20).map(peca => peca.textoLinha.slice(0, 220)),
      log
    };
  }

  function escolherDocumentoMaisNovo(pecas) {
    const maiorFolhaAtual = Math.max(
      0,
      ...pecas
        .map(peca => peca.folha)
        .filter(Number.isFinite));

    function criterioPeca(peca) {
      const criterioPrazo = criterioDocumentoPrazo(peca);
      if (criterioPrazo) return criterioPrazo;

      if (
        (peca.tipoNormalizado.includes('certidao') && peca.tipoNormalizado.includes('remessa')) ||
        (peca.nomeNormalizado.includes('certidao') && peca.nomeNormalizado.includes('remessa'))
      ) {
        return 'Certidao de remessa';
      }

      if (peca.tipoNormalizado.includes('comprovante de protocolo')) {
        return 'Comprovante de Protocolo';
      }

      return '';
    }

    const candidatas = pecas
      .map(peca => ({ ...peca, criterio: criterioPeca(peca) }))
      .filter(peca => Number.isFinite(peca.folha) && peca.folha < maiorFolhaAtual && peca.criterio)
      .sort((a, b) => (b.folha - a.folha) || (b.index - a.index));

    const escolhida = candidatas[0] || null;
    if (!escolhida) return null;

    return {
      ok: true,
      folhaReferencia: escolhida.folha,
      folhaInicial: escolhida.folha + 1,
      criterio: escolhida.criterio,
      tipoPeca: escolhida.tipoPeca,
      nomePeca: escolhida.nomePeca,
      erro: '',
      linhasDetectadas: pecas.slice(0, 20).map(peca => peca.textoLinha.slice(0, 220)),
      log
    };
  }

  try {
    await esperarAngularQuieto(3000);
    await abrirListaPecasSePossivel();
    await esperarCondicao(() => obterLinhasPecas().length > 0, 10000, 250);
    await irParaPrimeiraPagina();

    const pecas = obterLinhasPecas().map(montarPeca);

    const delimitadorMaisNovo = escolherDelimitadorFolhaInicialMaisNovo(pecas);
    if (delimitadorMaisNovo) return delimitadorMaisNovo;

    const documentoMaisNovo = escolherDocumentoMaisNovo(pecas);
    if (documentoMaisNovo) return documentoMaisNovo;

    return {
      ok: false,
      folhaInicial: 0,
      folhaReferencia: 0,
      criterio: '',
      tipoPeca: '',
      nomePeca: '',
      erro: 'Nenhuma pe\u00e7a de refer\u00eancia encontrada na primeira p\u00e1gina.',
      linhasDetectadas: pecas.slice(0, 20).map(peca => peca.textoLinha.slice(0, 220)),
      log
    };
  } catch (erro) {
    return {
      ok: false,
      folhaInicial: 0,
      folhaReferencia: 0,
      criterio: '',
      tipoPeca: '',
      nomePeca: '',
      erro: erro?.message || String(erro),
      linhasDetectadas: [],
      log
    };
  }
})();";
        }

        // ===================================================================
        // BaixarPecasPorIntervaloScript
        // ===================================================================

        private static string BuildBaixarPecasPorIntervaloScript(string configJson)
        {
            // After validating the range, the script opens the list and selects the bulk "Download
            // de Peças" action, through its dropdown if needed, then waits for checkboxes.
            // localizarPaginaInicial moves page by page until a page's lowest-to-highest span
            // holds folhaInicial. It tries Next first when the target is below that page's lowest
            // sheet, and gives up after 100 pages or when no move works. Rows that overlap the
            // range are ticked, trying the icon, the label, the checkbox and the Angular model in
            // turn. The script then clicks the main action button and, if arquivoUnico, the
            // "Arquivo único" button.
            return $@"(async function baixarPecasPorIntervaloEpol(config) {{
{CommonScript()}

  function encontrarCheckboxNaLinha(tr) {{
    return (
      tr.querySelector('input[type=""checkbox""][id^=""pecaSelecionada""]') ||
      tr.querySelector('input[type=""checkbox""][data-ng-click*=""onToggle""]') ||
      tr.querySelector('input[type=""checkbox""]')
    );
  }}

  function encontrarLabelCheckboxNaLinha(tr, input) {{
    if (input?.id) return tr.querySelector(`label[for=""${{CSS.escape(input.id)}}""]`);
    return tr.querySelector('label[for^=""pecaSelecionada""], .checkbox label, label');
  }}

  function getAngularInfo(checkbox) {{
    if (!window.angular) return null;
    try {{
      const ngEl = angular.element(checkbox);
      const scope = ngEl.scope() || ngEl.isolateScope();
      const ngModelCtrl = ngEl.controller('ngModel');
      return {{ ngEl, scope, ngModelCtrl }};
    }} catch {{
      return null;
    }}
  }}

  function marcarViaAngularCorreto(checkbox) {{
    const info = getAngularInfo(checkbox);
    if (!info || !info.scope) return false;

    const {{ scope, ngModelCtrl }} = info;
    const aplicar = () => {{
      try {{
        if (ngModelCtrl) {{
          ngModelCtrl.$setViewValue(true);
          ngModelCtrl.$render();
        }}
      }} catch {{}}

      try {{
        scope.$eval('peca.selecionada = true');
      }} catch {{}}

      checkbox.checked = true;
      checkbox.dispatchEvent(new Event('input', {{ bubbles: true }}));
      checkbox.dispatchEvent(new Event('change', {{ bubbles: true }}));

      try {{
        scope.$eval('onToggle(peca)');
      }} catch {{}}
    }};

    if (scope.$root && scope.$root.$$phase) aplicar();
    else scope.$apply(aplicar);
    return checkbox.checked;
  }}

  async function marcarCheckboxDaLinha(tr) {{
    const checkbox = encontrarCheckboxNaLinha(tr);
    if (!checkbox) throw new Error('A ação foi selecionada, mas o checkbox da peça não apareceu.');
    if (checkbox.disabled || checkbox.getAttribute('disabled') !== null) throw new Error('O checkbox da peça está desabilitado.');
    if (checkbox.checked) return true;

    const label = encontrarLabelCheckboxNaLinha(tr, checkbox);
    const span = label?.querySelector('span.fa-check') || null;

    if (span && !checkbox.checked) {{
      cliqueUnico(span);
      await esperar(250);
    }}

    if (label && !checkbox.checked) {{
      cliqueUnico(label);
      await esperar(250);
    }}

    if (!checkbox.checked) {{
      cliqueUnico(checkbox);
      await esperar(250);
    }}

    if (!checkbox.checked) {{
      marcarViaAngularCorreto(checkbox);
      await esperar(250);
    }}

    if (!checkbox.checked) throw new Error('Não consegui marcar o checkbox da peça.');
    return true;
  }}

  function encontrarBotaoPrincipalAcoesEmLote() {{
    return (
      document.querySelector('button[ng-click=""realizarAcao()""]') ||
      document.querySelector('button[data-ng-click=""realizarAcao()""]') ||
      [...document.querySelectorAll('button')].find(btn => {{
        const texto = normalizar(btn.innerText || '');
        const ngClick = btn.getAttribute('ng-click') || btn.getAttribute('data-ng-click') || '';
        return elementoVisivel(btn) && (
          texto === 'download de pecas' ||
          texto === 'download de peças' ||
          texto === 'acoes em lote' ||
          texto === 'ações em lote' ||
          ngClick.includes('realizarAcao')
        );
      }})
    );
  }}

  function encontrarDropdownAcoesEmLote() {{
    const btn = encontrarBotaoPrincipalAcoesEmLote();
    const grupo = btn?.closest('.btn-group') || btn?.parentElement;
    if (!grupo) return null;
    return (
      grupo.querySelector('button[dropdown-toggle]') ||
      grupo.querySelector('button.dropdown-toggle') ||
      [...grupo.querySelectorAll('button')].find(btn => String(btn.className || '').includes('dropdown-toggle'))
    );
  }}

  function encontrarItemDownloadPecasGlobal() {{
    const itens = [...document.querySelectorAll('a, li a, .dropdown-menu a')];
    const encontrados = itens.map((el, i) => ({{
      i,
      el,
      texto: limparTexto(el.innerText || el.textContent || ''),
      ngClick: el.getAttribute('ng-click') || el.getAttribute('data-ng-click') || '',
      visivel: elementoVisivel(el)
    }})).filter(x => {{
      const texto = normalizar(x.texto);
      const ngClickNorm = normalizar(x.ngClick);
      return texto.includes('download de pecas') ||
        texto.includes('download de peças') ||
        ngClickNorm.includes('download') ||
        ngClickNorm.includes('baixar');
    }});

    return encontrados.find(x => x.visivel)?.el || encontrados[0]?.el || null;
  }}

  function descreverTelaAtualDownload() {{
    const botoes = [...document.querySelectorAll('button, a')]
      .filter(elementoVisivel)
      .map(el => limparTexto(el.innerText || el.textContent || el.getAttribute('title') || el.getAttribute('aria-label') || ''))
      .filter(Boolean)
      .slice(0, 25);

    return `url=${{location.href}}; linhas=${{obterLinhasPecas().length}}; botoes=${{botoes.join(' | ')}}`;
  }}

  async function selecionarAcaoDownloadPecas() {{
    await esperarCondicao(() =>
      encontrarItemDownloadPecasGlobal() ||
      encontrarDropdownAcoesEmLote() ||
      encontrarBotaoPrincipalAcoesEmLote(), 12000, 250);

    const principal = encontrarBotaoPrincipalAcoesEmLote();
    const textoPrincipal = normalizar(principal?.innerText || '');
    if (textoPrincipal.includes('download de pecas')) {{
      registrar('Acao Download de Pecas ja estava selecionada.');
      return true;
    }}

    let item = encontrarItemDownloadPecasGlobal();
    if (!item) {{
      const dropdown = encontrarDropdownAcoesEmLote();
      if (!dropdown) throw new Error('Nao encontrei o dropdown de Acoes em lote. ' + descreverTelaAtualDownload());

      if (!clickAngular(dropdown)) cliqueUnico(dropdown);
      await esperar(400);
      item = await esperarCondicao(() => encontrarItemDownloadPecasGlobal(), 10000, 250);
    }}

    if (!item) throw new Error('Nao encontrei a opcao ""Download de Pecas"". ' + descreverTelaAtualDownload());
    if (!clickAngular(item)) cliqueUnico(item);
    await esperarAngularQuieto(2000);
    await esperar(700);
    return true;
  }}

  function encontrarBotaoArquivoUnico() {{
    return (
      document.querySelector('button[ng-click=""dowloadPecasController.downloadArquivos(true)""]') ||
      document.querySelector('button[data-ng-click=""dowloadPecasController.downloadArquivos(true)""]') ||
      [...document.querySelectorAll('button')].find(btn => {{
        const texto = normalizar(btn.innerText || '');
        const ngClick = btn.getAttribute('ng-click') || btn.getAttribute('data-ng-click') || '';
        return elementoVisivel(btn) && !btn.disabled && (
          texto === 'arquivo unico' ||
          texto === 'arquivo único' ||
          ngClick.includes('downloadArquivos(true)') ||
          ngClick.includes('dowloadPecasController.downloadArquivos(true)')
        );
      }})
    );
  }}

  async function clicarArquivoUnicoNoModal() {{
    const botaoArquivoUnico = await esperarCondicao(() => {{
      const btn = encontrarBotaoArquivoUnico();
      return btn && elementoVisivel(btn) && !btn.disabled ? btn : null;
    }}, 10000, 150);

    if (!botaoArquivoUnico) throw new Error('Não encontrei o botão ""Arquivo único"" no modal de download.');
    if (!clickAngular(botaoArquivoUnico)) cliqueUnico(botaoArquivoUnico);
    await esperar(250);
    await esperarAngularQuieto(800);
    return true;
  }}

  try {{
    const folhaInicial = Number(config.folhaInicial || 0);
    const folhaFinal = Number(config.folhaFinal || 0);
    const arquivoUnico = config.arquivoUnico !== false;

    if (!Number.isFinite(folhaInicial) || folhaInicial < 1) throw new Error('Folha inicial inválida.');
    if (!Number.isFinite(folhaFinal) || folhaFinal < folhaInicial) throw new Error('Folha final inválida.');

    await esperarAngularQuieto(3000);
    await abrirListaPecasSePossivel();
    await selecionarAcaoDownloadPecas();
    await esperarCondicao(() => document.querySelector('input[type=""checkbox""]'), 12000, 250);

    function resumoPaginaAtual(indiceSequencial) {{
      const paginaAtual = obterPaginaAtual() || (indiceSequencial + 1);
      const linhas = obterLinhasPecas()
        .map((tr, index) => {{
          const menor = extrairFolhaMinimaDaLinha(tr);
          const maior = extrairFolhaDaLinha(tr);
          return {{ tr, index, menor, maior }};
        }})
        .filter(x => Number.isFinite(x.menor) && Number.isFinite(x.maior));
      const menores = linhas.map(x => x.menor);
      const maiores = linhas.map(x => x.maior);
      const menorFolha = menores.length ? Math.min(...menores) : 0;
      const maiorFolha = maiores.length ? Math.max(...maiores) : 0;
      const folhas = linhas.map(x => x.maior);

      return {{
        pagina: paginaAtual,
        assinatura: obterAssinaturaTabela(),
        menorFolha,
        maiorFolha,
        totalLinhas: linhas.length,
        folhas
      }};
    }}

    function paginaContemFolha(pagina, folha) {{
      return pagina.totalLinhas > 0 &&
        pagina.menorFolha <= folha &&
        pagina.maiorFolha >= folha;
    }}

    function paginaIntersectaIntervalo(pagina) {{
      return pagina.totalLinhas > 0 &&
        pagina.maiorFolha >= folhaInicial &&
        pagina.menorFolha <= folhaFinal;
    }}

    function formatarResumoPagina(pagina) {{
      return `pagina ${{pagina.pagina}} (${{pagina.menorFolha}}-${{pagina.maiorFolha}})`;
    }}

    async function tentarMover(nome, botao) {{
      if (!botao) return false;
      return await clicarPaginacaoEEsperar(botao, nome);
    }}

    async function localizarPaginaInicial() {{
      const visitadas = new Set();

      while (visitadas.size < 100) {{
        const pagina = resumoPaginaAtual(visitadas.size);
        if (!pagina.totalLinhas) {{
          throw new Error('Nao consegui mapear folhas na pagina atual da lista de pecas.');
        }}

        const chave = `${{pagina.pagina}}|${{pagina.assinatura}}`;
        if (visitadas.has(chave)) break;
        visitadas.add(chave);

        registrar('Busca folha inicial', formatarResumoPagina(pagina));
        if (paginaContemFolha(pagina, folhaInicial)) {{
          registrar('Busca folha inicial', `Folha ${{folhaInicial}} localizada na ${{formatarResumoPagina(pagina)}}.`);
          return pagina;
        }}

        const direcoes = folhaInicial < pagina.menorFolha
          ? [
              ['Proximo', encontrarBotaoProximoPecas()],
              ['Anterior', encontrarBotaoAnteriorPecas()]
            ]
          : [
              ['Anterior', encontrarBotaoAnteriorPecas()],
              ['Proximo', encontrarBotaoProximoPecas()]
            ];

        let moveu = false;
        for (const [nome, botao] of direcoes) {{
          if (await tentarMover(nome, botao)) {{
            moveu = true;
            break;
          }}
        }}

        if (!moveu) break;
      }}

      throw new Error(`Nao encontrei a folha inicial ${{folhaInicial}} nas paginas acessiveis da lista de pecas.`);
    }}

    async function navegarParaFolhasMaiores(resumoAtual) {{
      const tentativas = [
        ['Anterior', encontrarBotaoAnteriorPecas()],
        ['Proximo', encontrarBotaoProximoPecas()]
      ];

      for (const [nome, botao] of tentativas) {{
        if (!botao) continue;

        const paginaAnterior = resumoAtual.pagina;
        const mudou = await clicarPaginacaoEEsperar(botao, nome);
        if (!mudou) continue;

        const novaPagina = resumoPaginaAtual(0);
        const avancouFolhas = novaPagina.maiorFolha > resumoAtual.maiorFolha ||
          novaPagina.menorFolha > resumoAtual.menorFolha;

        if (avancouFolhas || paginaIntersectaIntervalo(novaPagina)) {{
          return novaPagina;
        }}

        await irParaPagina(paginaAnterior);
      }}

      return null;
    }}

    const selecionadas = [];
    let maiorFolhaSelecionada = 0;
    let paginaAtualResumo = await localizarPaginaInicial();
    const visitadasSelecao = new Set();

    while (visitadasSelecao.size < 100) {{
      await esperarCondicao(() => obterLinhasPecas().length > 0, 10000, 250);

      paginaAtualResumo = resumoPaginaAtual(visitadasSelecao.size);
      const chaveSelecao = `${{paginaAtualResumo.pagina}}|${{paginaAtualResumo.assinatura}}`;
      if (visitadasSelecao.has(chaveSelecao)) break;
      visitadasSelecao.add(chaveSelecao);

      const paginaAtual = paginaAtualResumo.pagina;
      const linhas = obterLinhasPecas()
        .map((tr, index) => {{
          const menor = extrairFolhaMinimaDaLinha(tr);
          const maior = extrairFolhaDaLinha(tr);
          return {{ tr, index, menor, maior }};
        }})
        .filter(x => Number.isFinite(x.menor) && Number.isFinite(x.maior))
        .sort((a, b) => a.menor - b.menor);

      let totalPagina = 0;
      for (const item of linhas) {{
        if (item.menor > folhaFinal || item.maior < folhaInicial) continue;

        if (!item.tr.id) item.tr.id = `linha-peca-download-${{paginaAtual}}-${{item.index}}`;
        await marcarCheckboxDaLinha(item.tr);
        totalPagina++;
        maiorFolhaSelecionada = Math.max(maiorFolhaSelecionada, item.maior);
        selecionadas.push({{
          idLinha: item.tr.id,
          folha: item.maior,
          textoLinha: limparTexto(item.tr.innerText).slice(0, 500)
        }});
      }}

      registrar('Selecao', `Pagina ${{paginaAtual}}: ${{totalPagina}} peca(s) marcada(s).`);

      if (maiorFolhaSelecionada >= folhaFinal || paginaContemFolha(paginaAtualResumo, folhaFinal)) {{
        break;
      }}

      const proximaPagina = await navegarParaFolhasMaiores(paginaAtualResumo);
      if (!proximaPagina) {{
        break;
      }}
    }}

    if (!selecionadas.length) throw new Error(`Nenhuma peça encontrada no intervalo ${{folhaInicial}} a ${{folhaFinal}}.`);

    const executar = await esperarCondicao(() => encontrarBotaoPrincipalAcoesEmLote(), 10000, 250);
    if (!executar) throw new Error('Não encontrei o botão principal ""Download de Peças"" para executar.');

    if (!clickAngular(executar)) cliqueUnico(executar);
    if (arquivoUnico) await clicarArquivoUnicoNoModal();

    return {{
      ok: true,
      downloadExecutado: true,
      arquivoUnico,
      intervalo: {{
        folhaInicial,
        folhaFinal
      }},
      totalSelecionado: selecionadas.length,
      selecionadas,
      log
    }};
  }} catch (erro) {{
    return {{
      ok: false,
      downloadExecutado: false,
      arquivoUnico: config.arquivoUnico !== false,
      intervalo: {{
        folhaInicial: Number(config.folhaInicial || 0),
        folhaFinal: Number(config.folhaFinal || 0)
      }},
      totalSelecionado: 0,
      selecionadas: [],
      erro: erro?.message || String(erro),
      log
    }};
  }}
}})({configJson});";
        }

        // ===================================================================
        // FIELDS
        // ===================================================================

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
    }
}
