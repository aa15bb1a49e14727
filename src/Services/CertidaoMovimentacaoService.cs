/*
 * Drives ePol case pages by serializing a small config object to JSON and splicing it into a
 * JavaScript function. That function is built from EpolPecasDownloadService.CommonScript plus the
 * shared piece-row actions, and it runs through ExecuteScriptAwaitingPromiseAsync. Each script
 * returns an object that DeserializeWebView2Result maps onto a result type, and public methods
 * then stamp request data onto that result. Uploading a PDF needs three steps in order: a script
 * that opens the new-piece form and stores the highest folio in a window variable, a CDP file
 * injection, and a script that saves, finds the new row and makes it available.
 */
using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

/// <summary>
/// Disponibiliza peças no caso ePol aberto: certidão de movimentação a partir do modelo do termo,
/// manifestação de prazo deferida carregada pelo Judiciário e PDFs carregados pelo robô; renova o prazo do caso.
/// Os scripts reaproveitam a lista de peças e a paginação de EpolPecasDownloadService.
/// </summary>
public sealed class CertidaoMovimentacaoService
{
    private readonly Logger _logger;
    private readonly EpolPecasDownloadService _pecas;
    /// <summary>
    /// Used here only to map a remittance term to its certificate template texts when the request
    /// leaves them blank.
    /// </summary>
    private readonly EpolMovimentacaoRulesService _rules = new();

    public CertidaoMovimentacaoService(Logger logger)
    {
        _logger = logger;
        // Built with the same logger; only its last-piece check is called on this instance, while
        // its script library and result parser are reached statically.
        _pecas = new EpolPecasDownloadService(logger);
    }

    /// <summary>
    /// Procura, em todas as páginas de peças, uma manifestação "Carregada pelo Judiciário" dos últimos 7 dias
    /// (do processo informado, quando a linha mostra um número de processo) e a disponibiliza.
    /// </summary>
    public async Task<DisponibilizarCertidaoMovimentacaoResultado> DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(
        IBrowserAutomationService epol,
        string numeroEpol,
        CancellationToken ct,
        string? processo = null)
    {
        // Cancellation is checked only before the script starts; the token is not passed to the
        // script call, so a started page scan runs to its own end.
        ct.ThrowIfCancellationRequested();
        _logger.Info($"Procurando manifestação carregada pelo Judiciário no ePol {numeroEpol} (últimos 7 dias).");
        // An absent process becomes "", which the script reads as no filter. The script counts the
        // 7 days from local midnight and compares with >=, so a piece dated exactly seven calendar
        // days back still matches.
        var config = JsonSerializer.Serialize(new { numeroEpol, processo = processo ?? "", dias = 7 });
        var resultado = await ExecutarAsync(epol, BuildManifestacaoJudiciarioScript(config), "Manifestação ePol");
        // The script does not return the number, so it is stamped here; a parse failure still
        // arrives as a result object carrying Erro.
        resultado.NumeroEpol = numeroEpol;
        return resultado;
    }

