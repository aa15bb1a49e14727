using System.Text.Json;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class PJeMovimentacaoDelegadoServiceTests
{
    [Fact]
    public async Task MoverExpediente_LimpaOSinalDeParadaAoComecarEDevolveAFalhaDaPagina()
    {
        var browser = new FakeBrowser(_ => JsonSerializer.Serialize(JsonSerializer.Serialize(new { sucesso = false, etapaFalha = "localizar_processo", motivoErro = "Processo não está na caixa." })));

        var r = await new PJeMovimentacaoDelegadoService(new Logger()).MoverExpedienteParaCaixaAsync(browser, "5001234-56.2026.4.03.6134", "PCA/DPF FERRAZ", dryRun: false);

        Assert.Equal((false, "localizar_processo", "Processo não está na caixa."), (r.Sucesso, r.EtapaFalha, r.MotivoErro));
        var script = Assert.Single(browser.Scripts);
        Assert.Contains("window.__solvalioAbortAutomation = false;", script);
        Js.AssertValidSyntax(script);
    }
}
