/*
 * Checks that the highest-sheet and range-download calls pass their limits to the page script as a
 * JSON argument and read the page's reply.
 */
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class EpolPecasDownloadServiceTests
{
    [Fact]
    public async Task FolhaFinalEDownloadPorIntervalo_EnviamOsLimitesELeemAPagina()
    {
        var service = new EpolPecasDownloadService(new Logger());
        var browser = new FakeBrowser(script => script.Contains("calcularMaiorFolhaEpol")
            ? """{"ok":true,"maiorFolha":42,"folhasEncontradas":[12,30,42],"paginasVarridas":2}"""
            : """{"ok":true,"downloadExecutado":true,"arquivoUnico":true,"totalSelecionado":3,"intervalo":{"folhaInicial":10,"folhaFinal":42}}""");

        var maior = await service.CalcularMaiorFolhaAsync(browser, 12, false, CancellationToken.None);
        // The highest sheet found, 42, becomes the end of the range.
        var download = await service.BaixarPecasPorIntervaloAsync(browser, 10, maior.MaiorFolha, true, CancellationToken.None);

        Assert.Equal((true, 42), (maior.Ok, maior.MaiorFolha));
        Assert.Equal((true, true, 3), (download.Ok, download.DownloadExecutado, download.TotalSelecionado));
        // The script ends by calling its function with the options object;
        // retornarPrimeiraPaginaAoFinal true is added by the service, not passed by the test.
        Assert.EndsWith("({\"folhaMinima\":12,\"apenasPrimeiraPagina\":false,\"retornarPrimeiraPaginaAoFinal\":true});", browser.Scripts[0]);
        Assert.EndsWith("({\"folhaInicial\":10,\"folhaFinal\":42,\"arquivoUnico\":true});", browser.Scripts[1]);
        browser.Scripts.ForEach(Js.AssertValidSyntax);
    }
}