    /// <summary>
    /// Gera a certidão de movimentação pelo modelo do termo de remessa (ResolverTemplate quando a requisição
    /// não traz os textos do modelo) e a disponibiliza. Quando a última peça já é uma certidão de
    /// movimentação desse modelo, nada é gerado: a certidão existente é disponibilizada, se ainda não estiver.
    /// </summary>
    public async Task<DisponibilizarCertidaoMovimentacaoResultado> DisponibilizarCertidaoMovimentacaoAsync(
        IBrowserAutomationService epol,
        DisponibilizarCertidaoMovimentacaoRequest request,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // ResolverTemplate runs even when the request brings both texts. Its model only fills a
        // blank request text, and a null model leaves that text null.
        var modelo = _rules.ResolverTemplate(request.TermoRemessa);
        var textoBusca = string.IsNullOrWhiteSpace(request.TextoBuscaTemplate) ? modelo?.TextoBuscaTemplate : request.TextoBuscaTemplate;
        var textoDesejado = string.IsNullOrWhiteSpace(request.TextoTemplateDesejado) ? modelo?.TextoTemplateDesejado : request.TextoTemplateDesejado;

        DisponibilizarCertidaoMovimentacaoResultado resultado;
        // A missing text gives Etapa "modelo" without running any script, so nothing in the page
        // is touched; the request fields are still copied below.
        if (string.IsNullOrWhiteSpace(textoBusca) || string.IsNullOrWhiteSpace(textoDesejado))
        {
            resultado = new() { Erro = $"O termo de remessa '{request.TermoRemessa}' não tem modelo de certidão configurado.", Etapa = "modelo" };
            _logger.Warning(resultado.Erro);
        }
        else
        {
            _logger.Info($"Disponibilizando certidão de movimentação no ePol {request.NumeroEpol}: modelo '{textoDesejado}'.");
            // This check runs its own script before the main one, and its answer decides whether a
            // new certificate is generated.
            var ultima = await _pecas.ValidarUltimaPecaCertidaoMovimentacaoAsync(epol, ct);
            // criar is false only when the check succeeded, the newest piece is a movement
            // certificate, and its summary contains the desired template text ignoring case. A
            // failed check (Ok false) therefore always generates a new certificate. An empty
            // urlRetorno makes the script fall back to the current page URL.
            var config = JsonSerializer.Serialize(new
            {
                criar = !(ultima.Ok && ultima.UltimaPecaEhCertidaoMovimentacao && ultima.UltimaPecaResumo?.Contains(textoDesejado, StringComparison.OrdinalIgnoreCase) == true),
                textoBuscaTemplate = textoBusca,
                textoTemplateDesejado = textoDesejado,
                executarDisponibilizacao = request.ExecutarDisponibilizacao,
                voltarParaCasoAoFinal = request.VoltarParaCasoAoFinal,
                urlRetorno = request.LinkCompleto ?? ""
            });
            // On failure, the script's etapa tells where it stopped: pecas, modelo, salvar or
            // disponibilizar; success ends with concluido.
            resultado = await ExecutarAsync(epol, BuildCertidaoModeloScript(config), "Certidão ePol");
        }

        // Copied after both branches, so even the template error result carries case id, ePol
        // number, due date, movement type and term.
        resultado.CasoId = request.CaseId;
        resultado.NumeroEpol = request.NumeroEpol;
        resultado.Vencimento = request.Vencimento;
        resultado.TipoMovimentacao = request.TipoMovimentacao;
        resultado.TermoRemessa = request.TermoRemessa;
        return resultado;
    }

    /// <summary>
    /// Renova o prazo do caso aberto: menu do caso, quantidade de dias, data "a partir de" (lida de volta) e confirmação.
    /// </summary>
    public async Task<RenovarPrazoResultado> RenovarPrazoAsync(
        IBrowserAutomationService epol,
        RenovarPrazoRequest request,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _logger.Info($"Renovando prazo do ePol {request.NumeroEpol} por {request.QuantidadeDias} dias.");
        // An absent date is sent as "", which the script treats as leaving the field's value and
        // only checking its dd/mm/yyyy shape. With Confirmar false the script stops after filling
        // the form, so the result can be Ok with Confirmado false.
        var config = JsonSerializer.Serialize(new
        {
            quantidadeDias = request.QuantidadeDias,
            dataAPartir = request.DataAPartir ?? "",
            confirmar = request.Confirmar
        });
        // Runs outside ExecutarAsync because the result type differs, so the script's log entries
        // are not written to the logger.
        var raw = await epol.ExecuteScriptAwaitingPromiseAsync(BuildRenovarPrazoScript(config));
        var resultado = EpolPecasDownloadService.DeserializeWebView2Result<RenovarPrazoResultado>(raw)
            ?? new RenovarPrazoResultado { Erro = "Não foi possível interpretar o retorno da renovação de prazo." };
        resultado.CaseId = request.CaseId;
        resultado.NumeroEpol = request.NumeroEpol;
        resultado.QuantidadeDias = request.QuantidadeDias;
        // The script returns the field's read-back value as dataAPartir, so the request value
        // fills in only when the script returned none (for example when parsing failed).
        resultado.DataAPartir ??= request.DataAPartir;

        // A run without Confirmar is Ok but not Confirmado, so it logs a warning; with Erro null,
        // the warning shows "data 'a partir de' " followed by the read-back date.
        if (resultado.Ok && resultado.Confirmado)
            _logger.Success($"Prazo do ePol {request.NumeroEpol} renovado por {request.QuantidadeDias} dias a partir de {resultado.ValorDataAtual}.");
        else
            _logger.Warning($"Renovação de prazo do ePol {request.NumeroEpol} não confirmada ({resultado.Etapa}): {resultado.Erro ?? "data 'a partir de' " + resultado.ValorDataAtual}");
        return resultado;
    }

