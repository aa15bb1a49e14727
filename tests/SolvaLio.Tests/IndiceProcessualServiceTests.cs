/*
 * Checks that indexing ePol's "my cases" list unwraps the doubly encoded reply into index items,
 * and that an empty reply becomes a failure with a fixed message.
 */
using System.Text.Json;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class IndiceProcessualServiceTests
{
    [Fact]
    public async Task IndexarEpolAsync_DesembrulhaOResultadoDeMeusCasos()
    {
        // The scan returns JSON.stringify(...), which the browser hands back encoded once more.
        var meusCasos = JsonSerializer.Serialize(new
        {
            ok = true, erro = "", quantidade = 1,
            itens = new[] { new { tipo = "IPL", numeroEpol = "2024.0000123", estadoCaso = "Em Cartório", statusEpol = "Em Cartório", vencimento = "10/03/2025",
                epolCaseId = "4567", epolUrl = "https://epol.pf.gov.br/epol/app/caso/4567/info", origem = "ePol", numeroProcesso = "5001234-56.2024.4.03.6109" } }
        });
        var browser = new FakeBrowser(_ => JsonSerializer.Serialize(meusCasos));

        var r = await new IndiceProcessualService().IndexarEpolAsync(browser, CancellationToken.None);

        Assert.True(r.Ok, r.Erro);
        var item = Assert.Single(r.Itens);
        // The URL, status and due date are copied from the page item.
        Assert.Equal(("2024.0000123", "https://epol.pf.gov.br/epol/app/caso/4567/info", "Em Cartório", "10/03/2025"), (item.NumeroEpol, item.EpolUrl, item.StatusEpol, item.Vencimento));
        Js.AssertValidSyntax(Assert.Single(browser.Scripts));

        var vazio = await new IndiceProcessualService().IndexarEpolAsync(new FakeBrowser(_ => ""), CancellationToken.None);
        // An empty reply means the scan returned no data, which gives this exact error.
        Assert.Equal((false, "A varredura do ePol não retornou dados."), (vazio.Ok, vazio.Erro));
    }
}
