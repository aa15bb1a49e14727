/*
 * Runs a real Chrome page to check that a script returning a promise yields its resolved value as
 * JSON, and that a file can be set on a file input through CDP.
 */
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class ChromeCdpAutomationServiceTests
{
    [Fact]
    public async Task Chrome_mode_awaits_page_promises_and_sets_file_inputs()
    {
        await ChromePage.RunAsync("<html><head><title>PJe teste</title></head><body><input type=file id=arquivo></body></html>", "/pje/login.seam", async chrome =>
        {
            // The promise resolves only after 100 ms, so the call must wait for it rather than
            // return early.
            var result = await chrome.ExecuteScriptAwaitingPromiseAsync(
                "(async () => { await new Promise(r => setTimeout(r, 100)); return { status: 'success', message: document.title }; })()");
            var file = Path.Combine(TestEnvironment.NewFolder(), "2026.1234567.pdf");
            File.WriteAllText(file, "%PDF-1.4");
            var uploaded = await PJeAutomationService.SetFileInputFilesCdpAsync(chrome, "input#arquivo", file, new Logger(), false);

            Assert.Equal("""{"status":"success","message":"PJe teste"}""", result);
            Assert.True(uploaded);
            // The file input now holds the file under its base name.
            Assert.Equal("\"2026.1234567.pdf\"", await chrome.ExecuteScriptAsync("document.querySelector('#arquivo').files[0].name"));
        });
    }
}