    /// <summary>
    /// Carrega um PDF local como peça do caso ePol aberto (descrição informada) e a disponibiliza.
    /// Núcleo comum do comprovante de protocolo e da manifestação de prazo.
    /// </summary>
    public async Task<AutomationPlaceholderResult> CarregarEDisponibilizarPdfAsync(
        IBrowserAutomationService epol,
        string numeroEpol,
        string pdfPath,
        string descricao,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Checked before any page action so a bad path leaves the ePol form untouched.
        if (!File.Exists(pdfPath))
            return new AutomationPlaceholderResult("Falha", "PDF não encontrado: " + pdfPath);

        _logger.Info($"Carregando {Path.GetFileName(pdfPath)} como peça do ePol {numeroEpol} ({descricao}).");
        // The opening script saves the highest first-page folio into
        // window.__solvalioFolhaAntesUpload. The finishing script reads that variable, so a page
        // navigation between the two calls would reset the threshold.
        var abertura = await ExecutarAsync(epol, BuildAbrirCarregamentoPecaScript(), "Upload ePol");
        if (!abertura.Ok)
            return new AutomationPlaceholderResult("Falha", abertura.Erro ?? "Formulário de nova peça não abriu.");

        ct.ThrowIfCancellationRequested();
        // With allowNativeFallback false, a CDP failure ends the method here. The finishing script
        // looks for the last connected file input that holds files.
        if (!await PJeAutomationService.SetFileInputFilesCdpAsync(epol, "input[type='file']", pdfPath, _logger, allowNativeFallback: false))
            return new AutomationPlaceholderResult("Falha", "O CDP não conseguiu injetar o PDF no campo de peças do ePol.");

        var config = JsonSerializer.Serialize(new { descricao });
        var resultado = await ExecutarAsync(epol, BuildConcluirCarregamentoPecaScript(config), "Upload ePol");
        // A fresh availability and one the page already showed both count as success; a failure
        // reports Erro, then Mensagem, then a fixed text.
        return resultado.Ok && (resultado.Disponibilizado || resultado.JaDisponibilizada)
            ? new AutomationPlaceholderResult("Sucesso", $"{Path.GetFileName(pdfPath)} carregado e disponibilizado no ePol {numeroEpol}.")
            : new AutomationPlaceholderResult("Falha", resultado.Erro ?? resultado.Mensagem ?? "A peça carregada não foi disponibilizada.");
    }

    /// <summary>
    /// Shared runner for scripts that return the certificate result shape; a null parse is replaced
    /// by a result with Erro, so callers get no null.
    /// </summary>
    private async Task<DisponibilizarCertidaoMovimentacaoResultado> ExecutarAsync(IBrowserAutomationService epol, string script, string origem)
    {
        var raw = await epol.ExecuteScriptAwaitingPromiseAsync(script);
        var resultado = EpolPecasDownloadService.DeserializeWebView2Result<DisponibilizarCertidaoMovimentacaoResultado>(raw)
            ?? new DisponibilizarCertidaoMovimentacaoResultado { Erro = "Não foi possível interpretar o retorno do script do ePol." };

        // Only the first eight script log entries reach the logger, which bounds output when a
        // scan walks many pages.
        foreach (var item in resultado.Log.Take(8))
            _logger.Info($"{origem}: {item}");
        if (resultado.Ok)
            _logger.Info($"{origem}: {resultado.Mensagem}");
        else
            _logger.Warning($"{origem}: {resultado.Erro ?? resultado.Mensagem}");
        return resultado;
    }

