/*
 * Checks three flows of PJeAutomationService: the process lookup (Consulta), case registration
 * (Cadastro) and filing (Protocolar). The checks use a FakeBrowser, plus one run in real Chrome
 * through ChromePage. Counting and inspecting the scripts sent shows where each flow stops.
 * Consulta ends at the open check, at a login page or at a failed prepare step. Cadastro validates
 * its document before any script, then runs a fixed sequence until the Protocolar Inicial tab is
 * missing. Upload steps show up as Runtime.evaluate and DOM. commands, and the embedded expression
 * of each Runtime.evaluate command is checked separately.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class PJeAutomationServiceTests
{
    private static readonly Logger Logger = new();

    private static (PJeAutomationService Service, FakeBrowser Browser) Create(Func<string, string> answer)
    {
        var browser = new FakeBrowser(answer);
        // The first-grade URL is given without a scheme, yet the first Cadastro script is checked
        // to contain the full https cadastrar.seam address.
        var service = new PJeAutomationService(Logger, new AppSettings { ActionDelayMilliseconds = 0, PjeFirstGradeUrl = "pje1g.trf3.jus.br/pje/login.seam" });
        service.SetBrowserAutomation(browser);
        return (service, browser);
    }

    [Theory]
    // already open / login page: the first check ends the job
    [InlineData("""{"status":"success","message":"Processo já está aberto no PJe.","logs":[]}""", null, "Consulta enviada", "Processo já está aberto no PJe.", 1)]
    [InlineData("""{"status":"login_required","message":"Faça login.","logs":[]}""", null, "Aguardando login", "Faça login.", 1)]
    // prepare answers as an object, as a JSON string holding the object (JSON.stringify), or nothing
    [InlineData("""{"status":"not_open"}""", """{"status":"not_found","message":"Menu Consulta Processos não encontrado no PJe.","logs":["a"]}""", "Consulta não enviada", "Menu Consulta Processos não encontrado no PJe.", 2)]
    [InlineData("""{"status":"not_open"}""", "\"{\\\"status\\\":\\\"login_required\\\",\\\"message\\\":\\\"Faça login.\\\"}\"", "Aguardando login", "Faça login.", 2)]
    [InlineData("""{"status":"not_open"}""", "null", "Consulta não enviada", "O script não retornou resultado.", 2)]
    public async Task Consulta_ends_before_the_clipboard_on_open_login_or_prepare_failure(string verify, string? prepare, string result, string message, int scripts)
    {
        // The prepare script is the one mentioning numeroSequencial, and every other script gets
        // the verify reply; prepare is null only in the rows that expect a single script.
        var (service, browser) = Create(script => script.Contains("numeroSequencial") ? prepare! : verify);

        var outcome = await service.ConsultarProcessoAsync(new ConsultaRequest("5001234-56.2026.4.03.6134", "1"), CancellationToken.None);

        Assert.Equal(new AutomationPlaceholderResult(result, message), outcome);
        Assert.Equal(scripts, browser.Scripts.Count);
        // The first script sent, the open check, already carries the process number.
        Assert.Contains("5001234-56.2026.4.03.6134", browser.Scripts[0]);
        browser.Scripts.ForEach(Js.AssertValidSyntax);
    }

    [Fact]
    public async Task Consulta_from_another_PJe_page_reruns_the_prepare_after_the_menu_navigates()
    {
        // The menu click navigates while the prepare waits: Chrome's first answer is "Inspected target
        // navigated or closed", the prepare run again on Consulta Processos, whose form arrives a second
        // later, waits for it and answers ready_to_paste.
        const string html = """
            <html><body><a href="/pje/Processo/ConsultaProcesso/listView.seam">Consultar processos</a>
            <script>if (location.pathname.includes('listView')) { document.body.innerHTML = ''; setTimeout(() => document.body.innerHTML = '<input id="fPP:numeroProcesso:numeroSequencial" maxlength="7">', 1000); }</script></body></html>
            """;
        // The page starts on a panel path outside Consulta Processos, so the service has to click
        // the menu link and cope with the navigation described above.
        await ChromePage.RunAsync(html, "/pje/Painel/painel_usuario/advogado.seam", async chrome =>
        {
            // The FakeBrowser is replaced by chrome on the next line, so its "null" replies are
            // never used.
            var (service, _) = Create(_ => "null");
            service.SetBrowserAutomation(chrome);

            // The paste that follows ready_to_paste needs the WPF clipboard, which the test host does not load.
            await Assert.ThrowsAsync<FileNotFoundException>(() => service.ConsultarProcessoAsync(new ConsultaRequest("5001234-56.2026.4.03.6134", "1"), CancellationToken.None));
            // Focus on the sequence field shows that the rerun prepare found the input that
            // arrived late and readied it before the clipboard step threw.
            Assert.Equal("\"fPP:numeroProcesso:numeroSequencial\"", await chrome.ExecuteScriptAsync("document.activeElement.id"));
        });
    }

    [Fact]
    public async Task Cadastro_validates_the_document_before_any_page_step()
    {
        // Any script would throw, so a plain Result together with the empty script list proves
        // that validation happens before the page is touched.
        var (service, browser) = Create(_ => throw new InvalidOperationException("nenhum script esperado"));
        var folder = TestEnvironment.NewFolder();
        // The file name starts with a case number other than the request's, which makes it the
        // divergent document.
        var otherCase = Path.Combine(folder, "2026.7654321 peticao.pdf");
        File.WriteAllText(otherCase, "%PDF-1.4");

        // In text mode, a whitespace-only text is rejected as an invalid petition; the next two
        // calls use a missing file and the other case's file.
        Assert.Equal("Petição inicial inválida", (await service.CadastrarProcessoAsync(Request("", true, " "), CancellationToken.None)).Result);
        Assert.Equal("Documento Base invalido", (await service.CadastrarProcessoAsync(Request(Path.Combine(folder, "faltando.pdf"), false, ""), CancellationToken.None)).Result);
        Assert.Equal("Documento Base divergente", (await service.CadastrarProcessoAsync(Request(otherCase, false, ""), CancellationToken.None)).Result);
        Assert.Empty(browser.Scripts);
    }

    [Fact]
    public async Task Cadastro_in_text_mode_runs_every_step_up_to_the_Protocolar_tab()
    {
        // The script containing td#informativo_lbl is the one looking for the Protocolar Inicial
        // tab, and it alone fails.
        var (service, browser) = Create(script => script.Contains("td#informativo_lbl")
            ? """{"status":"not_found","message":"Aba Protocolar Inicial não encontrada.","logs":[]}"""
            : """{"status":"success","message":"ok","logs":["passo"]}""");

        // Quotes, an apostrophe and a newline in the text test that the generated scripts stay
        // valid JavaScript.
        var outcome = await service.CadastrarProcessoAsync(Request("", true, "Texto com \"aspas\", 'apóstrofo' e\nquebra."), CancellationToken.None);

        Assert.Equal(new AutomationPlaceholderResult("Protocolar Inicial nao aberta", "Aba Protocolar Inicial não encontrada."), outcome);
        // Eleven page scripts run in text mode; the seventh carries "IPL 2026.1234567", built from
        // the request's " ipl" and "2026.1234567 " with the spaces gone and the class in capitals.
        Assert.Equal(11, browser.Scripts.Count);
        Assert.Contains("https://pje1g.trf3.jus.br/pje/Processo/cadastrar.seam", browser.Scripts[0]);
        Assert.Contains("IPL 2026.1234567", browser.Scripts[6]);
        Assert.Contains("Peti\\u00E7\\u00E3o Inicial", browser.Scripts[9]);
        browser.Scripts.ForEach(Js.AssertValidSyntax);
    }

    [Fact]
    public async Task Cadastro_with_pdf_uploads_the_document_and_attachment_through_devtools()
    {
        var folder = TestEnvironment.NewFolder();
        var pdf = Path.Combine(folder, "2026.1234567 inicial.pdf");
        var anexo = Path.Combine(folder, "anexo.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        File.WriteAllText(anexo, "%PDF-1.4");
        // The attachment-type script, matched by its template text repeatAnexos:${idx}:tipoDoc,
        // answers with JSON wrapped in a JSON string, while the tab script fails as in text mode.
        var (service, browser) = Create(script =>
            script.StartsWith("Runtime.evaluate") ? """{"result":{"type":"object","subtype":"node","objectId":"no-1"}}"""
            : script.StartsWith("DOM.") ? "{}"
            : script.Contains("repeatAnexos:${idx}:tipoDoc") ? "\"{\\\"ok\\\":true}\""
            : script.Contains("td#informativo_lbl") ? """{"status":"not_found","message":"Aba Protocolar Inicial não encontrada."}"""
            : """{"status":"success","message":"ok"}""");

        // The with expression adds one attachment to the shared request.
        var outcome = await service.CadastrarProcessoAsync(Request(pdf, false, "") with { ApensosPaths = [anexo] }, CancellationToken.None);

        Assert.Equal("Protocolar Inicial não aberta", outcome.Result);
        // The 19 entries include DevTools commands: Scripts[10] hands the main PDF path to node
        // no-1, and Scripts[14] carries the attachment path.
        Assert.Equal(19, browser.Scripts.Count);
        Assert.Contains("\"objectId\":\"no-1\"", browser.Scripts[10]);
        Assert.Contains(pdf, browser.Scripts[10]);
        Assert.Contains(anexo, browser.Scripts[14]);
        foreach (var script in browser.Scripts.Where(script => !script.StartsWith("DOM.")))
        {
            // A Runtime.evaluate entry is the prefix, a space and a JSON body whose expression
            // field is the JavaScript to check.
            Js.AssertValidSyntax(script.StartsWith("Runtime.evaluate")
                ? System.Text.Json.JsonDocument.Parse(script["Runtime.evaluate ".Length..]).RootElement.GetProperty("expression").GetString()!
                : script);
        }
    }

    [Fact]
    public async Task Cadastro_with_a_failed_upload_is_not_a_finished_cadastro()
    {
        // The name starts with the request's case number, so the document passes validation and
        // the flow reaches the upload.
        var pdf = Path.Combine(TestEnvironment.NewFolder(), "2026.1234567 inicial.pdf");
        File.WriteAllText(pdf, "%PDF-1.4");
        var (service, _) = Create(script =>
            script.StartsWith("Runtime.evaluate") ? """{"result":{"type":"object","subtype":"node","objectId":"no-1"}}"""
            : script.StartsWith("DOM.") ? "{}"
            : script.Contains("Upload concluído") ? """{"status":"timeout","message":"Upload não concluído: 2026.1234567 inicial.pdf."}"""
            : """{"status":"success","message":"ok"}""");

        var outcome = await service.CadastrarProcessoAsync(Request(pdf, false, ""), CancellationToken.None);

        // The timeout of the upload wait becomes the Result "Upload não concluído", and
        // CadastroConcluido treats it as unfinished.
        Assert.Equal("Upload não concluído", outcome.Result);
        Assert.False(PJeAutomationService.CadastroConcluido(outcome));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task Protocolar_clicks_once_and_reports_an_already_open_result_page(bool botaoClicado, bool expected)
    {
        var data = botaoClicado ? "true" : "false";
        // The reply is a JSON string holding the result object, and botaoClicado in its data is
        // what comes back as the third field.
        var (service, browser) = Create(_ => $"\"{{\\\"status\\\":\\\"success\\\",\\\"message\\\":\\\"ok\\\",\\\"logs\\\":[],\\\"data\\\":{{\\\"ok\\\":true,\\\"botaoClicado\\\":{data}}}}}\"");

        var outcome = await service.ProtocolarCadastroPjeAsync(CancellationToken.None);

        Assert.Equal(new ProtocolarCadastroPjeResult(true, null, expected), outcome);
        // Exactly one script is sent per call, whatever the result.
        Js.AssertValidSyntax(Assert.Single(browser.Scripts));
    }

    [Fact]
    public async Task Protocolar_reports_a_missing_button()
    {
        // An error status maps to Ok false with the message as the error and no click reported.
        var (service, _) = Create(_ => "\"{\\\"status\\\":\\\"error\\\",\\\"message\\\":\\\"Botão Protocolar não encontrado.\\\"}\"");

        Assert.Equal(new ProtocolarCadastroPjeResult(false, "Botão Protocolar não encontrado.", false), await service.ProtocolarCadastroPjeAsync(CancellationToken.None));
    }

    /// <summary>
    /// The leading space in " ipl" and the trailing space in "2026.1234567 " are the values the
    /// text-mode test expects to see trimmed.
    /// </summary>
    private static CadastroRequest Request(string pdfPath, bool textMode, string text) => new(
        "Penal", "Subseção Judiciária de Americana", "Inquérito Policial", true, false, " ipl", "2026.1234567 ", "",
        "Direito Penal | Crimes contra o Patrimônio | Furto (3418)", false, "Sem prioridade", pdfPath,
        UsarEditorTextoDocumentoPrincipal: textMode, TextoDocumentoPrincipal: text);
}
