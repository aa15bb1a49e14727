/*
 * Checks the end-to-end move of a PJe item to a delegate's box. In one test, scripted fake
 * browsers let the test follow the orchestrator from the name read in ePol to the two PJe scripts
 * it sends in dry-run mode. In the other, a real Chrome page checks that a process number in the
 * wrong format moves nothing.
 */
using System.Text.Json;
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class AutomacaoEndToEndOrchestratorTests
{
    [Fact]
    public async Task MoverParaDelegado_ExtraiODelegadoAbreACaixaEMove_SemClicarOBotaoFinalNoDryRun()
    {
        var logger = new Logger();
        var orquestrador = new AutomacaoEndToEndOrchestrator(logger, new EpolExtracaoDelegadoService(logger), new PJeMovimentacaoDelegadoService(logger), new PJeAutomationService(logger, new AppSettings()));
        // The fake ePol page returns the delegate's name as a JSON string literal.
        var epol = new FakeBrowser(_ => "\"RAFAEL LIMA\"");
        // The PJe fake answers the panel wait with success and any other script with the move
        // result; the outer Serialize wraps that JSON as a string, as the browser returns it.
        var pje = new FakeBrowser(script => JsonSerializer.Serialize(script.Contains("aguardarPainelExpedientes")
            ? """{"sucesso":true}"""
            : """{"sucesso":true,"numeroProcesso":"5001234-56.2024.4.03.6109","caixaDestinoPje":"PCA/DPF RAFAEL","botaoFinalClicado":false,"movimentado":false}"""));

        var r = await orquestrador.ExecutarFluxoMoverParaDelegadoAsync(
            new IntegracaoMovimentacaoContexto { NumeroProcessoPje = "5001234-56.2024.4.03.6109", NumeroCasoEpol = "2024.0000123", Subsecao = "Piracicaba", DryRun = true }, epol, pje);

        Assert.True(r.Sucesso, r.MotivoErro);
        Assert.Equal(("RAFAEL LIMA", "PCA/DPF RAFAEL", false), (r.DelegadoIdentificado, r.CaixaDestinoPje, r.BotaoFinalClicado));
        // Exactly two PJe scripts are sent: first the panel wait, which carries the subsection as
        // jurisdiction, then the move with clicarBotaoFinal false because DryRun is set.
        Assert.Equal(2, pje.Scripts.Count);
        Assert.Contains("\"jurisdicao\":\"Piracicaba\"", pje.Scripts[0]);
        Assert.Contains("{\"processo\":\"5001234-56.2024.4.03.6109\",\"caixaDestino\":\"PCA/DPF RAFAEL\",\"clicarBotaoFinal\":false}", pje.Scripts[1]);
        // Stop's flag from an earlier run is cleared when the move starts.
        Assert.Contains("window.__solvalioAbortAutomation = false;", pje.Scripts[1]);
        // Every script sent to either browser must parse as JavaScript.
        epol.Scripts.Concat(pje.Scripts).ToList().ForEach(Js.AssertValidSyntax);
    }

    [Fact]
    public async Task MoverParaDelegado_NumeroForaDoFormato_NaoMoveOutroExpedienteDaCaixa()
    {
        // The only row holds a different process, and the Mover link just shows the destination
        // modal, so a wrong match would show up as a ticked checkbox.
        var pagina = "<html><body><form id='formExpedientes'><table id='formExpedientes:tbExpedientes'><tbody>" +
            "<tr class='rich-table-row'><td><input type='checkbox'></td><td>5009999-11.2024.4.03.6109 Intimação</td></tr></tbody></table>" +
            "<a id='moverPara' onclick=\"document.getElementById('modalMoverPara').style.display = 'block'\">Mover</a></form>" +
            "<div id='modalMoverPara' style='display:none'>Selecione a caixa de destino<select><option>PCA/DPF RAFAEL</option></select></div></body></html>";
        await ChromePage.RunAsync(pagina, "/pje/painel", async chrome =>
        {
            // The number here is digits only, without the masked separators used elsewhere.
            var r = await new PJeMovimentacaoDelegadoService(new Logger()).MoverExpedienteParaCaixaAsync(chrome, "50012345620244036109", "PCA/DPF RAFAEL", dryRun: true);

            // The call fails at the locate step, and the row's checkbox stays unticked.
            Assert.Equal((false, "localizar_processo"), (r.Sucesso, r.EtapaFalha));
            Assert.Equal("false", await chrome.ExecuteScriptAsync("document.querySelector('input').checked"));
        });
    }
}