    // ===================================================================
    // Scripts
    // ===================================================================

    /// <summary>
    /// Ações sobre as linhas da lista de peças, coladas depois de EpolPecasDownloadService.CommonScript().
    /// </summary>
    private static string AcoesPecaScript() => """
  function linhaDisponibilizada(tr) {
    const texto = normalizar(tr?.innerText || '');
    return texto.includes('disponibilizad') && !texto.includes('nao disponibilizad');
  }

  function localizarLinha(linha) {
    const folha = extrairFolhaDaLinha(linha);
    return () => obterLinhasPecas().find(tr => tr === linha || (linha.id && tr.id === linha.id) || (folha && extrairFolhaDaLinha(tr) === folha)) || null;
  }

  function houveSucesso() {
    return [...document.querySelectorAll('#toast-container .toast, .toast-success, .alert-success, .cg-notify-message, [role="alert"]')]
      .some(el => elementoVisivel(el) && normalizar(el.innerText || el.textContent).includes('sucesso'));
  }

  function acaoPorTexto(raiz, termo) {
    return [...(raiz || document).querySelectorAll('a, button, [role="menuitem"]')]
      .find(el => !elementoDesabilitado(el) && normalizar(textoElementoCompleto(el)).includes(termo)) || null;
  }

  function botaoPorTexto(textos) {
    return [...document.querySelectorAll('button, a, input[type="submit"], input[type="button"]')]
      .find(el => elementoVisivel(el) && !elementoDesabilitado(el) && textos.includes(normalizar(el.innerText || el.value))) || null;
  }

  function campoPorRotulo(termos) {
    return [...document.querySelectorAll('input:not([type="hidden"]):not([type="file"]):not([type="checkbox"]), textarea')]
      .filter(elementoVisivel)
      .find(el => {
        const rotulo = normalizar([el.placeholder, el.name, el.id, el.getAttribute('aria-label'), el.labels?.[0]?.innerText,
          el.closest('.form-group')?.querySelector('label')?.innerText].join(' '));
        return termos.some(termo => rotulo.includes(termo));
      }) || null;
  }

  function preencherCampo(el, valor) {
    el.focus();
    const setter = Object.getOwnPropertyDescriptor(Object.getPrototypeOf(el), 'value')?.set;
    if (setter) setter.call(el, valor); else el.value = valor;
    ['input', 'change', 'blur'].forEach(tipo => el.dispatchEvent(new Event(tipo, { bubbles: true })));
  }

  async function clicar(el) {
    if (!clickAngular(el)) cliqueUnico(el);
    await esperar(600);
    await esperarAngularQuieto(3000);
  }

  async function confirmarModal() {
    const botao = await esperarCondicao(() => document.querySelector('#button-modal-confirmar:not([disabled])') ||
      botaoPorTexto(['sim', 'confirmar', 'ok']), 6000, 250);
    if (botao) await clicar(botao);
  }

  async function disponibilizarPeca(linha) {
    const localizar = localizarLinha(linha);
    let acao = acaoPorTexto(linha, 'disponibilizar');
    if (!acao) {
      const menu = linha.querySelector('.dropdown-toggle, [dropdown-toggle], [uib-dropdown-toggle]');
      if (menu) await clicar(menu);
      acao = await esperarCondicao(() => acaoPorTexto(linha, 'disponibilizar') ||
        acaoPorTexto(document.querySelector('.open > .dropdown-menu, .dropdown-menu.show'), 'disponibilizar'), 5000, 250);
    }
    if (!acao) throw new Error('Ação Disponibilizar não encontrada na linha da peça.');
    registrar('Disponibilizando peça', limparTexto(linha.innerText).slice(0, 160));
    await clicar(acao);
    await confirmarModal();
    if (!await esperarCondicao(() => houveSucesso() || linhaDisponibilizada(localizar()), 15000, 300))
      throw new Error('O ePol não confirmou a disponibilização da peça.');
  }
""";

