/*
 * Tests PjeMapeamentoService's PJe mapping and its ePol archive registration, using FakeBrowsers
 * whose replies depend on which script is asked. The main test sends ten page rows through
 * PJeAutomationService.MapearPjeAsync with one cached item. It checks how decision titles become
 * pendency types and which rows reach the second, sync script. It also checks how the sync answers
 * are written back onto the items. Other tests cover a partial indexing run, error and unreadable
 * replies, and the two-script archive flow whose second script loads the decision PDF.
 */
using System.Text.Json;
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class PjeMapeamentoServiceTests
{
    /// <summary>
    /// The one jurisdiction for every row, and part of the cache key sent in the first script.
    /// </summary>
    private const string Jur = "Subseção Judiciária de Piracicaba";

    /// <summary>
    /// Builds a page row with camelCase fields; documentoPjeId is null exactly when there is no
    /// title.
    /// </summary>
    private static object Linha(string processo, string aposX, string? titulo, string ultimo, string pasta = "PCA/DPF FERRAZ") => new
    {
        processo, jurisdicao = Jur, pasta, aposX, tituloPeca = titulo, ultimoMovimento = ultimo,
        documentoPjeId = titulo is null ? null : "123456", url = "https://pje1g.trf3.jus.br/pje/Processo/ConsultaProcesso/Detalhe/listAutosDigitais.seam?idProcesso=1"
    };

    /// <summary>
    /// The mapping script, found by span.nomeTarefa, gets its object serialized twice, as a JSON
    /// string holding JSON; the sync script gets a plain object, and "null" when none is given.
    /// </summary>
    private static FakeBrowser Pagina(object mapeamento, object? sincronizacao = null) => new(script =>
        script.Contains("span.nomeTarefa") ? JsonSerializer.Serialize(JsonSerializer.Serialize(mapeamento))
        : script.Contains("sync-manifestacao-epol") ? JsonSerializer.Serialize(sincronizacao)
        : "null");

    [Fact]
    public async Task MapearAsync_ClassificaReusaCacheESincronizaComEpol()
    {
        // A cota already known from the cache, confirmed without a deadline.
        var conhecido = new PjeMapeamentoItem { Processo = "0000004-00.2024.4.03.6109", Jurisdicao = Jur, Pasta = "PCA/DPF FERRAZ", UltimoMovimento = "Juntada", TipoPendencia = "COTA_MINISTERIAL", ConfiancaCota = "ALTA" };
        // Ten rows cover archiving, granted and denied deadlines, an MPF manifestation, an
        // untitled row, a mere ciência, a party's request and a denied precautionary measure.
        var browser = Pagina(
            new
            {
                ok = true,
                pastas = new[] { new { jurisdicao = Jur, pasta = "PCA/DPF FERRAZ", concluida = true } },
                itens = new[]
                {
                    Linha("0000001-00.2024.4.03.6109", "IPL 2024.0000001", "Decisão - Determinado o arquivamento", "Conclusos"),
                    Linha("0000002-00.2024.4.03.6109", "IPL 2024.0000002", "Decisão - deferida a dilação de prazo por 60 (sessenta) dias", "Expedição"),
                    Linha("0000003-00.2024.4.03.6109", "RE 2024.0000003", "Manifestação do MPF", "Juntada"),
                    Linha("0000004-00.2024.4.03.6109", "IPL 2024.0000004", null, "Juntada"),
                    Linha("0000005-00.2024.4.03.6109", "", "Ciência", "Juntada"),
                    // a denial or a party's request is not an order to execute
                    Linha("0000006-00.2024.4.03.6109", "IPL 2024.0000006", "Decisão - Indeferido o pedido de dilação de prazo", "Expedição"),
                    Linha("0000007-00.2024.4.03.6109", "IPL 2024.0000007", "Petição - Pedido de dilação de prazo (Polícia Federal)", "Juntada"),
                    Linha("0000008-00.2024.4.03.6109", "IPL 2024.0000008", "Decisão - Indeferido o pedido de arquivamento", "Conclusos"),
                    Linha("0000009-00.2024.4.03.6109", "IPL 2024.0000009", "Indeferida a medida cautelar de busca e apreensão", "Conclusos"),
                    Linha("0000010-00.2024.4.03.6109", "IPL 2024.0000010", "Decisão - concedida a prorrogação de prazo por 30 (trinta) dias", "Expedição")
                }
            },
            new
            {
                ok = true,
                resultados = new[]
                {
                    new { status = new { ok = true, statusEpol = "Em Andamento", emAndamentoEpol = true, epolUrl = "https://epol.pf.gov.br/caso/1" }, sync = new { ok = true, expedienteMovido = false, etapa = "pje_remetido", erro = "" } },
                    new { status = new { ok = true, statusEpol = "Relatado", emAndamentoEpol = false, epolUrl = "" }, sync = new { ok = false, expedienteMovido = false, etapa = "", erro = "Caso não encontrado" } },
                    new { status = new { ok = true, statusEpol = "Em Andamento", emAndamentoEpol = true, epolUrl = "" }, sync = new { ok = true, expedienteMovido = true, etapa = "pje_movido", erro = "" } },
                    new { status = new { ok = true, statusEpol = "Em Andamento", emAndamentoEpol = true, epolUrl = "" }, sync = new { ok = true, expedienteMovido = true, etapa = "pje_movido", erro = "" } }
                }
            });

        var automacao = new PJeAutomationService(new Logger(), new AppSettings());
        automacao.SetBrowserAutomation(browser);

        // The subseção "Piracicaba" passed here shows up as subsecao in the sync script.
        var r = await automacao.MapearPjeAsync(new PjeMapeamentoService(new Logger()), PjeMapeamentoTipo.TodosPca, "Piracicaba", [conhecido], false, CancellationToken.None);

        Assert.True(r.Ok);
        Assert.Equal("TodosPca", r.Tipo);
        Assert.Equal((10, 9, 1), (r.Quantidade, r.Vinculados, r.Conflitos));
        var t = r.TodosItensAnalisados;
        // The four sync answers line up with the rows sent: archiving, the 60-day deadline, the
        // cached cota and the 30-day deadline; a sync with ok true marks RemessaExecutada, and ok
        // false leaves it false.
        Assert.Equal(("ARQUIVAMENTO", true, "Em Andamento", "https://epol.pf.gov.br/caso/1"), (t[0].TipoPendencia, t[0].RemessaExecutada, t[0].StatusEpol, t[0].EpolUrl));
        // The 60 days come from "60 (sessenta) dias" in the title; the failed sync leaves
        // RemessaExecutada false.
        Assert.Equal(("PRAZO_DEFERIDO", 60, "SIM", false, null), (t[1].TipoPendencia, t[1].PrazoManifestacaoDias, t[1].TemPecaDilatacaoPrazo, t[1].RemessaExecutada, t[1].DecisaoContextual));
        // "Manifestação do MPF" is a cota of AMBIGUA confidence and is kept out of the sync
        // script.
        Assert.Equal(("COTA_MINISTERIAL", "AMBIGUA"), (t[2].TipoPendencia, t[2].ConfiancaCota));
        // The untitled row takes its type from the cached item.
        Assert.Equal("COTA_MINISTERIAL", t[3].TipoPendencia);
        Assert.Equal("MERA_CIENCIA", t[4].TipoPendencia);
        // a denied cautelar is not a granted one; a synced deadline is the fast track done
        Assert.Null(t[8].TipoPendencia);
        Assert.Equal(("PRAZO_DEFERIDO", true, "PRAZO_DEFERIDO"), (t[9].TipoPendencia, t[9].RemessaExecutada, t[9].DecisaoContextual));
        // Mere ciência counts neither as pending nor as an item.
        Assert.Equal(5, r.Pendentes);
        Assert.DoesNotContain(t[4], r.Itens);

        Assert.Equal(2, browser.Scripts.Count);
        // The cache key is the process, jurisdiction, folder and last movement joined by "|".
        Assert.Contains(JsonSerializer.Serialize($"0000004-00.2024.4.03.6109|{Jur}|PCA/DPF FERRAZ|Juntada"), browser.Scripts[0]);
        Assert.Contains("\"acao\":\"arquivamento\"", browser.Scripts[1]);
        Assert.Contains("\"dias\":\"60 dias\"", browser.Scripts[1]);
        // The cached cota has no deadline or document, so it is sent with 90 days, an empty
        // urlDocumento and the action resolver_cota.
        Assert.Contains("\"dias\":\"90 dias\",\"urlDocumento\":\"\",\"subsecao\":\"Piracicaba\",\"acao\":\"resolver_cota\"", browser.Scripts[1]);
        Assert.DoesNotContain("0000003-00", browser.Scripts[1]);
        Assert.All(new[] { "0000006-00", "0000007-00", "0000008-00" }, processo => Assert.DoesNotContain(processo, browser.Scripts[1]));
        browser.Scripts.ForEach(Js.AssertValidSyntax);
    }

    [Fact]
    public async Task MapearAsync_ExecucaoParcialErroEResultadoIlegivel()
    {
        var service = new PjeMapeamentoService(new Logger());
        // A run marked incomplete, with its only folder not concluded.
        var parcial = Pagina(new
        {
            ok = true, execucaoCompleta = false,
            pastas = new[] { new { jurisdicao = Jur, pasta = "PCA/DPF RAFAEL", concluida = false } },
            itens = new[] { Linha("0000001-00.2024.4.03.6109", "", "Decisão - Determinado o arquivamento", "Conclusos") }
        });
        // IndexarPastas sends only the mapping script and leaves the row unclassified.
        var r = await service.MapearAsync(parcial, PjeMapeamentoTipo.IndexarPastas, null, null, false, CancellationToken.None);
        Assert.Equal((true, false, 1, 1), (r.Ok, r.ExecucaoCompleta, r.Itens.Count, r.Pastas.Count));
        Assert.Null(r.Itens[0].TipoPendencia);
        Assert.Single(parcial.Scripts);

        // ok false with erro maps to Erro and to an incomplete run.
        var erro = await service.MapearAsync(Pagina(new { ok = false, erro = "PJe ainda esta na tela de login/certificado digital." }), PjeMapeamentoTipo.Pendentes, null, null, false, CancellationToken.None);
        Assert.Equal((false, false, "PJe ainda esta na tela de login/certificado digital."), (erro.Ok, erro.ExecucaoCompleta, erro.Erro));

        // The reply is a JSON string whose content is not JSON; the result is Ok false with some
        // error rather than an exception.
        var ilegivel = await service.MapearAsync(new FakeBrowser(_ => "\"{quebrado\""), PjeMapeamentoTipo.Pendentes, null, null, false, CancellationToken.None);
        Assert.False(ilegivel.Ok);
        Assert.NotNull(ilegivel.Erro);
    }

    [Fact]
    public async Task RegistrarArquivamentoEpolAsync_AbreAndamentoEPreencheDecisaoPeloHost()
    {
        // The file is never created; only its name reaches the second script.
        var pdf = Path.Combine(Path.GetTempPath(), "2024.0000001-arquivamento.pdf");
        // The script containing app-form-decisao is the decision form step, and its logs report
        // the PDF loaded.
        var browser = new FakeBrowser(script => script.Contains("app-form-decisao")
            ? JsonSerializer.Serialize(new { ok = true, logs = new[] { "PDF 2024.0000001-arquivamento.pdf carregado." } })
            : JsonSerializer.Serialize(new { ok = true, logs = Array.Empty<string>() }));

        var r = await new PjeMapeamentoService(new Logger()).RegistrarArquivamentoEpolAsync(browser, pdf, CancellationToken.None);

        Assert.Equal("Sucesso", r.Result);
        Assert.Equal(2, browser.Scripts.Count);
        // The second script gets the bare file name, not the temp path.
        Assert.Contains("fileName: \"2024.0000001-arquivamento.pdf\"", browser.Scripts[1]);
        Assert.Contains("solvalio-arquivamento-click-multiselect-cdp", browser.Scripts[1]);
        browser.Scripts.ForEach(Js.AssertValidSyntax);

        var semUpload = new FakeBrowser(script => JsonSerializer.Serialize(script.Contains("app-form-decisao")
            ? new { ok = false, erro = "PDF da decisão não carregado: Arquivo de arquivamento não encontrado em Downloads." }
            : new { ok = true, erro = "" }));
        var falha = await new PjeMapeamentoService(new Logger()).RegistrarArquivamentoEpolAsync(semUpload, pdf, CancellationToken.None);
        // A failed decision step gives Result Falha, with its erro as Observation.
        Assert.Equal(("Falha", "PDF da decisão não carregado: Arquivo de arquivamento não encontrado em Downloads."), (falha.Result, falha.Observation));
    }
}
