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
        var epol = new FakeBrowser(_ => "\"RAFAEL LIMA\"");
        var pje = new FakeBrowser(script => JsonSerializer.Serialize(script.Contains("aguardarPainelExpedientes")
            ? """{"sucesso":true}"""
            : """{"sucesso":true,"numeroProcesso":"5001234-56.2024.4.03.6109","caixaDestinoPje":"PCA/DPF RAFAEL","botaoFinalClicado":false,"movimentado":false}"""));

        var r = await orquestrador.ExecutarFluxoMoverParaDelegadoAsync(
            new IntegracaoMovimentacaoContexto { NumeroProcessoPje = "5001234-56.2024.4.03.6109", NumeroCasoEpol = "2024.0000123", Subsecao = "Piracicaba", DryRun = true }, epol, pje);

        Assert.True(r.Sucesso, r.MotivoErro);
        Assert.Equal(("RAFAEL LIMA", "PCA/DPF RAFAEL", false), (r.DelegadoIdentificado, r.CaixaDestinoPje, r.BotaoFinalClicado));
        Assert.Equal(2, pje.Scripts.Count);
        Assert.Contains("\"jurisdicao\":\"Piracicaba\"", pje.Scripts[0]);
        Assert.Contains("{\"processo\":\"5001234-56.2024.4.03.6109\",\"caixaDestino\":\"PCA/DPF RAFAEL\",\"clicarBotaoFinal\":false}", pje.Scripts[1]);
        // Stop's flag from an earlier run is cleared when the move starts.
        Assert.Contains("window.__solvalioAbortAutomation = false;", pje.Scripts[1]);
        epol.Scripts.Concat(pje.Scripts).ToList().ForEach(Js.AssertValidSyntax);
    }
}