    /// <summary>
    /// Visits at most 100 pages, keyed by page number plus table signature, so a pager that stays
    /// put or loops back ends the scan as complete. A row matches when its normalized text mentions
    /// manifestação and carregada pelo judiciário, its first dd/mm/yyyy date is on or after the
    /// limit, and it has no CNJ number, there is no filter, or the digits are equal. For example,
    /// the filter "1234567-89.1234.5.67.8901" becomes "12345678912345678901", so an undotted row
    /// number still matches. Not found counts as ok only after a complete scan.
    /// </summary>
    private static string BuildManifestacaoJudiciarioScript(string configJson) => $$"""
(async function disponibilizarManifestacaoJudiciarioEpol(config) {
{{EpolPecasDownloadService.CommonScript()}}
{{AcoesPecaScript()}}
  const limite = new Date();
  limite.setHours(0, 0, 0, 0);
  limite.setDate(limite.getDate() - config.dias);
  const processo = String(config.processo || '').replace(/\D/g, '');

  function linhaEhManifestacaoRecente(tr) {
    const texto = limparTexto(tr.innerText);
    const data = texto.match(/(\d{2})\/(\d{2})\/(\d{4})/);
    const cnj = texto.match(/\d{7}-?\d{2}\.?\d{4}\.?\d\.?\d{2}\.?\d{4}/);
    return normalizar(texto).includes('manifestacao') &&
      normalizar(texto).includes('carregada pelo judiciario') &&
      !!data && new Date(Number(data[3]), Number(data[2]) - 1, Number(data[1])) >= limite &&
      (!processo || !cnj || cnj[0].replace(/\D/g, '') === processo);
  }

  const resultado = { ok: false, encontrada: false, buscaCompleta: false, jaDisponibilizada: false, disponibilizado: false, etapa: 'busca', log };
  try {
    await esperarAngularQuieto(3000);
    if (!await abrirListaPecasSePossivel()) throw new Error('Não foi possível abrir a lista de peças do caso.');
    await esperarCondicao(() => obterLinhasPecas().length > 0, 10000, 250);
    await irParaPrimeiraPagina();

    let linha = null;
    const paginasVisitadas = new Set();
    while (paginasVisitadas.size < 100) {
      const chave = `${obterPaginaAtual()}|${obterAssinaturaTabela()}`;
      if (paginasVisitadas.has(chave)) { resultado.buscaCompleta = true; break; }
      paginasVisitadas.add(chave);
      linha = obterLinhasPecas().find(linhaEhManifestacaoRecente) || null;
      if (linha) break;
      const proximo = encontrarBotaoProximoPecas();
      if (!proximo) { resultado.buscaCompleta = true; break; }
      if (!await clicarPaginacaoEEsperar(proximo, 'Próximo')) break;
    }

    if (!linha) {
      resultado.ok = resultado.buscaCompleta;
      resultado.mensagem = 'Manifestação carregada pelo Judiciário não encontrada nos últimos 7 dias.';
      if (!resultado.buscaCompleta) resultado.erro = `Varredura das peças interrompida após ${paginasVisitadas.size} página(s).`;
      return resultado;
    }

    resultado.encontrada = true;
    resultado.buscaCompleta = true;
    registrar('Manifestação encontrada', limparTexto(linha.innerText).slice(0, 220));
    if (linhaDisponibilizada(linha)) {
      resultado.jaDisponibilizada = true;
      resultado.mensagem = 'Manifestação carregada pelo Judiciário já estava disponibilizada.';
    } else {
      resultado.etapa = 'disponibilizar';
      await disponibilizarPeca(linha);
      resultado.disponibilizado = true;
      resultado.mensagem = 'Manifestação carregada pelo Judiciário disponibilizada.';
    }
    resultado.ok = true;
    return resultado;
  } catch (erro) {
    resultado.ok = false;
    resultado.erro = erro?.message || String(erro);
    return resultado;
  }
})({{configJson}});
""";

