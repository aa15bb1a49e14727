/*
 * Collects overdue case rows and pending tasks from a web page by injecting JavaScript, then
 * cleans and classifies what the scripts send back. Each public method builds a script string and
 * runs it through the supplied executor, awaiting its promise. DeserializeWebView2Result then
 * turns the returned JSON text into an EpolVencidosResultado. The overdue path sorts and pages the
 * case grid, keeps rows due on or before today, and then drops two excluded types in C#. The task
 * path embeds rule keywords in its script, opens each candidate task's dialog to read the assigned
 * people and a case id, and labels each item with
 * EpolMovimentacaoRulesService.ClassificarAcaoTarefa. Both methods log progress and return a
 * failed result with an error text when the output is null, cannot be parsed, or the script run
 * raises an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SolvaLio.Models;
using SolvaLio.Services;

namespace SolvaLio.Services
{
    /// <summary>
    /// Keeps no state besides the logger. The scripts act on whatever page sits behind the executor
    /// passed to each call. They click headers, paginator buttons, tabs and dialogs, so the visible
    /// state of that page changes as a side effect of every call.
    /// </summary>
    public sealed class EpolProcedimentosVencidosService
    {
        /// <summary>
        /// Shared by both extraction methods for progress (Info), success counts (Success), soft
        /// failures (Warning) and caught exceptions (Error).
        /// </summary>
        private readonly Logger _logger;

        /// <summary>
        /// The logger is stored as given; every log call in the class goes through it, so it has to
        /// be usable before either extraction method runs.
        /// </summary>
        public EpolProcedimentosVencidosService(Logger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns the overdue rows the script found, minus rows typed "RDF" or "NC", with
        /// Quantidade recounted. It returns Ok = false and an Erro text when the payload is blank
        /// or unparsable, or when the executor call or the filtering throws.
        /// </summary>
        public async Task<EpolVencidosResultado> ObterProcedimentosVencidosAsync(
            IBrowserAutomationService executor,
            System.Threading.CancellationToken cancellationToken = default)
        {
            _logger.Info("Iniciando detecção de procedimentos vencidos no ePol.");

            // O script JavaScript que simula operações de clique e ordenação
            var script = BuildDetectarVencidosScript();

            // The executor call, the parsing and the filtering all sit inside this try, so an
            // exception from any of them becomes a failed result rather than propagating to the
            // caller.
            try
            {
                // A string javascript executada retorna uma Promise serializada em string JSON.
                var rawResult = await executor.ExecuteScriptAwaitingPromiseAsync(script);

                // The payload carries ok, erro, quantidade, a resultados list of "tipo numero -
                // vencimento" strings, and itens. In each item the case number is cut to its
                // "dddd.ddddddd" part, the case state is mapped onto three fixed labels when it
                // matches, caseId is taken from a row link, and numeroProcesso holds a
                // court-number match or is empty. The helper accepts the JSON either as plain
                // object text or wrapped once more as a JSON string literal.
                var resultado = DeserializeWebView2Result<EpolVencidosResultado>(rawResult);

                // A null result covers a blank payload, text that fails to parse, and the literal
                // JSON null; all three are reported with the same message.
                if (resultado == null)
                {
                    // Built by hand so the caller always receives an object with Ok = false and a
                    // reason, never null.
                    return new EpolVencidosResultado
                    {
                        Ok = false,
                        Erro = "Não foi possível interpretar o resultado da extração (retorno nulo)."
                    };
                }

                // Only a successful result is filtered and recounted. A failed one keeps the error
                // text it came with and is returned as is.
                if (resultado.Ok)
                {
                    // The script already kept only rows whose dd/mm/yyyy due date falls on or
                    // before today at local midnight, so a row due today counts as overdue and a
                    // row with no parsable date is left out. Here rows whose Tipo equals "RDF" or
                    // "NC", ignoring case, are also removed. The static string.Equals returns
                    // false for a null Tipo, so rows without a type stay in the list.
                    resultado.Itens = resultado.Itens
                        .Where(i => !string.Equals(i.Tipo, "RDF", StringComparison.OrdinalIgnoreCase) && 
                                    !string.Equals(i.Tipo, "NC", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // Recounted because the script's quantidade counts the list before the type
                    // filter. For example, 5 overdue rows with one typed "nc" leave Quantidade at
                    // 4.
                    resultado.Quantidade = resultado.Itens.Count;
                    // The logged number is the recounted Quantidade, so it matches what the caller
                    // receives in Itens.
                    _logger.Success($"Encontrados {resultado.Quantidade} procedimentos vencidos válidos para renovação.");
                }
                else
                {
                    // Erro is whatever the payload carried; it may be empty if the page reported a
                    // failure without a message.
                    _logger.Warning("Falha na extração de vencidos: " + resultado.Erro);
                }

                // On success, the same deserialized object is returned with Itens replaced and
                // Quantidade updated.
                return resultado;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the stack trace is not kept anywhere.
                _logger.Error("Erro ao executar extração de vencidos no ePol: " + ex.Message);
                // Mirrors the null-result branch but prefixes the exception message, so callers
                // can tell a parse miss from a thrown error by the Erro text.
                return new EpolVencidosResultado
                {
                    Ok = false,
                    Erro = "Exceção ao extrair: " + ex.Message
                };
            }
        }

        #region Helpers

        /// <summary>
        /// Turns the executor's raw string into T. The value may arrive as the JSON object text
        /// itself or as a JSON string literal that contains that text. The second case is unwrapped
        /// first. Every failure yields default, which is null for the reference result type used
        /// here.
        /// </summary>
        private static T? DeserializeWebView2Result<T>(string raw)
        {
            // Null, empty or whitespace-only input short-circuits, so the JSON reader never sees
            // an empty document.
            if (string.IsNullOrWhiteSpace(raw))
                return default;

            // Trimmed so that surrounding whitespace or line breaks do not hide the leading and
            // trailing quote checked below.
            var cleaned = raw.Trim();

            // Case-insensitive matching lets the script's camelCase keys such as "ok", "itens" and
            // "numeroEpol" bind to PascalCase C# properties.
            var opts = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Any deserialization error, from either pass, falls to the bare catch below instead
            // of reaching the caller.
            try
            {
                // A value that starts and ends with a double quote is treated as a JSON string
                // holding JSON. For example, "{\"ok\":true}" with its outer quotes first becomes
                // {"ok":true}, which the second pass then reads as an object.
                if (cleaned.StartsWith("\"") && cleaned.EndsWith("\""))
                {
                    // First pass: reads the quoted value as a plain string, which undoes escapes
                    // such as \" and \\.
                    var unescaped = JsonSerializer.Deserialize<string>(cleaned, opts);
                    // A quoted empty or blank string carries no object, so it is reported as
                    // default rather than parsed.
                    if (string.IsNullOrWhiteSpace(unescaped))
                        return default;

                    // Second pass: the unwrapped text is parsed into T with the same
                    // case-insensitive options.
                    return JsonSerializer.Deserialize<T>(unescaped!, opts);
                }

                // Unquoted input is expected to be the object text already and is parsed in a
                // single pass.
                return JsonSerializer.Deserialize<T>(cleaned, opts);
            }
            catch
            {
                // Parse failures are swallowed here. Callers see the same null as for blank input
                // and report it as an unreadable result.
                return default;
            }
        }

        /// <summary>
        /// Returns a self-invoking async script that resolves with JSON text. In the page it sorts
        /// the grid by clicking the due-date header unless a sort icon already shows, returns to
        /// page one, then reads each page. The range text, such as "11 - 20 de 57", sets how many
        /// rows to keep. Rows are elements that show a case number and have 6 to 12 visible cells.
        /// Duplicate case numbers keep the element closest to 8 cells and 70 px tall. Paging stops
        /// on the last page, when no next button is found, when the grid does not change within 20
        /// s, or when any row is due after today.
        /// </summary>
        private static string BuildDetectarVencidosScript()
        {
            // Script em JavaScript de controle e paginação para a tabela "Meus Casos" do ePol
            return @"(async function detectarVencidosEpol() {
  const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));

  const RE_CASO = /\b\d{4}\.\d{7}\s*-\s*DPF\/[A-Z]+\/[A-Z]{2}\b/i;
  const RE_CASO_GLOBAL = /\b\d{4}\.\d{7}\s*-\s*DPF\/[A-Z]+\/[A-Z]{2}\b/gi;

  const hoje = new Date();
  hoje.setHours(0, 0, 0, 0);

  function parseDataBR(dataBR) {
    const m = String(dataBR || """").match(/\b(\d{2})\/(\d{2})\/(\d{4})\b/);
    if (!m) return null;
    return new Date(Number(m[3]), Number(m[2]) - 1, Number(m[1]));
  }

  function normalizarTexto(txt) {
    return (txt || """")
      .replace(/\u00a0/g, "" "")
      .replace(/\s+/g, "" "")
      .trim();
  }

  function log(...args) {
    console.log(""[ePol/MeusCasos v4]"", ...args);
  }

  function visivel(el) {
    if (!el) return false;
    const style = getComputedStyle(el);
    if (
      style.display === ""none"" ||
      style.visibility === ""hidden"" ||
      style.opacity === ""0""
    ) {
      return false;
    }
    const rect = el.getBoundingClientRect();
    return rect.width > 20 && rect.height > 10;
  }

  async function aguardarAte(condicao, timeoutMs) {
    const start = Date.now();
    while (Date.now() - start < timeoutMs) {
      if (condicao()) return true;
      await sleep(150);
    }
    return false;
  }

  function obterInfoPagina() {
    const textoBody = normalizarTexto(document.body.innerText);
    const match = textoBody.match(/(\d+)\s*-\s*(\d+)\s*de\s*(\d+)/i);
    if (!match) return null;
    return {
      inicio: Number(match[1]),
      fim: Number(match[2]),
      total: Number(match[3])
    };
  }

  function contarCasosNoTexto(texto) {
    return (normalizarTexto(texto).match(RE_CASO_GLOBAL) || []).length;
  }

  function extrairNumeroCaso(texto) {
    const match = normalizarTexto(texto).match(RE_CASO);
    return match ? normalizarTexto(match[0]) : """";
  }

  function obterCelulasDaLinha(row) {
    let celulas = [];
    const seletoresCelulas = [
      ""td"",
      ""[role='cell']"",
      "".ui-table-cell"",
      "".p-datatable-cell"",
      "".datatable-body-cell""
    ].join("","");

    celulas = Array.from(row.querySelectorAll(seletoresCelulas))
      .filter(visivel)
      .map(el => normalizarTexto(el.innerText))
      .filter(Boolean);

    if (!celulas.length || celulas.length > 20) {
      celulas = Array.from(row.children || [])
        .filter(visivel)
        .map(el => normalizarTexto(el.innerText))
        .filter(Boolean);
    }
    return celulas;
  }

  function pareceLinhaDeCaso(el) {
    if (!visivel(el)) return false;
    const texto = normalizarTexto(el.innerText);
    if (!RE_CASO.test(texto)) return false;
    const qtdCasosNoTexto = contarCasosNoTexto(texto);
    if (qtdCasosNoTexto > 4) return false;
    if (
      texto.includes(""N.º do caso"") ||
      texto.includes(""Estado do caso"") ||
      texto.includes(""Prazo Interno"") ||
      texto.includes(""Codinome do caso"") ||
      texto.includes(""Meus Casos"") ||
      texto.includes(""Todos ("") ||
      texto.includes(""Recebidos ("") ||
      texto.includes(""Remetidos ("")
    ) {
      return false;
    }

    const rect = el.getBoundingClientRect();
    if (rect.width < 500) return false;
    if (rect.height < 25) return false;
    if (rect.height > 180) return false;

    const celulas = obterCelulasDaLinha(el);
    if (celulas.length < 6 || celulas.length > 12) return false;
    return true;
  }

  function extrairDadosDaLinha(row) {
    const texto = normalizarTexto(row.innerText);
    const numeroCasoRaw = extrairNumeroCaso(texto);
    const celulas = obterCelulasDaLinha(row);

    const obj = {
      tipo: """",
      numeroCaso: """",
      numeroEpol: """",
      estadoCaso: """",
      statusEpol: """",
      delegado: """",
      servidor: """",
      prazoInterno: """",
      vencimento: """",
      codinomeCaso: """",
      textoCompleto: texto,
      celulas
    };

    if (celulas.length >= 9) {
      obj.tipo = celulas[1] || """";
      obj.numeroCaso = celulas[2] || numeroCasoRaw;
      obj.estadoCaso = celulas[3] || """";
      obj.delegado = celulas[4] || """";
      obj.servidor = celulas[5] || """";
      obj.prazoInterno = celulas[6] || """";
      obj.vencimento = celulas[7] || """";
      obj.codinomeCaso = celulas[8] || """";
    } else if (celulas.length >= 8) {
      obj.tipo = celulas[0] || """";
      obj.numeroCaso = celulas[1] || numeroCasoRaw;
      obj.estadoCaso = celulas[2] || """";
      obj.delegado = celulas[3] || """";
      obj.servidor = celulas[4] || """";
      obj.prazoInterno = celulas[5] || """";
      obj.vencimento = celulas[6] || """";
      obj.codinomeCaso = celulas[7] || """";
    } else {
      obj.numeroCaso = numeroCasoRaw;
    }

    if (!RE_CASO.test(obj.numeroCaso)) {
      obj.numeroCaso = numeroCasoRaw;
    }

    // Normalizar número do caso (apenas os dígitos e ponto: 2026.0043134)
    const numMatch = obj.numeroCaso.match(/\b\d{4}\.\d{7}\b/);
    const numeroLimpo = numMatch ? numMatch[0] : obj.numeroCaso;

    obj.numeroCaso = numeroLimpo;
    obj.numeroEpol = numeroLimpo;

    // Normalizar Estado do Caso para o padrão legado esperado pelo WPF
    let estadoNorm = (obj.estadoCaso || """").trim().toLowerCase().replace(/\s+/g, ' ');
    if (estadoNorm === 'em cartório' || estadoNorm === 'em cartorio') {
      obj.estadoCaso = 'Em Cartório';
    } else if (estadoNorm === 'em cartório novo prazo' || estadoNorm === 'em cartorio novo prazo' || estadoNorm.includes('novo prazo')) {
      obj.estadoCaso = 'Em Cartório - Novo Prazo';
    } else if (estadoNorm === 'em cartório cota a cumprir' || estadoNorm === 'em cartorio cota a cumprir' || estadoNorm.includes('cota a cumprir')) {
      obj.estadoCaso = 'Em Cartório - Cota a Cumprir';
    }

    obj.statusEpol = obj.estadoCaso;

    // Extrair caseId e linkCompleto/epolUrl
    let caseId = """";
    const anchors = row.querySelectorAll(""a, [href], [onclick]"");
    for (const a of anchors) {
      const href = a.getAttribute(""href"") || """";
      const onclick = a.getAttribute(""onclick"") || """";
      const combinada = href + onclick;
      const idMatch = combinada.match(/\/(documento|caso|flagranteIpl|flagrante|inquerito)\/(\d+)/i);
      if (idMatch) {
        caseId = idMatch[2];
        break;
      }
    }
    if (!caseId) {
      const idMatch = row.outerHTML.match(/\/(documento|caso|flagranteIpl|flagrante|inquerito)\/(\d+)/i);
      if (idMatch) {
        caseId = idMatch[2];
      }
    }
    obj.caseId = caseId;
    obj.epolCaseId = caseId;
    obj.linkCompleto = caseId ? `https://epol.pf.gov.br/epol/app/caso/${caseId}/info` : """";
    obj.epolUrl = obj.linkCompleto;
    obj.origem = ""ePol"";

    // CNJ
    const cnjMatch = texto.match(/\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b/);
    obj.numeroProcesso = cnjMatch ? cnjMatch[0] : """";

    return obj;
  }

  function extrairCasosPaginaAtual() {
    const candidatos = Array.from(document.querySelectorAll(""tr, [role='row'], div, li""))
      .filter(pareceLinhaDeCaso)
      .map(el => {
        const rect = el.getBoundingClientRect();
        const celulas = obterCelulasDaLinha(el);
        const caso = extrairDadosDaLinha(el);
        const score =
          Math.abs(celulas.length - 8) * 100000 +
          Math.abs(rect.height - 70) * 1000 +
          rect.width * rect.height;
        return { el, caso, top: rect.top, score, celulas };
      })
      .filter(item => item.caso.numeroCaso && /\b\d{4}\.\d{7}\b/.test(item.caso.numeroCaso));

    const melhorPorCaso = new Map();
    for (const item of candidatos.sort((a, b) => a.score - b.score)) {
      const numero = item.caso.numeroCaso;
      if (!melhorPorCaso.has(numero)) {
        melhorPorCaso.set(numero, item);
      }
    }

    return Array.from(melhorPorCaso.values())
      .sort((a, b) => a.top - b.top)
      .map(item => item.caso);
  }

  function assinaturaGradeAtual() {
    const casos = extrairCasosPaginaAtual();
    return casos.map(c => c.numeroCaso).join(""|"");
  }

  function encontrarBotaoProximaPagina() {
    // Tenta primeiro o seletor específico do PrimeNG
    const pNext = document.querySelector("".p-paginator-next:not(.p-disabled)"");
    if (pNext) return pNext;

    const botoes = Array.from(document.querySelectorAll(""button, a, span""));
    const candidatos = botoes.filter(btn => {
      const txt = normalizarTexto(btn.innerText);
      const aria = normalizarTexto(btn.getAttribute(""aria-label""));
      const title = normalizarTexto(btn.getAttribute(""title""));
      const classes = String(btn.className || """");

      return (
        txt === "">"" ||
        txt === ""»"" ||
        txt.includes(""»"") ||
        aria.toLowerCase().includes(""próxima"") ||
        aria.toLowerCase().includes(""proxima"") ||
        aria.toLowerCase().includes(""next"") ||
        title.toLowerCase().includes(""próxima"") ||
        title.toLowerCase().includes(""proxima"") ||
        title.toLowerCase().includes(""next"") ||
        classes.toLowerCase().includes(""next"")
      );
    });

    const habilitados = candidatos.filter(btn => {
      const disabled =
        btn.disabled ||
        btn.getAttribute(""disabled"") !== null ||
        btn.classList.contains(""disabled"") ||
        btn.classList.contains(""p-disabled"") ||
        btn.getAttribute(""aria-disabled"") === ""true"";

      return !disabled;
    });

    const alvo = habilitados[0] || null;
    if (alvo) {
      const parentClickable = alvo.closest(""button, a"");
      if (parentClickable) return parentClickable;
    }
    return alvo;
  }

  function encontrarBotaoPrimeiraPagina() {
    // Tenta primeiro o seletor específico do PrimeNG
    const pFirst = document.querySelector("".p-paginator-first:not(.p-disabled)"");
    if (pFirst) return pFirst;

    const pPage1 = Array.from(document.querySelectorAll("".p-paginator-page:not(.p-disabled)""))
      .find(el => el.innerText.trim() === ""1"");
    if (pPage1) return pPage1;

    const botoes = Array.from(document.querySelectorAll(""button, a, span""));
    const candidatos = botoes.filter(btn => {
      const txt = normalizarTexto(btn.innerText);
      const aria = normalizarTexto(btn.getAttribute(""aria-label""));
      const title = normalizarTexto(btn.getAttribute(""title""));
      const classes = String(btn.className || """");

      return (
        txt === ""1"" ||
        txt === ""«"" ||
        txt.includes(""«"") ||
        aria.toLowerCase().includes(""primeira"") ||
        aria.toLowerCase().includes(""first"") ||
        title.toLowerCase().includes(""primeira"") ||
        title.toLowerCase().includes(""first"") ||
        classes.toLowerCase().includes(""first"")
      );
    });

    const habilitados = candidatos.filter(btn => {
      const disabled =
        btn.disabled ||
        btn.getAttribute(""disabled"") !== null ||
        btn.classList.contains(""disabled"") ||
        btn.classList.contains(""p-disabled"") ||
        btn.getAttribute(""aria-disabled"") === ""true"";

      return !disabled;
    });

    const alvo = habilitados[0] || null;
    if (alvo) {
      const parentClickable = alvo.closest(""button, a"");
      if (parentClickable) return parentClickable;
    }
    return alvo;
  }

  async function voltarParaPrimeiraPagina() {
    const info = obterInfoPagina();
    if (info && info.inicio === 1) {
      log(""Já está na primeira página."");
      return;
    }

    const botaoPrimeira = encontrarBotaoPrimeiraPagina();
    if (botaoPrimeira) {
      log(""Voltando para a primeira página..."");
      const assinaturaAntes = assinaturaGradeAtual();
      botaoPrimeira.click();
      await aguardarMudancaRealDaGrade(info, assinaturaAntes, 10000);
      await sleep(1000);
    }
  }

  async function ordenarMeusCasosPorVencimento() {
    const thVencimento = Array.from(document.querySelectorAll(""th""))
      .find(th => {
        const texto = normalizarTexto(th.innerText);
        return texto.toLowerCase().includes(""vencimento"");
      });

    if (!thVencimento) {
      log(""Cabeçalho Vencimento não encontrado."");
      return false;
    }

    if (
      thVencimento.querySelector("".pi-sort-amount-up-alt"") ||
      thVencimento.querySelector("".cor-azul-icone-sort"")
    ) {
      log(""Já está ordenado por Vencimento."");
      return true;
    }

    const assinaturaAntes = assinaturaGradeAtual();
    thVencimento.click();

    await aguardarAte(() => {
      const temIconeOrdenado = !!thVencimento.querySelector("".pi-sort-amount-up-alt"");
      const assinaturaDepois = assinaturaGradeAtual();
      return temIconeOrdenado || (assinaturaDepois && assinaturaDepois !== assinaturaAntes);
    }, 10000);

    return true;
  }

  async function aguardarMudancaRealDaGrade(infoAnterior, assinaturaAnterior, timeoutMs = 20000) {
    const start = Date.now();
    while (Date.now() - start < timeoutMs) {
      await sleep(500);
      const infoAtual = obterInfoPagina();
      const casosAtual = extrairCasosPaginaAtual();
      const assinaturaAtual = casosAtual.map(c => c.numeroCaso).join(""|"");

      const paginacaoMudou = !infoAnterior || !infoAtual || (infoAtual.inicio !== infoAnterior.inicio || infoAtual.fim !== infoAnterior.fim);
      const gradeMudou = assinaturaAtual && (assinaturaAtual !== assinaturaAnterior);

      if (paginacaoMudou && gradeMudou) {
        return true;
      }
    }
    return false;
  }

  async function extrairTodasAsPaginasMeusCasos() {
    const todos = [];
    let pagina = 1;
    await ordenarMeusCasosPorVencimento();
    await voltarParaPrimeiraPagina();

    while (true) {
      await sleep(1500);
      const info = obterInfoPagina();
      let casos = extrairCasosPaginaAtual();

      if (info) {
        const quantidadeEsperada = info.fim - info.inicio + 1;
        log(
          `Página ${pagina}`,
          info,
          `casos encontrados no DOM: ${casos.length}`,
          `esperados nesta página: ${quantidadeEsperada}`
        );

        if (casos.length > quantidadeEsperada) {
          casos = casos.slice(0, quantidadeEsperada);
        }

        if (casos.length < quantidadeEsperada) {
          console.warn(`[ePol/MeusCasos] Página ${pagina} deveria ter ${quantidadeEsperada}, mas retornou ${casos.length}.`);
        }
      }

      todos.push(...casos);

      // Otimização: Se encontrarmos qualquer caso com vencimento futuro (não vencido),
      // e visto que a tabela está ordenada por vencimento de forma ascendente,
      // podemos parar a extração de páginas imediatamente.
      let temNaoVencido = false;
      for (const caso of casos) {
        const dt = parseDataBR(caso.vencimento);
        if (dt && dt > hoje) {
          temNaoVencido = true;
          break;
        }
      }

      if (temNaoVencido) {
        log(""Encontrado caso com vencimento no futuro. Interrompendo varredura das próximas páginas pois a tabela está ordenada por vencimento ascendente."");
        break;
      }

      if (info && info.fim >= info.total) {
        break;
      }

      const botaoProxima = encontrarBotaoProximaPagina();
      if (!botaoProxima) {
        break;
      }

      const assinaturaAnterior = casos.map(c => c.numeroCaso).join(""|"");
      botaoProxima.click();

      const mudou = await aguardarMudancaRealDaGrade(info, assinaturaAnterior, 20000);
      if (!mudou) {
        break;
      }
      pagina++;
    }

    const mapa = new Map();
    for (const caso of todos) {
      if (caso.numeroCaso && !mapa.has(caso.numeroCaso)) {
        mapa.set(caso.numeroCaso, caso);
      }
    }
    return Array.from(mapa.values());
  }

  const unicos = await extrairTodasAsPaginasMeusCasos();

  const vencidos = unicos.filter(item => {
    const dataVencimento = parseDataBR(item.vencimento);
    return dataVencimento && dataVencimento <= hoje;
  });



  return JSON.stringify({
    ok: true,
    erro: """",
    quantidade: vencidos.length,
    resultados: vencidos.map(v => `${v.tipo} ${v.numeroCaso} - ${v.vencimento}`),
    itens: vencidos
  });
})();";
        }

        #endregion

        /// <summary>
        /// Runs the pending-task script and labels each returned task with a button text and an
        /// action type. A null or empty rule list is replaced by three built-in rules. That same
        /// list feeds both the keyword filter compiled into the script and the C# classification,
        /// so both stages work from one set of rules. Returns Ok = false with an Erro text on a
        /// null or unparsable payload, or on an exception from the executor call or the labelling.
        /// </summary>
        public async Task<EpolVencidosResultado> ObterTarefasPendentesAsync(
            IBrowserAutomationService executor,
            List<EpolTaskRule> rules,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Replacing the parameter only rebinds the local variable, so the caller's list object
            // is left untouched.
            if (rules == null || rules.Count == 0)
            {
                // Each default rule pairs an action code, a button text, upper-case unaccented
                // keywords and a movement type constant. The script later lowers the keywords and
                // compares them without accents or case, so "RELATORIO FINAL" still matches a
                // description reading "Relatório Final".
                rules = new List<EpolTaskRule>
                {
                    new EpolTaskRule { TipoAcao = "RELATORIO", TextoBotao = "Relatório", PalavrasChave = new List<string> { "RELATORIO FINAL", "RELATADO" }, TipoMovimentacao = EpolMovimentacaoRulesService.TipoRelatado },
                    new EpolTaskRule { TipoAcao = "PRAZO", TextoBotao = "Prazo", PalavrasChave = new List<string> { "VENCIMENTO", "RENOVACAO", "PRAZO", "CADASTRO" }, TipoMovimentacao = EpolMovimentacaoRulesService.TipoPedidoNovoPrazo },
                    new EpolTaskRule { TipoAcao = "APRECIACAO", TextoBotao = "Apreciação", PalavrasChave = new List<string> { "REPRESENTACAO", "APRECIACAO" }, TipoMovimentacao = EpolMovimentacaoRulesService.TipoApreciacao }
                };
            }
            _logger.Info("Iniciando detecção de tarefas pendentes no ePol 2.");

            // Built on every call because the keyword array is spliced into the script text, so a
            // different rule list produces a different script.
            var script = BuildDetectarTarefasScript(rules);

            // Unlike the rule defaults and the script build above, everything from running the
            // script to labelling is guarded, and failures become a result object.
            try
            {
                // The script clicks tabs, opens one dialog per candidate task and waits on fixed
                // pauses and timeouts, so this await can take several seconds per candidate.
                var rawResult = await executor.ExecuteScriptAwaitingPromiseAsync(script);
                // The payload's itens carry tipo, numeroEpol, the fixed estadoCaso "Tarefa
                // Pendente", vencimento taken from the deadline cell, linkCompleto, caseId,
                // tarefa, descricaoTarefa, unidade, delegado and servidor. A logs array of the
                // script's progress messages is included as well.
                var resultado = DeserializeWebView2Result<EpolVencidosResultado>(rawResult);

                // Same null handling as the overdue path, with a message naming the task
                // extraction so the two can be told apart.
                if (resultado == null)
                {
                    return new EpolVencidosResultado
                    {
                        Ok = false,
                        Erro = "Não foi possível interpretar o resultado da extração de tarefas (retorno nulo)."
                    };
                }

                // Labelling runs only on a successful result; a failed one keeps its own error
                // text.
                if (resultado.Ok)
                {
                    // Every item is marked as a pending task and given a button text and action
                    // type, whether or not a rule matched it.
                    foreach (var item in resultado.Itens)
                    {
                        // Classification is driven by the task description and the same rule list
                        // that produced the script's keyword filter.
                        var (texto, tipo) = EpolMovimentacaoRulesService.ClassificarAcaoTarefa(item.DescricaoTarefa, rules);
                        // A blank text means no rule matched. Such an item is kept with the
                        // generic text "Movimentação" and an empty type. This can happen for
                        // descriptions the script accepted only because of the extra "remessa"
                        // keyword.
                        if (string.IsNullOrWhiteSpace(texto))
                        {
                            texto = "Movimentação";
                            tipo = "";
                            // The task is named by Tarefa, else NumeroEpol, else a placeholder.
                            // The ?? operator only falls through on null, so an empty Tarefa
                            // prints as blank instead of moving on to the next value.
                            _logger.Warning($"Tarefa {item.Tarefa ?? item.NumeroEpol ?? "(sem número)"} não correspondeu a nenhuma regra configurada. Mantendo na tabela como Movimentação.");
                        }
                        // These three values are what the caller later uses to show and route the
                        // task; IsTarefaPendente separates these items from overdue-case rows,
                        // which share the same result type.
                        item.TextoBotaoTarefa = texto;
                        item.TipoAcaoTarefa = tipo;
                        item.IsTarefaPendente = true;
                    }

                    // Keeps only items with a non-empty button text before the count is taken.
                    resultado.Itens = resultado.Itens.Where(i => !string.IsNullOrEmpty(i.TextoBotaoTarefa)).ToList();
                    // Recounted so that Quantidade matches Itens rather than the script's own
                    // quantidade.
                    resultado.Quantidade = resultado.Itens.Count;
                    _logger.Success($"Encontradas {resultado.Quantidade} tarefas pendentes válidas MARCOS TEIXEIRA.");
                }
                else
                {
                    // Erro comes from the payload as sent by the page.
                    _logger.Warning("Falha na extração de tarefas pendentes: " + resultado.Erro);
                }

                // On success this is the deserialized object, with its items labelled in place.
                return resultado;
            }
            catch (Exception ex)
            {
                // Logged with the message only; the exception is not rethrown.
                _logger.Error("Erro ao executar extração de tarefas pendentes no ePol: " + ex.Message);
                // Prefixes the message so callers can tell a thrown error from an unreadable
                // result by the Erro text.
                return new EpolVencidosResultado
                {
                    Ok = false,
                    Erro = "Exceção ao extrair tarefas: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Collects every rule keyword, trimmed and lower-cased, without duplicates and in
        /// first-seen order. It always adds "remessa", serialises the list to a JSON array and
        /// splices it into the script template in place of its placeholder.
        /// </summary>
        private static string BuildDetectarTarefasScript(List<EpolTaskRule> rules)
        {
            // A list rather than a set keeps the keywords in rule order inside the emitted array;
            // the Contains check below handles uniqueness.
            var allKeywords = new List<string>();
            foreach (var rule in rules)
            {
                // A rule with a null keyword list adds nothing to the filter but is still used
                // later for classification.
                if (rule.PalavrasChave != null)
                {
                    foreach (var kw in rule.PalavrasChave)
                    {
                        // ToLowerInvariant keeps the lowering independent of the machine's
                        // culture. For example, " Prazo " becomes "prazo".
                        var trimmed = kw.Trim().ToLowerInvariant();
                        // Entries that are empty after trimming are skipped. Repeats across rules,
                        // such as "PRAZO" in two rules, collapse into one entry.
                        if (!string.IsNullOrEmpty(trimmed) && !allKeywords.Contains(trimmed))
                        {
                            allKeywords.Add(trimmed);
                        }
                    }
                }
            }

            // "remessa" joins the filter even when no rule lists it. The script then also accepts
            // task descriptions that contain it, and those may fall back to "Movimentação" if no
            // rule classifies them.
            if (!allKeywords.Contains("remessa"))
            {
                allKeywords.Add("remessa");
            }

            var keywordsJson = System.Text.Json.JsonSerializer.Serialize(allKeywords);

            // Self-invoking async script. It selects the "Pendentes" tab, polling aria-selected up
            // to 20 × 250 ms, then waits up to 30 × 250 ms for task rows. It keeps rows whose unit
            // cell contains a fixed code, whose type is not "RDF" and whose description contains a
            // keyword, all compared without accents or case. For each candidate it opens the
            // dialog, clicks the IPL/NCV side entry and awaits the delegate and servant fields.
            // Only rows whose servant matches one fixed name are returned. The case id comes from
            // task objects, navigation briefly intercepted for 600 ms, framework context or the
            // dialog's HTML.
            var jsTemplate = @"(async function capturarTarefasPendentes() {
  const CONFIG = {
    pausaMs: 800,
    timeoutModalMs: 12000,
    timeoutCasoMs: 15000
  };

  const sleep = ms => new Promise(resolve => setTimeout(resolve, ms));
  const logs = [];
  const addLog = msg => {
    console.log(""[ePol/Tarefas]"", msg);
    logs.push(msg);
  };

  function normalizarTexto(txt) {
    return String(txt || """")
      .replace(/\u00a0/g, "" "")
      .replace(/\s+/g, "" "")
      .trim();
  }

  function removerAcentos(txt) {
    return String(txt || """")
      .normalize(""NFD"")
      .replace(/[\u0300-\u036f]/g, """");
  }

  function compararSemAcentos(texto, busca) {
    const tNorm = removerAcentos(texto).toLowerCase();
    const bNorm = removerAcentos(busca).toLowerCase();
    return tNorm.includes(bNorm);
  }

  function texto(el) {
    return normalizarTexto(el?.innerText || el?.textContent || """");
  }

  function obterPainelAtivo() {
    try {
      const normalizar = text => String(text || '').replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim().toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '');
      const obterAbaPendentesInterna = () => {
          return (
              [...document.querySelectorAll('p-tabview .p-tabview-nav a[role=""tab""]')]
                  .find(a => normalizar(a.innerText || a.textContent || '').startsWith('pendentes')) ||
              [...document.querySelectorAll('p-tabview .p-tabview-nav li[role=""presentation""] a')]
                  .find(a => normalizar(a.innerText || a.textContent || '').startsWith('pendentes'))
          );
      };
      const aba = obterAbaPendentesInterna();
      if (aba) {
        const controls = aba.getAttribute(""aria-controls"");
        if (controls) {
          const p = document.getElementById(controls);
          if (p) return p;
        }
      }
    } catch (_) {}

    const paineis = [...document.querySelectorAll("".p-tabview-panel, [role='tabpanel']"")]
      .filter(panel => {
        const r = panel.getBoundingClientRect();
        const style = getComputedStyle(panel);

        return (
          style.display !== ""none"" &&
          style.visibility !== ""hidden"" &&
          r.width > 100 &&
          r.height > 50
        );
      });

    return paineis[paineis.length - 1] || document.body;
  }

  function obterLinhasPendentes() {
    const painel = obterPainelAtivo();
    return [...painel.querySelectorAll(""tr.pf-selectable-row, tbody tr"")]
      .filter(tr => {
        const t = texto(tr);
        return /\b\d{6,}\/202\d\b/.test(t) || /\bIPL\b|\bNCV\b/i.test(t);
      });
  }

  function obterTextoCelula(td) {
    if (!td) return """";
    const spanTooltip =
      td.querySelector(""span[tooltipposition]"") ||
      td.querySelector(""span.p-element"") ||
      td.querySelector(""span"");
    return texto(spanTooltip || td);
  }

  function extrairDadosDaLinha(tr, idx) {
    const tds = [...tr.querySelectorAll(""td"")];
    if (tds.length < 9) return null;

    let indexPrazo = -1;
    try {
      const ths = [...document.querySelectorAll(""thead th, th"")];
      indexPrazo = ths.findIndex(th => {
        const t = normalizarTexto(th.innerText || th.textContent || """").toLowerCase();
        return t === ""prazo"";
      });
    } catch (_) {}
    if (indexPrazo === -1) indexPrazo = 6;

    const textoTarefa = obterTextoCelula(tds[1]);
    const textoTipo = obterTextoCelula(tds[2]);
    const textoCaso = obterTextoCelula(tds[3]);
    const descricaoTarefa = obterTextoCelula(tds[4]);
    const prazo = obterTextoCelula(tds[indexPrazo] || tds[6]);
    const unidade = obterTextoCelula(tds[8]);

    const tarefa =
      textoTarefa.match(/\b\d{6,}\/202\d\s*-\s*\d+\b/)?.[0] ||
      textoTarefa ||
      """";

    const tipo = textoTipo || """";

    const casoEpol =
      textoCaso.match(/\b20\d{2}\.\d{6,}\s*-\s*DPF\/PCA\/SP\b/i)?.[0] ||
      textoCaso.match(/\b20\d{2}\.\d{6,}\b/)?.[0] ||
      textoCaso ||
      """";

    return {
      indice: idx + 1,
      tarefa,
      tipo,
      casoEpol,
      descricaoTarefa,
      prazo,
      unidade
    };
  }

  function clicar(el) {
    if (!el) return false;
    try {
      el.scrollIntoView({ behavior: ""instant"", block: ""center"", inline: ""center"" });
    } catch (_) {}
    const opts = { bubbles: true, cancelable: true, view: window };
    el.dispatchEvent(new MouseEvent(""mouseover"", opts));
    el.dispatchEvent(new MouseEvent(""mousemove"", opts));
    el.dispatchEvent(new MouseEvent(""mousedown"", opts));
    el.dispatchEvent(new MouseEvent(""mouseup"", opts));
    el.dispatchEvent(new MouseEvent(""click"", opts));
    return true;
  }

  async function aguardar(fn, timeoutMs = 12000, intervaloMs = 250) {
    const inicio = Date.now();
    while (Date.now() - inicio < timeoutMs) {
      const valor = fn();
      if (valor) return valor;
      await sleep(intervaloMs);
    }
    return null;
  }

  function obterDialogAberto() {
    const dialogs = [...document.querySelectorAll("".p-dialog, [role='dialog']"")]
      .filter(el => {
        const r = el.getBoundingClientRect();
        return r.width > 200 && r.height > 200;
      });
    return dialogs[dialogs.length - 1] || null;
  }

  function encontrarItemIplNoMenuLateral(dialog) {
    if (!dialog) return null;
    const artigos = [...dialog.querySelectorAll(""article"")];
    const candidatos = artigos
      .map(article => ({ article, texto: texto(article) }))
      .filter(x => /\b(?:IPL|NCV)\s+20\d{2}\.\d{6,}/i.test(x.texto));

    return (
      candidatos.find(x => x.article.classList.contains(""active""))?.article ||
      candidatos.find(x => x.article.querySelector("".etiquetaCaso, span""))?.article ||
      candidatos[0]?.article ||
      null
    );
  }

  function getInputValueReal(input) {
    if (!input) return """";
    const valores = [];
    try { valores.push(input.value); } catch (_) {}
    try { valores.push(HTMLInputElement.prototype.value.get.call(input)); } catch (_) {}
    try { valores.push(input.getAttribute(""value"")); } catch (_) {}
    try { valores.push(input.getAttribute(""ng-reflect-model"")); } catch (_) {}
    try { valores.push(input.getAttribute(""title"")); } catch (_) {}
    try { valores.push(texto(input)); } catch (_) {}

    for (const v of valores) {
      const limpo = normalizarTexto(v);
      if (limpo && limpo !== ""[object Object]"" && limpo !== ""undefined"" && limpo !== ""null"") {
        return limpo;
      }
    }
    return """";
  }

  function encontrarCampoPorLabel(container, nomeLabel) {
    const label = [...container.querySelectorAll(""label"")]
      .find(l => {
        const t = texto(l).replace(/[:：]$/, """").trim().toLowerCase();
        return t === nomeLabel.toLowerCase();
      });
    if (!label) return null;

    const article = label.closest(""article"");
    if (article) {
      const campo = article.querySelector(""input, textarea"");
      if (campo) return campo;
    }

    const labelRect = label.getBoundingClientRect();
    const campos = [...container.querySelectorAll(""input, textarea"")]
      .map(campo => {
        const r = campo.getBoundingClientRect();
        return {
          campo,
          distancia: Math.abs(r.top - labelRect.bottom) + Math.abs(r.left - labelRect.left)
        };
      })
      .filter(x => x.campo.getBoundingClientRect().width > 50)
      .sort((a, b) => a.distancia - b.distancia);

    return campos[0]?.campo || null;
  }

  function extrairDelegadoServidor(dialog) {
    const inputDelegado = encontrarCampoPorLabel(dialog, ""Delegado"");
    const inputServidor = encontrarCampoPorLabel(dialog, ""Servidor"");

    let delegado = getInputValueReal(inputDelegado);
    let servidor = getInputValueReal(inputServidor);

    if (!delegado || !servidor) {
      const valores = [...dialog.querySelectorAll(""input, textarea"")]
        .map(getInputValueReal)
        .filter(Boolean);

      if (!delegado) delegado = valores.find(v => /^DPF\b/i.test(v)) || """";
      if (!servidor) servidor = valores.find(v => /^(EPF|APF|PCF|PPF|AGP|ADM|PAP|EPC|DPC)\b/i.test(v)) || """";
    }
    return { delegado, servidor };
  }

  function dadosDelegadoServidorCarregados(dialog) {
    if (!dialog) return null;
    const { delegado, servidor } = extrairDelegadoServidor(dialog);
    const delegadoOk = /^DPF\b/i.test(delegado);
    const servidorOk = /^(EPF|APF|PCF|PPF|AGP|ADM|PAP|EPC|DPC)\b/i.test(servidor);

    if (delegadoOk && servidorOk) {
      return { delegado, servidor };
    }
    return null;
  }

  function buscarIdsNoObjeto(obj, visitados = new WeakSet(), profundidade = 0) {
    if (!obj || typeof obj !== ""object"") return null;
    if (visitados.has(obj)) return null;
    if (profundidade > 8) return null;
    visitados.add(obj);

    const chavesId = [""idCaso"", ""casoId"", ""idProcedimento"", ""procedimentoId"", ""idDocumento"", ""id""];
    for (const k of chavesId) {
      try {
        if (obj[k] && /^\d+$/.test(String(obj[k]))) {
          const valStr = String(obj[k]);
          if (valStr.length >= 4 && valStr !== ""2026"") {
            return valStr;
          }
        }
      } catch (_) {}
    }

    let chaves = [];
    try {
      chaves = [
        ...Object.keys(obj),
        ...Object.getOwnPropertyNames(obj)
      ];
      chaves = [...new Set(chaves)];
    } catch (_) {
      return null;
    }

    for (const k of chaves) {
      if (k.startsWith(""_"") && k !== ""__ngContext__"") continue;
      try {
        const val = obj[k];
        if (val && typeof val === ""object"") {
          const achou = buscarIdsNoObjeto(val, visitados, profundidade + 1);
          if (achou) return achou;
        }
      } catch (_) {}
    }
    return null;
  }

  function buscarObjetoTarefa(obj, visitados = new WeakSet(), profundidade = 0) {
    if (!obj || typeof obj !== ""object"") return null;
    if (visitados.has(obj)) return null;
    if (profundidade > 6) return null;

    visitados.add(obj);

    try {
      const temDescricao = typeof obj.descricaoTarefa === ""string"";
      const temNumeroTarefa = typeof obj.numeroTarefa === ""string"";
      const temNumeroCaso = typeof obj.numeroCaso === ""string"";

      if (temDescricao && (temNumeroTarefa || temNumeroCaso)) {
        return obj;
      }
    } catch (_) {}

    let chaves = [];
    try {
      chaves = [
        ...Object.keys(obj),
        ...Object.getOwnPropertyNames(obj)
      ];
      chaves = [...new Set(chaves)];
    } catch (_) {
      return null;
    }

    for (const chave of chaves) {
      let valor;
      try {
        valor = obj[chave];
      } catch (_) {
        continue;
      }
      if (!valor || typeof valor !== ""object"") continue;

      const achou = buscarObjetoTarefa(valor, visitados, profundidade + 1);
      if (achou) return achou;
    }
    return null;
  }

  function extrairObjetoTarefaDoModal(dialog) {
    const elementos = [dialog, ...dialog.querySelectorAll(""*"")];
    for (const el of elementos) {
      const direto = buscarObjetoTarefa(el);
      if (direto) return direto;

      let chaves = [];
      try {
        chaves = [
          ...Object.keys(el),
          ...Object.getOwnPropertyNames(el)
        ];
        chaves = [...new Set(chaves)];
      } catch (_) {
        continue;
      }

      for (const chave of chaves) {
        let valor;
        try {
          valor = el[chave];
        } catch (_) {
          continue;
        }
        const achou = buscarObjetoTarefa(valor);
        if (achou) return achou;
      }
    }
    return null;
  }

  async function extrairCaseIdFinal(activeDialog, objetoTarefa) {
    if (!activeDialog) return """";

    const visitados = new WeakSet();

    // 1. Tentar encontrar no objetoTarefa
    if (objetoTarefa) {
      const id = buscarIdsNoObjeto(objetoTarefa, visitados);
      if (id) return id;
    }

    // 2. Interceptar via Monkey-patching de clique
    const btn = activeDialog.querySelector('[data-cy=""btn-rd-caso""]') || 
                activeDialog.querySelector('[title=""Redirecionar para Caso""]') || 
                activeDialog.querySelector("".pi-external-link"");
    if (btn) {
      addLog(""[Log] Tentando interceptar ID via clique com monkey-patch..."");
      const linkClicado = await new Promise((resolve) => {
        const originalPush = window.history.pushState;
        const originalReplace = window.history.replaceState;
        const originalOpen = window.open;
        let resolvido = false;

        const finalizar = (url) => {
          if (resolvido) return;
          resolvido = true;
          window.history.pushState = originalPush;
          window.history.replaceState = originalReplace;
          window.open = originalOpen;
          resolve(url || """");
        };

        window.history.pushState = function(state, title, url) {
          finalizar(url);
        };
        window.history.replaceState = function(state, title, url) {
          finalizar(url);
        };
        window.open = function(url) {
          finalizar(url);
          return { close: () => {} };
        };

        try {
          btn.click();
        } catch (e) {
          finalizar("""");
        }

        setTimeout(() => {
          finalizar("""");
        }, 600);
      });

      if (linkClicado) {
        addLog(`[Log] Link capturado com sucesso via clique: ${linkClicado}`);
        const idMatch = linkClicado.match(/\/(documento|caso|flagranteIpl|flagrante|inquerito|procedimento)[\/,:,\s]+(\d+)\b/i) || 
                        linkClicado.match(/\b(?:idCaso|casoId|idProcedimento)["":\s,]+(\d+)\b/i) ||
                        linkClicado.match(/\/(\d+)\b/);
        if (idMatch) {
          const matchedId = idMatch[2] || idMatch[1];
          if (matchedId) return matchedId;
        }
      }
    }

    // 3. Buscar no __ngContext__ do botão de redirecionamento e seus pais
    if (btn) {
      try {
        if (btn.__ngContext__) {
          const id = buscarIdsNoObjeto(btn.__ngContext__, visitados);
          if (id) return id;
        }
      } catch (_) {}

      let parent = btn.parentElement;
      while (parent && parent !== activeDialog) {
        try {
          if (parent.__ngContext__) {
            const id = buscarIdsNoObjeto(parent.__ngContext__, visitados);
            if (id) return id;
          }
        } catch (_) {}
        parent = parent.parentElement;
      }
    }

    // 4. Buscar no __ngContext__ de todos os elementos do modal
    const elementos = [activeDialog, ...activeDialog.querySelectorAll(""*"")];
    for (const el of elementos) {
      try {
        if (el.__ngContext__) {
          const id = buscarIdsNoObjeto(el.__ngContext__, visitados);
          if (id) return id;
        }
      } catch (_) {}
    }

    // 5. Regex legada no HTML
    const html = activeDialog.outerHTML || """";
    const regexes = [
      /\b(documento|caso|flagranteIpl|flagrante|inquerito|procedimento)[\/,:,\s]+(\d+)\b/i,
      /\b(?:idCaso|casoId|idProcedimento)[\"":\s,]+(\d+)\b/i
    ];
    for (const rx of regexes) {
      const m = html.match(rx);
      if (m && m[2]) {
        return m[2];
      } else if (m && m[1]) {
        return m[1];
      }
    }

    return """";
  }

  function fecharDialog(dialog) {
    if (!dialog) return false;
    const botoes = [...dialog.querySelectorAll(""button, .p-dialog-header-close, .p-dialog-header-icon, span, a"")];
    const botaoFechar = botoes.find(btn => {
      const t = texto(btn).toLowerCase();
      return t === ""fechar"" || t.includes(""fechar"");
    });
    if (botaoFechar) {
      clicar(botaoFechar);
      return true;
    }
    const botaoX = dialog.querySelector("".p-dialog-header-close, .p-dialog-header-icon, button[aria-label='Close'], button[aria-label='Fechar']"");
    if (botaoX) {
      clicar(botaoX);
      return true;
    }
    document.dispatchEvent(new KeyboardEvent(""keydown"", { key: ""Escape"", code: ""Escape"", bubbles: true }));
    return true;
  }

  try {
    addLog(""Verificando se a aba Pendentes está ativa..."");
    const normalizar = text => String(text || '').replace(/\u00a0/g, ' ').replace(/\s+/g, ' ').trim().toLowerCase().normalize('NFD').replace(/[\u0300-\u036f]/g, '');
    const obterAbaPendentesInterna = () => {
        return (
            [...document.querySelectorAll('p-tabview .p-tabview-nav a[role=""tab""]')]
                .find(a => normalizar(a.innerText || a.textContent || '').startsWith('pendentes')) ||
            [...document.querySelectorAll('p-tabview .p-tabview-nav li[role=""presentation""] a')]
                .find(a => normalizar(a.innerText || a.textContent || '').startsWith('pendentes'))
        );
    };

    const abaPendentes = obterAbaPendentesInterna();
    if (abaPendentes) {
        const selected = abaPendentes.getAttribute(""aria-selected"");
        if (selected === ""true"") {
            addLog(""Aba Pendentes já está ativa."");
        } else {
            addLog(""Clicando na aba Pendentes..."");
            abaPendentes.click();
            let confirmouAtiva = false;
            for (let i = 0; i < 20; i++) {
                await sleep(250);
                const el = obterAbaPendentesInterna();
                if (el && el.getAttribute(""aria-selected"") === ""true"") {
                    confirmouAtiva = true;
                    break;
                }
            }
            if (confirmouAtiva) {
                addLog(""Aba Pendentes ativada com sucesso."");
                await sleep(800);
            } else {
                addLog(""Aviso: Tentativa de ativar a aba Pendentes não confirmou aria-selected=true."");
            }
        }
    } else {
        addLog(""Aviso: Aba Pendentes não foi localizada no DOM."");
    }
  } catch (eTab) {
    addLog(""Erro ao tentar alternar para a aba Pendentes: "" + eTab.message);
  }

  let linhasDom = [];
  for (let i = 0; i < 30; i++) {
    linhasDom = obterLinhasPendentes();
    if (linhasDom.length > 0) {
      break;
    }
    await sleep(250);
  }
  addLog(`Encontradas ${linhasDom.length} linhas de tarefas no painel ativo.`);

  const todasAsTarefas = [];
  linhasDom.forEach((tr, idx) => {
    try {
      const dados = extrairDadosDaLinha(tr, idx);
      if (dados) todasAsTarefas.push({ tr, dados });
    } catch (e) {
      addLog(`Erro ao extrair dados da linha index ${idx}: ${e.message}`);
    }
  });

  addLog(`Extraídos dados básicos de ${todasAsTarefas.length} tarefas.`);

  const palavrasChave = @KEYWORDS_JSON@;
  const candidatas = todasAsTarefas.filter(t => {
    const d = t.dados;
    if (!compararSemAcentos(d.unidade, ""NUPROC"")) return false;
    if (String(d.tipo).toUpperCase() === ""RDF"") return false;
    const temPalavra = palavrasChave.some(p => compararSemAcentos(d.descricaoTarefa, p));
    if (!temPalavra) return false;
    return true;
  });

  addLog(`Filtradas ${candidatas.length} tarefas candidatas preliminares.`);

  const itensValidos = [];

  for (let i = 0; i < candidatas.length; i++) {
    const cand = candidatas[i];
    const d = cand.dados;

    const linhasAtualizadas = obterLinhasPendentes();
    let linhaAlvo = null;
    for (const tr of linhasAtualizadas) {
      if (d.tarefa && extrairDadosDaLinha(tr, 0)?.tarefa === d.tarefa) {
        linhaAlvo = tr;
        break;
      }
    }
    if (!linhaAlvo) {
      linhaAlvo = cand.tr;
    }

    const linkTarefa = linhaAlvo.querySelector(""a, span.link, .link"") || linhaAlvo.querySelector(""td a"") || linhaAlvo;

    addLog(`Abrindo tarefa candidato ${i + 1}/${candidatas.length} (Tarefa: ${d.tarefa})`);
    clicar(linkTarefa);
    await sleep(CONFIG.pausaMs);

    const dialog = await aguardar(obterDialogAberto, CONFIG.timeoutModalMs);
    if (!dialog) {
      addLog(`[Erro] Modal não abriu para a tarefa ${d.tarefa}`);
      continue;
    }

    await sleep(CONFIG.pausaMs);

    const itemIpl = encontrarItemIplNoMenuLateral(dialog);
    if (!itemIpl) {
      addLog(`[Aviso] Item IPL/NCV lateral não encontrado no modal para a tarefa ${d.tarefa}`);
      fecharDialog(dialog);
      await sleep(CONFIG.pausaMs);
      continue;
    }

    clicar(itemIpl);
    await sleep(CONFIG.pausaMs);

    const dadosAutoridade = await aguardar(() => {
      const activeDialog = obterDialogAberto() || dialog;
      return dadosDelegadoServidorCarregados(activeDialog);
    }, CONFIG.timeoutCasoMs, 300);

    const activeDialog = obterDialogAberto() || dialog;
    const finalDelegadoServidor = dadosAutoridade || extrairDelegadoServidor(activeDialog);

    if (!dadosAutoridade) {
      addLog(`[Log] Delegado/Servidor não carregaram totalmente no tempo limite para a tarefa ${d.tarefa}. Lidos: Del=${finalDelegadoServidor.delegado}, Serv=${finalDelegadoServidor.servidor}`);
    }

    const servidor = finalDelegadoServidor.servidor;
    const servidorValido = compararSemAcentos(servidor, ""MARCOS TEIXEIRA"");

    if (servidorValido) {
      addLog(`[Sucesso] Servidor válido encontrado: ${servidor} para a tarefa ${d.tarefa}`);
      
      const objetoTarefa = extrairObjetoTarefaDoModal(activeDialog);
      const caseId = await extrairCaseIdFinal(activeDialog, objetoTarefa);
      let tipoRota = ""caso""; // Padrão caso
      
      if (activeDialog) {
        const html = activeDialog.outerHTML || """";
        const regexes = [
          /\b(documento|caso|flagranteIpl|flagrante|inquerito|procedimento)[\/,:,\s]+(\d+)\b/i
        ];
        for (const rx of regexes) {
          const m = html.match(rx);
          if (m && m[1]) {
            tipoRota = m[1];
            break;
          }
        }
      }

      if (caseId) {
        addLog(`[Sucesso] ID do caso extraído com sucesso: ${caseId} (Rota: ${tipoRota}) para a tarefa ${d.tarefa}`);
      } else {
        addLog(`[Aviso] Não foi possível extrair o ID do caso para a tarefa ${d.tarefa}`);
      }

      const itemFinal = {
        tipo: d.tipo,
        numeroEpol: d.casoEpol.match(/\b20\d{2}\.\d{6,}\b/)?.[0] || d.casoEpol,
        estadoCaso: ""Tarefa Pendente"",
        vencimento: d.prazo || """",
        linkCompleto: caseId ? `https://epol.pf.gov.br/epol/app/${tipoRota}/${caseId}/info` : """",
        caseId: caseId,
        tarefa: d.tarefa,
        descricaoTarefa: d.descricaoTarefa,
        unidade: d.unidade,
        delegado: finalDelegadoServidor.delegado,
        servidor: servidor
      };

      itensValidos.push(itemFinal);
    } else {
      addLog(`[Descarte] Servidor '${servidor}' não corresponde a MARCOS TEIXEIRA para a tarefa ${d.tarefa}`);
    }

    fecharDialog(activeDialog);
    await sleep(CONFIG.pausaMs);
  }

  addLog(`Fim da extração. Total válidos adicionados: ${itensValidos.length}`);

  return JSON.stringify({
    ok: true,
    erro: """",
    quantidade: itensValidos.length,
    itens: itensValidos,
    logs: logs
  });
})();";

            // The placeholder occurs once, as the initializer of palavrasChave, so after
            // replacement the script holds a literal array that its filter reads directly.
            return jsTemplate.Replace("@KEYWORDS_JSON@", keywordsJson);
        }
    }
}
