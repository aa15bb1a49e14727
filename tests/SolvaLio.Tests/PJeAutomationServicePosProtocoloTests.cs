/*
 * Runs the post-protocol, ePol case and PJe document operations of PJeAutomationService against a
 * FakeBrowser whose reply is picked from the text of each script it receives. Each test builds the
 * pair with Criar, calls one or more public async methods, and then checks two things: the typed
 * result record and the scripts the browser recorded. The replies are raw JSON, so the tests show
 * how status, message, logs and data fields become Ok, Erro, Log and typed properties. They also
 * show which failures stop a flow before later scripts are sent.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

/// <summary>
/// The post-protocol, ePol case and PJe document operations, each run through its public method
/// against a fake page; every script they send passes node --check.
/// </summary>
public sealed class PJeAutomationServicePosProtocoloTests
{
    /// <summary>
    /// Returns the service together with its browser, so a test can call the service and afterwards
    /// read browser.Scripts. The browser has to be attached through SetBrowserAutomation, because
    /// the last test shows that a service without one throws InvalidOperationException.
    /// </summary>
    private static (PJeAutomationService Service, FakeBrowser Browser) Criar(Func<string, string> answer)
    {
        var browser = new FakeBrowser(answer);
        var service = new PJeAutomationService(new Logger(), new AppSettings { ActionDelayMilliseconds = 0 });
        service.SetBrowserAutomation(browser);
        return (service, browser);
    }

    /// <summary>
    /// Sees only the scripts recorded so far, so it is called after the operations under test. The
    /// juntada test filters out the Runtime. and DOM. command strings and does not use this helper.
    /// </summary>
    private static void AssertScriptsValidos(FakeBrowser browser)
    {
        foreach (var script in browser.Scripts)
            Js.AssertValidSyntax(script);
    }

    [Fact]
    public async Task ExtrairDadosProtocolo_MapeiaDadosDaTelaEFalha()
    {
        // One reply serves every script, so success depends only on its data block; the nested
        // dados object comes back keyed by its labels in DadosBrutos.
        var (service, browser) = Criar(_ => """
            {"status":"success","message":"ok","logs":["l1"],"data":{"numeroProcesso":"5000123-45.2024.4.03.6134","orgaoJulgador":"1ª Vara Federal de Americana","jurisdicao":"Subseção Judiciária de Americana","numeroRepresentacao":"2024.0012345","dados":{"Órgão julgador":"1ª Vara Federal de Americana"}}}
            """);
        var dados = await service.ExtrairDadosProtocoloPjeAsync(CancellationToken.None);

        Assert.True(dados.Ok);
        Assert.Equal("5000123-45.2024.4.03.6134", dados.NumeroProcesso);
        Assert.Equal("1ª Vara Federal de Americana", dados.OrgaoJulgador);
        Assert.Equal("Subseção Judiciária de Americana", dados.Jurisdicao);
        Assert.Equal("2024.0012345", dados.NumeroRepresentacao);
        Assert.Equal("1ª Vara Federal de Americana", dados.DadosBrutos!["Órgão julgador"]);
        AssertScriptsValidos(browser);

        // A not_found status with no data maps to Ok false, with the message copied into Erro; its
        // browser is discarded because no script check follows.
        var (falha, _) = Criar(_ => """{"status":"not_found","message":"Tela pós-protocolo não exibiu o número."}""");
        var semDados = await falha.ExtrairDadosProtocoloPjeAsync(CancellationToken.None);
        Assert.False(semDados.Ok);
        Assert.Equal("Tela pós-protocolo não exibiu o número.", semDados.Erro);
    }

    [Fact]
    public async Task TelaDeProtocolo_FecharSalvarComprovanteESalvarNoVisualizador()
    {
        // The comprovante script gets a success with an empty urlComprovante, the PDF viewer's
        // #save script gets not_found, and every other script, the close script among them, gets
        // fechado true.
        var (service, browser) = Criar(script => script.Contains("salvar comprovante")
            ? """{"status":"success","message":"Botão SALVAR COMPROVANTE acionado.","logs":["a"],"data":{"botaoEncontrado":true,"botaoAcionado":true,"urlComprovante":""}}"""
            : script.Contains("#save")
                ? """{"status":"not_found","message":"Botão #save do visualizador de PDF não encontrado."}"""
                : """{"status":"success","message":"ok","logs":[],"data":{"fechado":true}}""");

        var fechar = await service.FecharTelaProtocoloPjeAsync(CancellationToken.None);
        var salvar = await service.AcionarSalvarComprovanteProtocoloPjeAsync("5000123 - Vara.pdf", CancellationToken.None);
        var viewer = await service.AcionarSalvarNoPdfViewerAsync(CancellationToken.None);

        Assert.True(fechar.Ok && fechar.Fechado);
        Assert.True(salvar.Ok && salvar.BotaoEncontrado && salvar.BotaoAcionado);
        // An empty urlComprovante in the reply becomes null, not an empty string.
        Assert.Null(salvar.UrlComprovante);
        Assert.Equal(["a"], salvar.Log!);
        // The viewer's not_found comes back as the Result text Falha rather than as an exception.
        Assert.Equal("Falha", viewer.Result);
        AssertScriptsValidos(browser);
    }

    [Fact]
    public async Task AtualizarAndamentoEpol_EnviaOsDadosDoPjeEMapeiaResposta()
    {
        // Kept in a variable so the unchanged reply can be compared with RawJson below.
        var raw = """{"status":"error","message":"O ePol não confirmou o salvamento do Andamento Processual."}""";
        var (service, browser) = Criar(_ => raw);
        // The court name contains an apostrophe, so the syntax check at the end also covers how
        // that value is quoted inside the generated script.
        var dados = new PjeProtocoloResult(true, null, "5000123-45.2024.4.03.6134", "Americana", "1ª Vara O'Brien");

        var resultado = await service.AtualizarAndamentoProcessualEpolAsync(dados, CancellationToken.None);

        Assert.False(resultado.Ok);
        Assert.Equal("O ePol não confirmou o salvamento do Andamento Processual.", resultado.Erro);
        Assert.Equal(raw, resultado.RawJson);
        // Single() also proves that exactly one script was sent, carrying the process number.
        Assert.Contains("5000123-45.2024.4.03.6134", browser.Scripts.Single());
        AssertScriptsValidos(browser);
    }

    [Fact]
    public async Task TermoRemessa_AbreJuntadaEEscreveOTermo_OuFicaPendenteSemTipo()
    {
        // The juntada form is opened by the script that mentions linkAbaIncluirPeticoes; the
        // second script writes and signs the term and reports the editor, text and pencil flags.
        var (service, browser) = Criar(script => script.Contains("linkAbaIncluirPeticoes")
            ? """{"status":"success","message":"Formulário de juntada de documentos aberto.","logs":["juntada"]}"""
            : """{"status":"success","message":"Termo assinado.","logs":["termo"],"data":{"ok":true,"tipoDocumento":"Termo de Remessa","editorTextoSelecionado":true,"textoPreenchido":true,"botaoLapisClicado":true}}""");

        var termo = await service.GerarTermoRemessaEscritoPjeAsync("5000123-45.2024.4.03.6134", "Termo de Remessa", "Remessa ao MPF", "Remetam-se os autos ao MPF.", CancellationToken.None);

        Assert.True(termo.Ok);
        Assert.Equal("Termo de Remessa", termo.TipoDocumento);
        Assert.True(termo.EditorTextoSelecionado && termo.TextoPreenchido && termo.BotaoLapisClicado);
        // The logs of both scripts are joined in the order they ran.
        Assert.Equal(["juntada", "termo"], termo.Log!);
        Assert.Equal(2, browser.Scripts.Count);
        AssertScriptsValidos(browser);

        // With an empty document type and description, the call returns PendenteMapeamento and
        // sends nothing, because the script count stays at the 2 of the first call.
        var pendente = await service.GerarTermoRemessaEscritoPjeAsync("5000123-45.2024.4.03.6134", "", "", "texto", CancellationToken.None);
        Assert.False(pendente.Ok);
        Assert.True(pendente.PendenteMapeamento);
        Assert.Equal(2, browser.Scripts.Count);
    }

    [Fact]
    public async Task JuntarDocumento_EnviaPrincipalEAnexosEAssina_EParaNaPrimeiraFalha()
    {
        // A Runtime.evaluate command gets an objectId, a DOM.setFileInputFiles command gets an
        // empty object, and every page script succeeds with ok true.
        var (service, browser) = Criar(script => script.StartsWith("Runtime.evaluate")
            ? """{"result":{"objectId":"obj-1"}}"""
            : script.StartsWith("DOM.setFileInputFiles") ? "{}" : """{"status":"success","message":"ok","logs":[],"ok":true}""");
        // The request carries the main PDF, the case and process numbers, the suffix " - fls. 1 a
        // 10" and two attachment paths.
        var request = new MovimentacaoRequest("/tmp/2024.0012345.pdf", "2024.0012345", "5000123-45.2024.4.03.6134", "1º Grau", "101", " - fls. 1 a 10",
            ["/tmp/2024.0012345 - parte 1.pdf", "/tmp/2024.0012345 - parte 2.pdf"]);

        var resultado = await service.JuntarDocumentoProcessoAsync(request, "Inquérito Policial", CancellationToken.None);

        Assert.True(PJeAutomationService.JuntadaConcluida(resultado));
        Assert.Contains(browser.Scripts, s => s.StartsWith("DOM.setFileInputFiles") && s.Contains("parte 2.pdf"));
        // The first script names the first attachment by its file name without .pdf plus the
        // suffix: "2024.0012345 - parte 1" followed by " - fls. 1 a 10".
        Assert.Contains("2024.0012345 - parte 1 - fls. 1 a 10", browser.Scripts[0]);
        // The Runtime. and DOM. entries are command strings, not JavaScript, so only page scripts
        // are syntax-checked.
        foreach (var script in browser.Scripts.Where(s => !s.StartsWith("Runtime.") && !s.StartsWith("DOM.")))
            Js.AssertValidSyntax(script);

        // When the very first script reports not_found, the result is "Juntada não aberta" and no
        // later script is sent, as Assert.Single shows.
        var (semJuntada, browserFalha) = Criar(_ => """{"status":"not_found","message":"Menu Juntar documentos não encontrado nos autos."}""");
        var falha = await semJuntada.JuntarDocumentoProcessoAsync(request, "Inquérito Policial", CancellationToken.None);
        Assert.Equal("Juntada não aberta", falha.Result);
        Assert.Single(browserFalha.Scripts);

        // Only the script that waits for "Upload concluído" times out, so the run gets past the
        // opening and file steps and stops at the upload.
        var (semUpload, _) = Criar(script => script.Contains("Upload concluído")
            ? """{"status":"timeout","message":"Upload não concluído."}"""
            : script.StartsWith("Runtime.evaluate") ? """{"result":{"objectId":"obj-1"}}""" : """{"status":"success","message":"ok","logs":[]}""");
        var uploadFalhou = await semUpload.JuntarDocumentoProcessoAsync(request, "Inquérito Policial", CancellationToken.None);
        Assert.Equal("Upload não concluído", uploadFalhou.Result);
        Assert.False(PJeAutomationService.JuntadaConcluida(uploadFalhou));
    }

    [Fact]
    public async Task CasoEpol_CapturaAlimentaAMovimentacaoEMapeiaConcluidoOuErro()
    {
        // executarMovimentacao scripts answer with a bare JSON string prefixed by "concluido:" or
        // "erro:"; the one containing "ENTRADA" fails and the exit succeeds, while any other
        // script is the case capture.
        var (service, browser) = Criar(script => script.Contains("executarMovimentacao")
            ? (script.Contains("\"ENTRADA\"") ? "\"erro: Campo Prazo (dias) da entrada nao encontrado.\"" : "\"concluido: Procedimento movimentado com sucesso\"")
            : """{"status":"success","message":"ok","logs":[],"data":{"numeroEpol":"2024.0012345","processo":"5000123-45.2024.4.03.6134","estado":"Em Cartório - Cota a Cumprir","tipificacaoPenal":"Art. 171"}}""");

        // The capture also stores CurrentEpolCaseInfo, which is checked below and whose Estado
        // feeds the entry request.
        var caso = await service.CapturarDadosCasoEpolAsync(CancellationToken.None, "2024.0012345");
        var saida = await service.ExecutarMovimentacaoEpolAsync(
            new EpolMovimentacaoRequest("link", "1", EpolMovimentacaoRulesService.TipoRelatado, "101", EpolMovimentacaoRulesService.TermoRelatadoPreso), CancellationToken.None);
        var entrada = await service.ExecutarEntradaEpolAsync(
            new EpolEntradaMovimentacaoRequest("link", "5000123-45.2024.4.03.6134", 30, caso.Estado), CancellationToken.None);

        Assert.Equal(new EpolCaseInfo("Em Cartório - Cota a Cumprir", "5000123-45.2024.4.03.6134", "2024.0012345", "Art. 171"), service.CurrentEpolCaseInfo);
        // The prefix decides Result ("concluido:" gives Concluído, "erro:" gives Falha), and the
        // text after it becomes Observation.
        Assert.Equal(("Concluído", "Procedimento movimentado com sucesso"), (saida.Result, saida.Observation));
        Assert.Equal(("Falha", "Campo Prazo (dias) da entrada nao encontrado."), (entrada.Result, entrada.Observation));
        // Scripts[1] is the exit script; the process number appears in it as a quoted JSON string.
        Assert.Contains("\"5000123-45.2024.4.03.6134\"", browser.Scripts[1]);
        // The captured state "Em Cartório - Cota a Cumprir" leads the entry script to name
        // TipoEntradaCotaCumprir, which is compared in its JSON-serialized form.
        Assert.Contains(System.Text.Json.JsonSerializer.Serialize(EpolMovimentacaoRulesService.TipoEntradaCotaCumprir), browser.Scripts[2]);
        // The 30-day term is written into the script as a literal, so the condition reads (30 >
        // 0).
        Assert.Contains("if (30 > 0)", browser.Scripts[2]);
        AssertScriptsValidos(browser);
    }

    [Fact]
    public async Task TiposPenaisETarefa_MapeiamItensEEtapas()
    {
        // The script containing "progresso" is the task completion, which fails at the
        // localizar_tarefa step; every other script reads the penal types.
        var (service, browser) = Criar(script => script.Contains("progresso")
            ? """{"status":"not_found","message":"Tarefa pendente do caso 2024.0012345 não encontrada.","logs":[],"data":{"tarefaEncontrada":false,"etapa":"localizar_tarefa"}}"""
            : """{"status":"success","message":"1 lida","logs":[],"data":{"documentoId":"987","itens":[{"lei":"CP","tipificacao":"Art. 171 - Estelionato","penaMaxima":"5 anos","textoCompleto":"CP Art. 171 - Estelionato 5 anos"}]}}""");

        var tipos = await service.CapturarTiposPenaisDoCasoAsync(CancellationToken.None);
        var tarefa = await service.ConcluirTarefaPosRemessaAsync("2024.0012345", EpolMovimentacaoRulesService.TipoApreciacao, "", save: true, CancellationToken.None);

        Assert.True(tipos.Ok);
        Assert.Equal("987", tipos.DocumentoId);
        Assert.Equal(new EpolTipoPenalItem("CP", "Art. 171 - Estelionato", "5 anos", "CP Art. 171 - Estelionato 5 anos"), tipos.TiposPenais.Single());
        // A not_found task leaves all three of Ok, TarefaEncontrada and Salvo false.
        Assert.False(tarefa.Ok || tarefa.TarefaEncontrada || tarefa.Salvo);
        Assert.Equal(("2024.0012345", "localizar_tarefa"), (tarefa.NumeroCasoEpol, tarefa.Etapa));
        Assert.Equal("Tarefa pendente do caso 2024.0012345 não encontrada.", tarefa.Erro);
        AssertScriptsValidos(browser);
    }

    [Fact]
    public async Task DownloadPrazoDeferido_UsaPrazoDoDocumentoOuOSugerido_ESemDocumentoRecente()
    {
        // Replies are used in call order, one per script, so each call must send exactly one
        // script, or Dequeue would run out.
        var respostas = new Queue<string>([
            """{"status":"success","message":"ok","logs":[],"data":{"documentoEncontrado":true,"titulo":"Decisão - prazo deferido 60 dias","prazoDias":60,"documentoUrl":"https://pje1g.trf3.jus.br/pje/documento/1"}}""",
            """{"status":"success","message":"ok","logs":[],"data":{"documentoEncontrado":true,"downloadAcionado":true,"titulo":"Despacho","prazoDias":0}}""",
            """{"status":"not_found","message":"Nenhum documento recente de prazo deferido nos autos.","logs":[],"data":{"documentoEncontrado":false}}"""]);
        var (service, browser) = Criar(_ => respostas.Dequeue());

        var comUrl = await service.AcionarDownloadDocumentoPrazoDeferidoRecenteAsync(90, CancellationToken.None);
        var download = await service.AcionarDownloadDocumentoPrazoDeferidoRecenteAsync(90, CancellationToken.None);
        var nenhum = await service.AcionarDownloadDocumentoPrazoDeferidoRecenteAsync(90, CancellationToken.None);

        // The first reply carries 60 days and a document URL with no downloadAcionado, so
        // PrazoDias stays 60 and DownloadAcionado is false.
        Assert.Equal((true, 60, "https://pje1g.trf3.jus.br/pje/documento/1", false), (comUrl.Ok, comUrl.PrazoDias, comUrl.DocumentoUrl, comUrl.DownloadAcionado));
        // The second reply has prazoDias 0, so PrazoDias falls back to the 90 passed in.
        Assert.Equal((true, 90, true), (download.Ok, download.PrazoDias, download.DownloadAcionado));
        // not_found with documentoEncontrado false sets SemDocumentoRecente instead of being a
        // plain failure.
        Assert.Equal((false, true), (nenhum.Ok, nenhum.SemDocumentoRecente));
        AssertScriptsValidos(browser);
    }

    [Fact]
    public async Task SemNavegador_OperacaoLancaInvalidOperation()
    {
        // SetBrowserAutomation is never called here.
        var service = new PJeAutomationService(new Logger(), new AppSettings());

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ExtrairDadosProtocoloPjeAsync(CancellationToken.None));
    }
}
