/*
 * Builds entries for a process index from two sources: items already mapped from PJe, and cases
 * scraped from the ePol "Meus Casos" grid by a script run in a browser. PJe items are turned into
 * index items in memory and tagged with origin "PJe". For ePol, IndexarEpolAsync gets the script
 * from BuildIndexarEpolScript, runs it through the browser executor and awaits its promise.
 * DeserializeScriptResult then turns the returned JSON text into a result object, and turns empty
 * or unreadable output into a failed result. The only state kept between calls is the serializer
 * options.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// An instance is only needed for IndexarEpolAsync, because the ePol path reads the instance
/// serializer options; the PJe mapping and the text helpers are static.
/// </summary>
public sealed class IndiceProcessualService
{
    /// <summary>
    /// The script writes lowercase keys such as ok and erro, so matching without regard to case is
    /// what lets them bind to the PascalCase properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Returns a deferred LINQ query, so nothing is mapped until it is enumerated. Each enumeration
    /// builds new objects and stamps UltimaVerificacao with the time of that enumeration, not the
    /// time of this call.
    /// </summary>
    public static IEnumerable<IndiceProcessualItem> FromPjeMapeamento(IEnumerable<PjeMapeamentoItem> itens)
    {
        // Order matters: nulls are dropped before mapping because the projection reads item
        // members. Items are dropped after mapping when both numbers are blank. For example, an
        // item whose NumeroEpolExibicao has no "dddd.dddd…" pattern and whose ProcessoNumero is
        // empty is discarded. An item with either value kept is returned.
        return itens
            .Where(item => item is not null)
            .Select(item => new IndiceProcessualItem
            {
                Tipo = ExtrairTipo(item.EpolReferencia),
                NumeroEpol = ExtrairNumeroEpol(item.NumeroEpolExibicao),
                NumeroProcesso = item.ProcessoNumero,
                Subsecao = item.SubsecaoExibicao,
                Vara = item.Vara,
                PjeUrl = item.Url,
                EpolUrl = item.EpolUrl,
                StatusEpol = item.StatusEpol,
                EmAndamentoEpol = item.EmAndamentoEpol,
                // Itens que vêm da busca no PJe já estão, por definição, em andamento no PJe enquanto
                // continuam no resultado da consulta.
                EmAndamentoPje = true,
                Origem = "PJe",
                UltimaVerificacao = DateTime.Now
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.NumeroEpol) || !string.IsNullOrWhiteSpace(item.NumeroProcesso));
    }

    /// <summary>
    /// Resolves to the parsed script result. Scraping failures such as empty or malformed output
    /// come back as Ok = false rather than as exceptions.
    /// </summary>
    public async Task<IndiceProcessualResultado> IndexarEpolAsync(
        IBrowserAutomationService executor,
        CancellationToken cancellationToken)
    {
        // The token is not passed to the script call, so cancellation is only noticed before the
        // script starts and after it returns.
        cancellationToken.ThrowIfCancellationRequested();
        // The script returns a promise that resolves to a JSON string, and the executor waits for
        // that promise to settle before handing back its value as text.
        var result = await executor.ExecuteScriptAwaitingPromiseAsync(BuildIndexarEpolScript());
        // A cancellation that arrives while the script runs still throws here, and the scraped
        // data is thrown away.
        cancellationToken.ThrowIfCancellationRequested();
        return DeserializeScriptResult(result);
    }

    /// <summary>
    /// Turns the raw executor output into a result and never throws. Blank input, a JSON null and
    /// parse errors each give Ok = false with an explanatory Erro.
    /// </summary>
    private IndiceProcessualResultado DeserializeScriptResult(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new IndiceProcessualResultado
            {
                Ok = false,
                Erro = "A varredura do ePol não retornou dados."
            };
        }

        try
        {
            // The executor may hand back the script's string JSON-encoded a second time. For
            // example, "{\"ok\":true}" unwraps to {"ok":true}. A bare JSON object can't be read as
            // a string, so the exception is swallowed and raw stays as it was.
            var unwrapped = JsonSerializer.Deserialize<string>(raw, _jsonOptions);
            // If the raw text is the JSON literal null, the unwrap gives null and raw is left
            // unchanged. The next parse then also yields null, which leads to the fallback error.
            if (!string.IsNullOrWhiteSpace(unwrapped))
            {
                raw = unwrapped;
            }
        }
        catch
        {
            // Resultado direto em JSON.
        }

        try
        {
            // A literal null deserializes to null instead of throwing, so the ?? branch covers
            // that case separately from the catch below.
            return JsonSerializer.Deserialize<IndiceProcessualResultado>(raw, _jsonOptions)
                ?? new IndiceProcessualResultado
                {
                    Ok = false,
                    Erro = "Não foi possível interpretar o resultado da varredura do ePol."
                };
        }
        catch (Exception ex)
        {
            // The exception message is appended so that the caller can show why parsing failed.
            return new IndiceProcessualResultado
            {
                Ok = false,
                Erro = "Não foi possível interpretar o resultado da varredura do ePol: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Returns the first four digits, a dot and four to eight digits that stand as a whole word, or
    /// null. For example, "Caso 2023.0012345 - DPF/X/YY" gives "2023.0012345". "123.45" gives null,
    /// because the first group must be exactly four digits.
    /// </summary>
    private static string? ExtrairNumeroEpol(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        // Because of the word boundaries, a longer run such as "2023.123456789" does not match at
        // all; the regex does not take part of it.
        var match = Regex.Match(texto, @"\b\d{4}\.\d{4,8}\b", RegexOptions.CultureInvariant);
        return match.Success ? match.Value : null;
    }

    /// <summary>
    /// Takes the leading word of two to seven ASCII letters and upper-cases it. For example, " ipl
    /// 2023.0012345" gives "IPL". Text that starts with a digit or a longer word gives null, and so
    /// does any letter outside A–Z, such as an accented one.
    /// </summary>
    private static string? ExtrairTipo(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return null;
        }

        // The \b after the letter group stops a match when letters continue past seven characters.
        // An eight-letter word therefore gives null instead of being cut short.
        var match = Regex.Match(texto.Trim(), @"^\s*([A-Za-z]{2,7})\b", RegexOptions.CultureInvariant);
        return match.Success ? match.Groups[1].Value.ToUpperInvariant() : null;
    }

    /// <summary>
    /// The script first clicks the "vencimento" column header unless a sort icon is already shown,
    /// then returns to the first page. It then loops: it waits 1.5 s, reads "início - fim de total"
    /// from the page text, collects rows and trims them to fim - início + 1. It stops when fim
    /// &gt;= total, when no enabled next button exists, or when clicking next does not change both
    /// the pagination range and the joined case numbers within 20 s. Duplicates are collapsed by
    /// numeroCaso, and a later page's row replaces an earlier one.
    /// </summary>
    private static string BuildIndexarEpolScript()
    {
        // A row is accepted when it is visible, contains a "dddd.ddddddd - DPF/…/XX" number no
        // more than four times, has no header or tab labels, is at least 500 px wide and 25–180 px
        // tall, and has 6–12 cells. Nested matches are ranked by score, which favours 8 cells, a
        // height near 70 px and a small area. For example, an 8-cell, 70×1000 row scores 70000,
        // while a 9-cell, 140 px wrapper scores over 170000. With 9 or more cells the columns are
        // read from index 1, with 8 from index 0. Any other count keeps only the case number found
        // in the row text.
        return """
(async function indexarCasosEpol() {
  const sleep = (ms) => new Promise(resolve => setTimeout(resolve, ms));

  const RE_CASO = /\b\d{4}\.\d{7}\s*-\s*DPF\/[A-Z]+\/[A-Z]{2}\b/i;
  const RE_CASO_GLOBAL = /\b\d{4}\.\d{7}\s*-\s*DPF\/[A-Z]+\/[A-Z]{2}\b/gi;

  function normalizarTexto(txt) {
    return (txt || "")
      .replace(/\u00a0/g, " ")
      .replace(/\s+/g, " ")
      .trim();
  }

  function log(...args) {
    console.log("[ePol/MeusCasos v4]", ...args);
  }

  function visivel(el) {
    if (!el) return false;
    const style = getComputedStyle(el);
    if (
      style.display === "none" ||
      style.visibility === "hidden" ||
      style.opacity === "0"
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
    return match ? normalizarTexto(match[0]) : "";
  }

  function obterCelulasDaLinha(row) {
    let celulas = [];
    const seletoresCelulas = [
      "td",
      "[role='cell']",
      ".ui-table-cell",
      ".p-datatable-cell",
      ".datatable-body-cell"
    ].join(",");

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
      texto.includes("N.º do caso") ||
      texto.includes("Estado do caso") ||
      texto.includes("Prazo Interno") ||
      texto.includes("Codinome do caso") ||
      texto.includes("Meus Casos") ||
      texto.includes("Todos (") ||
      texto.includes("Recebidos (") ||
      texto.includes("Remetidos (")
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
      tipo: "",
      numeroCaso: "",
      numeroEpol: "",
      estadoCaso: "",
      statusEpol: "",
      delegado: "",
      servidor: "",
      prazoInterno: "",
      vencimento: "",
      codinomeCaso: "",
      textoCompleto: texto,
      celulas
    };

    if (celulas.length >= 9) {
      obj.tipo = celulas[1] || "";
      obj.numeroCaso = celulas[2] || numeroCasoRaw;
      obj.estadoCaso = celulas[3] || "";
      obj.delegado = celulas[4] || "";
      obj.servidor = celulas[5] || "";
      obj.prazoInterno = celulas[6] || "";
      obj.vencimento = celulas[7] || "";
      obj.codinomeCaso = celulas[8] || "";
    } else if (celulas.length >= 8) {
      obj.tipo = celulas[0] || "";
      obj.numeroCaso = celulas[1] || numeroCasoRaw;
      obj.estadoCaso = celulas[2] || "";
      obj.delegado = celulas[3] || "";
      obj.servidor = celulas[4] || "";
      obj.prazoInterno = celulas[5] || "";
      obj.vencimento = celulas[6] || "";
      obj.codinomeCaso = celulas[7] || "";
    } else {
      obj.numeroCaso = numeroCasoRaw;
    }

    if (!RE_CASO.test(obj.numeroCaso)) {
      obj.numeroCaso = numeroCasoRaw;
    }

    const numMatch = obj.numeroCaso.match(/\b\d{4}\.\d{7}\b/);
    const numeroLimpo = numMatch ? numMatch[0] : obj.numeroCaso;

    obj.numeroCaso = numeroLimpo;
    obj.numeroEpol = numeroLimpo;

    // Normalizar Estado do Caso para o padrão legado esperado pelo WPF
    let estadoNorm = (obj.estadoCaso || "").trim().toLowerCase().replace(/\s+/g, ' ');
    if (estadoNorm === 'em cartório' || estadoNorm === 'em cartorio') {
      obj.estadoCaso = 'Em Cartório';
    } else if (estadoNorm === 'em cartório novo prazo' || estadoNorm === 'em cartorio novo prazo' || estadoNorm.includes('novo prazo')) {
      obj.estadoCaso = 'Em Cartório - Novo Prazo';
    } else if (estadoNorm === 'em cartório cota a cumprir' || estadoNorm === 'em cartorio cota a cumprir' || estadoNorm.includes('cota a cumprir')) {
      obj.estadoCaso = 'Em Cartório - Cota a Cumprir';
    }

    obj.statusEpol = obj.estadoCaso;

    // Extrair caseId e linkCompleto/epolUrl
    let caseId = "";
    const anchors = row.querySelectorAll("a, [href], [onclick]");
    for (const a of anchors) {
      const href = a.getAttribute("href") || "";
      const onclick = a.getAttribute("onclick") || "";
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
    obj.linkCompleto = caseId ? `https://epol.pf.gov.br/epol/app/caso/${caseId}/info` : "";
    obj.epolUrl = obj.linkCompleto;
    obj.origem = "ePol";

    const cnjMatch = texto.match(/\b\d{7}-\d{2}\.\d{4}\.\d\.\d{2}\.\d{4}\b/);
    obj.numeroProcesso = cnjMatch ? cnjMatch[0] : "";

    return obj;
  }

  function extrairCasosPaginaAtual() {
    const candidatos = Array.from(document.querySelectorAll("tr, [role='row'], div, li"))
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
    return casos.map(c => c.numeroCaso).join("|");
  }

  function encontrarBotaoProximaPagina() {
    // Tenta primeiro o seletor específico do PrimeNG
    const pNext = document.querySelector(".p-paginator-next:not(.p-disabled)");
    if (pNext) return pNext;

    const botoes = Array.from(document.querySelectorAll("button, a, span"));
    const candidatos = botoes.filter(btn => {
      const txt = normalizarTexto(btn.innerText);
      const aria = normalizarTexto(btn.getAttribute("aria-label"));
      const title = normalizarTexto(btn.getAttribute("title"));
      const classes = String(btn.className || "");

      return (
        txt === ">" ||
        txt === "»" ||
        txt.includes("»") ||
        aria.toLowerCase().includes("próxima") ||
        aria.toLowerCase().includes("proxima") ||
        aria.toLowerCase().includes("next") ||
        title.toLowerCase().includes("próxima") ||
        title.toLowerCase().includes("proxima") ||
        title.toLowerCase().includes("next") ||
        classes.toLowerCase().includes("next")
      );
    });

    const habilitados = candidatos.filter(btn => {
      const disabled =
        btn.disabled ||
        btn.getAttribute("disabled") !== null ||
        btn.classList.contains("disabled") ||
        btn.classList.contains("p-disabled") ||
        btn.getAttribute("aria-disabled") === "true";

      return !disabled;
    });

    const alvo = habilitados[0] || null;
    if (alvo) {
      const parentClickable = alvo.closest("button, a");
      if (parentClickable) return parentClickable;
    }
    return alvo;
  }

  function encontrarBotaoPrimeiraPagina() {
    // Tenta primeiro o seletor específico do PrimeNG
    const pFirst = document.querySelector(".p-paginator-first:not(.p-disabled)");
    if (pFirst) return pFirst;

    const pPage1 = Array.from(document.querySelectorAll(".p-paginator-page:not(.p-disabled)"))
      .find(el => el.innerText.trim() === "1");
    if (pPage1) return pPage1;

    const botoes = Array.from(document.querySelectorAll("button, a, span"));
    const candidatos = botoes.filter(btn => {
      const txt = normalizarTexto(btn.innerText);
      const aria = normalizarTexto(btn.getAttribute("aria-label"));
      const title = normalizarTexto(btn.getAttribute("title"));
      const classes = String(btn.className || "");

      return (
        txt === "1" ||
        txt === "«" ||
        txt.includes("«") ||
        aria.toLowerCase().includes("primeira") ||
        aria.toLowerCase().includes("first") ||
        title.toLowerCase().includes("primeira") ||
        title.toLowerCase().includes("first") ||
        classes.toLowerCase().includes("first")
      );
    });

    const habilitados = candidatos.filter(btn => {
      const disabled =
        btn.disabled ||
        btn.getAttribute("disabled") !== null ||
        btn.classList.contains("disabled") ||
        btn.classList.contains("p-disabled") ||
        btn.getAttribute("aria-disabled") === "true";

      return !disabled;
    });

    const alvo = habilitados[0] || null;
    if (alvo) {
      const parentClickable = alvo.closest("button, a");
      if (parentClickable) return parentClickable;
    }
    return alvo;
  }

  async function voltarParaPrimeiraPagina() {
    const info = obterInfoPagina();
    if (info && info.inicio === 1) {
      log("Já está na primeira página.");
      return;
    }

    const botaoPrimeira = encontrarBotaoPrimeiraPagina();
    if (botaoPrimeira) {
      log("Voltando para a primeira página...");
      const assinaturaAntes = assinaturaGradeAtual();
      botaoPrimeira.click();
      await aguardarMudancaRealDaGrade(info, assinaturaAntes, 10000);
      await sleep(1000);
    }
  }

  async function ordenarMeusCasosPorVencimento() {
    const thVencimento = Array.from(document.querySelectorAll("th"))
      .find(th => {
        const txt = normalizarTexto(th.innerText);
        return txt.toLowerCase().includes("vencimento");
      });

    if (!thVencimento) return false;

    if (thVencimento.querySelector(".pi-sort-amount-up-alt, .cor-azul-icone-sort")) {
      return true;
    }

    const assinaturaAntes = assinaturaGradeAtual();
    thVencimento.click();

    await aguardarAte(() => {
      const temIconeOrdenado = !!thVencimento.querySelector(".pi-sort-amount-up-alt");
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
      const assinaturaAtual = assinaturaGradeAtual();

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
        log(`Página ${pagina}`, info, `casos encontrados: ${casos.length}`);
        if (casos.length > quantidadeEsperada) {
          casos = casos.slice(0, quantidadeEsperada);
        }
      }

      todos.push(...casos);

      if (info && info.fim >= info.total) break;

      const botaoProxima = encontrarBotaoProximaPagina();
      if (!botaoProxima) break;

      const assinaturaAnterior = casos.map(c => c.numeroCaso).join("|");
      botaoProxima.click();
      if (!(await aguardarMudancaRealDaGrade(info, assinaturaAnterior, 20000))) break;
      pagina++;
    }

    const unicos = Array.from(new Map(todos.map(c => [c.numeroCaso, c])).values());
    return unicos;
  }

  const unicos = await extrairTodasAsPaginasMeusCasos();
  return JSON.stringify({
    ok: true,
    erro: '',
    quantidade: unicos.length,
    itens: unicos
  });
})();
""";
    }
}