    /// <summary>
    /// Before creating, records the highest folio on the first page, then waits up to 30 s for a
    /// movement-certificate row above it and takes the highest. Without creating, it takes the
    /// highest-folio certificate on the first page; rows without a folio count as 0 and are never
    /// picked. The template must equal the normalized text, and an &lt;option&gt; is chosen by
    /// setting selected and firing change on its parent. The return navigation is deferred with
    /// setTimeout 0 so the result is returned first, and it runs after errors too.
    /// </summary>
    private static string BuildCertidaoModeloScript(string configJson) => $$"""
(async function disponibilizarCertidaoMovimentacaoEpol(config) {
{{EpolPecasDownloadService.CommonScript()}}
{{AcoesPecaScript()}}
  const urlRetorno = config.urlRetorno || location.href;
  const desejado = normalizar(config.textoTemplateDesejado);
  const resultado = { ok: false, encontrada: false, jaDisponibilizada: false, disponibilizado: false, etapa: 'pecas', urlRetorno, log };

  function maiorFolhaPagina() {
    return Math.max(0, ...obterLinhasPecas().map(extrairFolhaDaLinha).filter(Number.isFinite));
  }

  function certidaoMaisRecente(folhaMinima) {
    return obterLinhasPecas()
      .filter(tr => linhaEhCertidaoMovimentacao(tr) && (extrairFolhaDaLinha(tr) || 0) > folhaMinima)
      .sort((a, b) => (extrairFolhaDaLinha(b) || 0) - (extrairFolhaDaLinha(a) || 0))[0] || null;
  }

  try {
    await esperarAngularQuieto(3000);
    if (!await abrirListaPecasSePossivel()) throw new Error('Não foi possível abrir a lista de peças do caso.');
    await esperarCondicao(() => obterLinhasPecas().length > 0, 10000, 250);
    await irParaPrimeiraPagina();

    let linha = null;
    if (config.criar) {
      const folhaAntes = maiorFolhaPagina();
      resultado.etapa = 'modelo';
      const adicionar = document.querySelector('#adicionar-peca-caso') || acaoPorTexto(document, 'adicionar peca');
      if (!adicionar) throw new Error('Botão de adicionar peça não encontrado.');
      await clicar(adicionar);
      const busca = await esperarCondicao(() => campoPorRotulo(['modelo', 'pesquis', 'buscar']), 15000, 250);
      if (!busca) throw new Error('Campo de busca de modelo não encontrado.');
      preencherCampo(busca, config.textoBuscaTemplate);
      await esperarAngularQuieto(3000);
      const modelo = await esperarCondicao(() => [...document.querySelectorAll('li, a, td, label, span, option')]
        .filter(el => el.tagName === 'OPTION' || elementoVisivel(el))
        .find(el => normalizar(el.innerText || el.textContent) === desejado), 15000, 300);
      if (!modelo) throw new Error(`Modelo "${config.textoTemplateDesejado}" não encontrado.`);
      if (modelo.tagName === 'OPTION') {
        modelo.selected = true;
        modelo.parentElement.dispatchEvent(new Event('change', { bubbles: true }));
      } else {
        await clicar(modelo);
      }
      registrar('Modelo selecionado', config.textoTemplateDesejado);

      resultado.etapa = 'salvar';
      const salvar = await esperarCondicao(() => botaoPorTexto(['salvar', 'gerar', 'incluir', 'assinar', 'salvar e assinar']), 15000, 250);
      if (!salvar) throw new Error('Botão Salvar da certidão não encontrado.');
      await clicar(salvar);
      await confirmarModal();
      await abrirListaPecasSePossivel();
      linha = await esperarCondicao(() => certidaoMaisRecente(folhaAntes), 30000, 500);
      if (!linha) throw new Error('A certidão gerada não apareceu na lista de peças.');
    } else {
      linha = certidaoMaisRecente(0);
      if (!linha) throw new Error('Certidão de movimentação não encontrada na lista de peças.');
    }

    resultado.encontrada = true;
    registrar('Certidão', limparTexto(linha.innerText).slice(0, 220));
    if (linhaDisponibilizada(linha)) {
      resultado.jaDisponibilizada = true;
      resultado.mensagem = 'A certidão de movimentação já estava disponibilizada.';
    } else if (config.executarDisponibilizacao) {
      resultado.etapa = 'disponibilizar';
      await disponibilizarPeca(linha);
      resultado.disponibilizado = true;
      resultado.mensagem = 'Certidão de movimentação disponibilizada.';
    } else {
      resultado.mensagem = 'Certidão de movimentação gerada, sem disponibilização.';
    }
    resultado.etapa = 'concluido';
    resultado.ok = true;
  } catch (erro) {
    resultado.erro = erro?.message || String(erro);
  }

  if (config.voltarParaCasoAoFinal && location.href !== urlRetorno)
    setTimeout(() => { location.href = urlRetorno; }, 0);
  return resultado;
})({{configJson}});
""";

