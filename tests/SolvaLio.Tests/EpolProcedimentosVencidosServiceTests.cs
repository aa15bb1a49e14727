/*
 * Tests capture of overdue cases and pending tasks, where the fake page builds each item's link
 * from the link template found in the script itself. Results must drop RDF cases, keep cases
 * without an id, and map task descriptions to an action type.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class EpolProcedimentosVencidosServiceTests
{
    // The page fills the script's own link template with the route and case id it reads; no id, no link.
    private static object Item(string script, string tipo, string numero, string caseId, string rota = "caso", string descricao = "") => new
    {
        tipo, numeroEpol = numero, estadoCaso = "Em Andamento", vencimento = "01/02/2024", caseId, descricaoTarefa = descricao,
        linkCompleto = caseId == "" ? "" : Regex.Match(script, @"`(https://[^`]+/\$\{caseId\}/info)`").Groups[1].Value.Replace("${tipoRota}", rota).Replace("${caseId}", caseId)
    };

    [Fact]
    public async Task ObterVencidosETarefas_ExcluiRdfELigaAoCasoNoEpol()
    {
        // Serialized twice: the page returns JSON text, and the browser hands it back as a JSON
        // string.
        var browser = new FakeBrowser(script => JsonSerializer.Serialize(JsonSerializer.Serialize(new
        {
            ok = true,
            itens = script.Contains("capturarTarefasPendentes")
                ? new[] { Item(script, "IPL", "2024.0000201", "201", "procedimento", "Elaborar RELATORIO FINAL"), Item(script, "IPL", "2024.0000202", "202", descricao: "Pedido de PRAZO") }
                : new[] { Item(script, "IPL", "2024.0000101", "101"), Item(script, "RDF", "2024.0000102", "102"), Item(script, "IPL", "2024.0000103", "") }
        })));
        var service = new EpolProcedimentosVencidosService(new Logger());

        var vencidos = await service.ObterProcedimentosVencidosAsync(browser);
        var tarefas = await service.ObterTarefasPendentesAsync(browser, []);

        Assert.True(vencidos.Ok && tarefas.Ok);
        // The RDF case is left out; the case without an id stays, with an empty link.
        Assert.Equal(2, vencidos.Quantidade);
        Assert.Equal(new (string?, string?, bool)[] { ("2024.0000101", "https://epol.pf.gov.br/epol/app/caso/101/info", false), ("2024.0000103", "", false) },
            vencidos.Itens.Select(i => (i.NumeroEpol, i.LinkCompleto, i.IsTarefaPendente)));
        // The action type is the keyword from the description, RELATORIO or PRAZO. The route given
        // to the item, procedimento or the default caso, shows up in the link.
        Assert.Equal(new (string?, string?, bool)[] { ("https://epol.pf.gov.br/epol/app/procedimento/201/info", "RELATORIO", true), ("https://epol.pf.gov.br/epol/app/caso/202/info", "PRAZO", true) },
            tarefas.Itens.Select(i => (i.LinkCompleto, i.TipoAcaoTarefa, i.IsTarefaPendente)));
        browser.Scripts.ForEach(Js.AssertValidSyntax);
    }
}
