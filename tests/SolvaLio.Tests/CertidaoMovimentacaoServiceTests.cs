/*
 * Tests the ePol certificate and document services with fake browsers that answer by script
 * content, and in one case with a real Chrome page. They cover how page JSON maps to result flags,
 * and which template and create flag a remittance term leads to. They also cover the CDP steps of
 * a PDF upload, deadline renewal, and making only the newest judiciary manifestation of a process
 * available.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class CertidaoMovimentacaoServiceTests
{
    /// <summary>
    /// One instance is shared across tests; each test passes its own browser.
    /// </summary>
    private static readonly CertidaoMovimentacaoService Service = new(new Logger());

    /// <summary>
    /// A full success reply maps to Ok, Disponibilizado and Encontrada; text that is not JSON gives
    /// all four flags false.
    /// </summary>
    [Theory]
    [InlineData("""{"ok":true,"encontrada":true,"buscaCompleta":true,"disponibilizado":true,"log":["Manifestação encontrada"]}""", true, true, false, true)]
    [InlineData("not json", false, false, false, false)]
    public async Task ManifestacaoDeferidaJudiciario_MapeiaOResultadoDaPagina(string pagina, bool ok, bool disponibilizado, bool ja, bool encontrada)
    {
        var browser = new FakeBrowser(_ => pagina);

        // The process number is the optional last argument and must reach the page script as
        // "processo".
        var resultado = await Service.DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(browser, "IPL 2024.0001234-SR/PF/SP", CancellationToken.None, "5001234-56.2024.4.03.6109");

        Assert.Equal((ok, disponibilizado, ja, encontrada), (resultado.Ok, resultado.Disponibilizado, resultado.JaDisponibilizada, resultado.Encontrada));
        Assert.Equal("IPL 2024.0001234-SR/PF/SP", resultado.NumeroEpol);
        // Only one script is sent, whatever the reply.
        var script = Assert.Single(browser.Scripts);
        Assert.Contains("\"processo\":\"5001234-56.2024.4.03.6109\"", script);
        Js.AssertValidSyntax(script);
    }

    [Fact]
    public async Task CertidaoMovimentacao_ResolveOModeloDoTermoEGeraQuandoAUltimaPecaNaoECertidao()
    {
        // The highest-sheet script reports a last piece named Despacho that is not a movement
        // certificate; every other script gets a successful creation reply.
        var browser = new FakeBrowser(script => script.Contains("calcularMaiorFolhaEpol")
            ? """{"ok":true,"maiorFolha":12,"ultimaPecaNome":"Despacho","ultimaPecaEhCertidaoMovimentacao":false}"""
            : """{"ok":true,"encontrada":true,"disponibilizado":true,"etapa":"concluido"}""");
        // This term has a template, which the script finds by the text "controle externo".
        var request = new DisponibilizarCertidaoMovimentacaoRequest
        {
            CaseId = "123",
            NumeroEpol = "IPL 2024.0001234-SR/PF/SP",
            TermoRemessa = EpolMovimentacaoRulesService.TermoAtualizacaoControleExterno
        };

        var resultado = await Service.DisponibilizarCertidaoMovimentacaoAsync(browser, request, CancellationToken.None);

        Assert.True(resultado.Ok && resultado.Disponibilizado);
        Assert.Equal(("123", request.TermoRemessa), (resultado.CasoId, resultado.TermoRemessa));
        // The last script sent is the one that creates or finds the certificate, after the sheet
        // count.
        var script = browser.Scripts[^1];
        Assert.Contains("\"criar\":true", script);
        Assert.Contains("\"textoBuscaTemplate\":\"controle externo\"", script);
        Js.AssertValidSyntax(script);
    }

    [Fact]
    public async Task CertidaoMovimentacao_SoDisponibilizaQuandoAUltimaPecaJaECertidaoDoTermo_ERecusaTermoSemModelo()
    {
        // Here the last piece is already a movement certificate whose name carries the Relatado
        // (PRESO) term.
        var browser = new FakeBrowser(script => script.Contains("calcularMaiorFolhaEpol")
            ? """{"ok":true,"maiorFolha":13,"ultimaPecaNome":"13 Certidão Movimentação - Remessa Judiciário - Relatado (PRESO) Disponibilizada","ultimaPecaEhCertidaoMovimentacao":true}"""
            : """{"ok":true,"encontrada":true,"jaDisponibilizada":true}""");

        var existente = await Service.DisponibilizarCertidaoMovimentacaoAsync(browser,
            new DisponibilizarCertidaoMovimentacaoRequest { TermoRemessa = EpolMovimentacaoRulesService.TermoRelatadoPreso }, CancellationToken.None);
        Assert.True(existente.Ok && existente.JaDisponibilizada);
        // For the matching term criar is false, so the service only makes the existing piece
        // available.
        Assert.Contains("\"criar\":false", browser.Scripts[^1]);

        // Same page but another term: the existing certificate is not reused, so criar is true.
        await Service.DisponibilizarCertidaoMovimentacaoAsync(browser,
            new DisponibilizarCertidaoMovimentacaoRequest { TermoRemessa = EpolMovimentacaoRulesService.TermoSolicitacaoPrazoPreso }, CancellationToken.None);
        Assert.Contains("\"criar\":true", browser.Scripts[^1]);

        // Cleared so that the empty check below proves a term without a template sends no script
        // at all.
        browser.Scripts.Clear();
        var semModelo = await Service.DisponibilizarCertidaoMovimentacaoAsync(browser,
            new DisponibilizarCertidaoMovimentacaoRequest { TermoRemessa = "Certidão desconhecida" }, CancellationToken.None);
        Assert.False(semModelo.Ok);
        Assert.Contains("não tem modelo", semModelo.Erro);
        Assert.Empty(browser.Scripts);
    }

    [Fact]
    public async Task CarregarEDisponibilizarPdf_InjetaOArquivoEDisponibilizaAPeca_OuFalhaSemPdfOuSemCampo()
    {
        // The file holds only a PDF header; the upload only needs its path.
        var pdf = Path.Combine(TestEnvironment.NewFolder(), "comprovante.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        var campoEncontrado = true;
        // Emulates the CDP calls. Runtime.evaluate yields a node objectId while the field exists
        // and a null object otherwise. DOM.setFileInputFiles returns an empty object, and the open
        // step succeeds. Any other script reports the piece as made available.
        var browser = new FakeBrowser(script =>
            script.StartsWith("Runtime.evaluate") ? (campoEncontrado ? """{"result":{"type":"object","objectId":"7"}}""" : """{"result":{"type":"object","subtype":"null"}}""")
            : script.StartsWith("DOM.setFileInputFiles") ? "{}"
            : script.Contains("abrirCarregamentoPecaEpol") ? """{"ok":true}"""
            : """{"ok":true,"encontrada":true,"disponibilizado":true}""");

        var carregado = await Service.CarregarEDisponibilizarPdfAsync(browser, "IPL 1", pdf, "90 dias", CancellationToken.None);

        Assert.Equal("Sucesso", carregado.Result);
        // The file is set through DOM.setFileInputFiles with the PDF's path.
        Assert.Contains(browser.Scripts, s => s.StartsWith("DOM.setFileInputFiles") && s.Contains("comprovante.pdf"));
        // The description reaches the last script, the one that finishes the upload.
        Assert.Contains("\"descricao\":\"90 dias\"", browser.Scripts[^1]);
        foreach (var script in browser.Scripts.Where(s => s.Contains("CarregamentoPecaEpol")))
            Js.AssertValidSyntax(script);

        browser.Scripts.Clear();
        // With no file input found, the result is Falha and the finishing script is never sent.
        campoEncontrado = false;
        Assert.Equal("Falha", (await Service.CarregarEDisponibilizarPdfAsync(browser, "IPL 1", pdf, "90 dias", CancellationToken.None)).Result);
        Assert.DoesNotContain(browser.Scripts, s => s.Contains("concluirCarregamentoPecaEpol"));
        // A path that does not exist also gives Falha.
        Assert.Equal("Falha", (await Service.CarregarEDisponibilizarPdfAsync(browser, "IPL 1", pdf + ".x", "90 dias", CancellationToken.None)).Result);
    }

    [Fact]
    public async Task RenovarPrazo_DevolveALeituraDaDataEOPedido()
    {
        // Every script gets a confirmed renewal, with the date read back from the page.
        var browser = new FakeBrowser(_ => """{"ok":true,"confirmado":true,"dataOk":true,"valorDataAtual":"10/03/2025","etapa":"concluido"}""");

        var resultado = await Service.RenovarPrazoAsync(browser,
            new RenovarPrazoRequest { CaseId = "77", NumeroEpol = "RE 2023.0000001-DPF/PCA/SP", QuantidadeDias = 60 }, CancellationToken.None);

        Assert.True(resultado.Ok && resultado.Confirmado && resultado.DataOk);
        // CaseId and QuantidadeDias come from the request; ValorDataAtual comes from the page.
        Assert.Equal(("77", 60, "10/03/2025"), (resultado.CaseId, resultado.QuantidadeDias, resultado.ValorDataAtual));
        var script = Assert.Single(browser.Scripts);
        Assert.Contains("\"quantidadeDias\":60", script);
        Js.AssertValidSyntax(script);

        // An empty reply from the browser gives Ok false with an error message.
        var ilegivel = await Service.RenovarPrazoAsync(new FakeBrowser(_ => ""), new RenovarPrazoRequest(), CancellationToken.None);
        Assert.False(ilegivel.Ok);
        Assert.NotNull(ilegivel.Erro);
    }

    [Fact]
    public async Task ManifestacaoDeferidaJudiciario_NaPagina_DisponibilizaSoARecenteDoProcesso()
    {
        // Builds a row for a judiciary manifestation at the given sheet, dated diasAtras days
        // before today and still not available, whose button opens a confirmation.
        string Linha(int folha, int diasAtras, string processo) =>
            $"<tr id='linha-peca-s-{folha}'><td>{folha}</td><td>Manifestação</td><td>Carregada pelo Judiciário</td><td>{processo}</td>" +
            $"<td>{DateTime.Today.AddDays(-diasAtras):dd/MM/yyyy}</td><td class='s'>Não disponibilizada</td><td><button onclick='abrir(this)'>Disponibilizar</button></td></tr>";
        // Rows are sheet 30 of another process from 1 day ago, sheet 20 of the target from 20 days
        // ago, and sheet 10 of the target from 2 days ago, so the newest of the target is sheet
        // 10. Clicking Disponibilizar adds a button-modal-confirmar button. Its click marks the
        // row Disponibilizada, removes the button and shows a success toast.
        var pagina = "<html><body><table><thead><tr><th>Folha</th><th>Tipo da peça</th><th>Nome da peça</th><th>Processo</th><th>Data</th><th>Estado</th><th></th></tr></thead><tbody>" +
            Linha(30, 1, "5009999-11.2024.4.03.6109") + Linha(20, 20, "5001234-56.2024.4.03.6109") + Linha(10, 2, "5001234-56.2024.4.03.6109") +
            "</tbody></table><script>function abrir(b) { const c = document.createElement('button'); c.id = 'button-modal-confirmar'; c.textContent = 'Sim';" +
            " c.onclick = () => { b.closest('tr').querySelector('.s').textContent = 'Disponibilizada'; c.remove(); document.body.insertAdjacentHTML('afterbegin', '<div class=\"toast-success\">Peça disponibilizada com sucesso</div>'); }; document.body.append(c); }</script></body></html>";
        await ChromePage.RunAsync(pagina, "/epol/caso", async chrome =>
        {
            var primeira = await Service.DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(chrome, "IPL 1", CancellationToken.None, "5001234-56.2024.4.03.6109");
            // The second call finds that row already available and makes nothing new available.
            var segunda = await Service.DisponibilizarManifestacaoPrazoDeferidaJudiciarioAsync(chrome, "IPL 1", CancellationToken.None, "5001234-56.2024.4.03.6109");

            Assert.True(primeira.Ok && primeira.Disponibilizado && primeira.BuscaCompleta, primeira.Erro);
            Assert.True(segunda.Ok && segunda.JaDisponibilizada && !segunda.Disponibilizado, segunda.Erro);
            // ExecuteScriptAsync returns the JSON-encoded string, hence the quotes; only the third
            // row, sheet 10, changed.
            Assert.Equal("\"false|false|true\"",
                await chrome.ExecuteScriptAsync("[...document.querySelectorAll('.s')].map(td => td.textContent === 'Disponibilizada').join('|')"));
        });
    }
}