    /// <summary>
    /// Opens the case menu, accepts either "renovar prazo" or "prorrogar prazo", fills the day
    /// count, then reads the "a partir de" field back once Angular settles. With a requested date,
    /// dataOk requires an exact match; otherwise any dd/mm/yyyy shape passes, and dataOk never
    /// changes ok. When confirming, a success toast must appear within 15 s, or the script throws
    /// and ok stays false.
    /// </summary>
    private static string BuildRenovarPrazoScript(string configJson) => $$"""
(async function renovarPrazoEpol(config) {
{{EpolPecasDownloadService.CommonScript()}}
{{AcoesPecaScript()}}
  const resultado = { ok: false, confirmado: false, dataOk: false, valorDataAtual: '', etapa: 'menu', log };
  try {
    await esperarAngularQuieto(3000);
    const menu = await esperarCondicao(() => document.querySelector('#single-button'), 15000, 250);
    if (!menu) throw new Error('Menu do caso não encontrado.');
    await clicar(menu);
    const opcao = await esperarCondicao(() => acaoPorTexto(document, 'renovar prazo') || acaoPorTexto(document, 'prorrogar prazo'), 5000, 250);
    if (!opcao) throw new Error('Opção Renovar prazo não encontrada no menu do caso.');
    await clicar(opcao);

    resultado.etapa = 'formulario';
    const dias = await esperarCondicao(() => campoPorRotulo(['dias', 'quantidade']), 15000, 250);
    if (!dias) throw new Error('Campo de quantidade de dias não encontrado.');
    preencherCampo(dias, String(config.quantidadeDias));
    const data = campoPorRotulo(['a partir', 'data']);
    if (!data) throw new Error('Campo "a partir de" não encontrado.');
    if (config.dataAPartir) preencherCampo(data, config.dataAPartir);
    await esperarAngularQuieto(2000);
    resultado.valorDataAtual = limparTexto(data.value);
    resultado.dataOk = config.dataAPartir
      ? resultado.valorDataAtual === config.dataAPartir
      : /^\d{2}\/\d{2}\/\d{4}$/.test(resultado.valorDataAtual);
    registrar('Data a partir de', resultado.valorDataAtual);
    resultado.dataAPartir = resultado.valorDataAtual;

    if (config.confirmar) {
      resultado.etapa = 'confirmar';
      const salvar = botaoPorTexto(['salvar', 'renovar', 'prorrogar', 'confirmar']);
      if (!salvar) throw new Error('Botão de confirmação da renovação não encontrado.');
      await clicar(salvar);
      await confirmarModal();
      resultado.confirmado = !!await esperarCondicao(houveSucesso, 15000, 300);
      if (!resultado.confirmado) throw new Error('O ePol não confirmou a renovação do prazo.');
    }
    resultado.etapa = 'concluido';
    resultado.ok = true;
  } catch (erro) {
    resultado.erro = erro?.message || String(erro);
  }
  return resultado;
})({{configJson}});
""";

    /// <summary>
    /// Moves to the first piece page before reading folios, so the stored maximum comes from that
    /// page. Opening counts as done once any file input exists, waiting up to 15 s; the returned
    /// object has only ok, mensagem or erro, and log.
    /// </summary>
    private static string BuildAbrirCarregamentoPecaScript() => $$"""
(async function abrirCarregamentoPecaEpol() {
{{EpolPecasDownloadService.CommonScript()}}
{{AcoesPecaScript()}}
  try {
    await esperarAngularQuieto(3000);
    if (!await abrirListaPecasSePossivel()) throw new Error('Não foi possível abrir a lista de peças do caso.');
    await irParaPrimeiraPagina();
    window.__solvalioFolhaAntesUpload = Math.max(0, ...obterLinhasPecas().map(extrairFolhaDaLinha).filter(Number.isFinite));
    const adicionar = document.querySelector('#adicionar-peca-caso') || acaoPorTexto(document, 'adicionar peca');
    if (!adicionar) throw new Error('Botão de adicionar peça não encontrado.');
    await clicar(adicionar);
    if (!await esperarCondicao(() => document.querySelector('input[type="file"]'), 15000, 250))
      throw new Error('Campo de arquivo da nova peça não apareceu.');
    return { ok: true, mensagem: 'Formulário de nova peça aberto.', log };
  } catch (erro) {
    return { ok: false, erro: erro?.message || String(erro), log };
  }
})();
""";

    /// <summary>
    /// Fires input and change on the last connected file input that holds files, since the file was
    /// set from outside the page. Without a description field, saving goes on and only a log line
    /// is added. The new piece is the first row whose folio is above the stored maximum, awaited up
    /// to 60 s; a missing window variable gives a threshold of 0. The message says the piece was
    /// made available even when it already was.
    /// </summary>
    private static string BuildConcluirCarregamentoPecaScript(string configJson) => $$"""
(async function concluirCarregamentoPecaEpol(config) {
{{EpolPecasDownloadService.CommonScript()}}
{{AcoesPecaScript()}}
  const resultado = { ok: false, encontrada: false, jaDisponibilizada: false, disponibilizado: false, etapa: 'arquivo', log };
  try {
    const input = [...document.querySelectorAll('input[type="file"]')].filter(el => el.isConnected && el.files?.length).at(-1);
    if (!input) throw new Error('O PDF não foi carregado no campo de arquivo.');
    input.dispatchEvent(new Event('input', { bubbles: true, composed: true }));
    input.dispatchEvent(new Event('change', { bubbles: true, composed: true }));
    await esperarAngularQuieto(3000);

    resultado.etapa = 'salvar';
    const descricao = campoPorRotulo(['descri', 'nome da peca', 'titulo']);
    if (descricao) preencherCampo(descricao, config.descricao);
    else registrar('Campo de descrição não encontrado.');
    const salvar = await esperarCondicao(() => botaoPorTexto(['salvar', 'enviar', 'incluir', 'carregar', 'confirmar']), 15000, 250);
    if (!salvar) throw new Error('Botão Salvar da nova peça não encontrado.');
    await clicar(salvar);
    await confirmarModal();

    resultado.etapa = 'lista';
    await abrirListaPecasSePossivel();
    const folhaAntes = Number(window.__solvalioFolhaAntesUpload || 0);
    const linha = await esperarCondicao(() => obterLinhasPecas().find(tr => (extrairFolhaDaLinha(tr) || 0) > folhaAntes), 60000, 500);
    if (!linha) throw new Error('A peça carregada não apareceu na lista de peças.');
    resultado.encontrada = true;
    registrar('Peça carregada', limparTexto(linha.innerText).slice(0, 220));

    resultado.etapa = 'disponibilizar';
    if (linhaDisponibilizada(linha)) resultado.jaDisponibilizada = true;
    else {
      await disponibilizarPeca(linha);
      resultado.disponibilizado = true;
    }
    resultado.mensagem = 'Peça carregada e disponibilizada.';
    resultado.ok = true;
  } catch (erro) {
    resultado.erro = erro?.message || String(erro);
  }
  return resultado;
})({{configJson}});
""";
}
