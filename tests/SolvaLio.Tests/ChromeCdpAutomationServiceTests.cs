using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolvaLio.Models;
using SolvaLio.Services;
using Xunit;

namespace SolvaLio.Tests;

public sealed class ChromeCdpAutomationServiceTests
{
    [Fact]
    public async Task Chrome_mode_awaits_page_promises_and_sets_file_inputs()
    {
        Assert.True(File.Exists("/usr/lib/chromium/chromium"), "Debian's chromium is required (apt-get install chromium).");
        // Debian's /usr/bin/chromium wrapper resets CHROMIUM_FLAGS, so the headless flags come from a wrapper of our own.
        var chromium = Path.Combine(TestEnvironment.NewFolder(), "chromium");
        File.WriteAllText(chromium, "#!/bin/sh\nexec /usr/lib/chromium/chromium --headless=new --no-sandbox --disable-gpu --disable-background-networking --disable-component-update --disable-sync \"$@\"\n");
        File.SetUnixFileMode(chromium, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var pagePort = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{pagePort}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var page = Encoding.UTF8.GetBytes("<html><head><title>PJe teste</title></head><body><input type=file id=arquivo></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();
            }
        });
        var settings = new AppSettings
        {
            ChromeExecutablePath = chromium,
            ChromeRemoteDebuggingPort = FreePort(),
            PjeFirstGradeUrl = $"http://127.0.0.1:{pagePort}/pje/login.seam"
        };
        var chrome = new ChromeCdpAutomationService(settings, new Logger());
        try
        {
            await chrome.OpenPjeForGradeAsync("1");

            var result = await chrome.ExecuteScriptAwaitingPromiseAsync(
                "(async () => { await new Promise(r => setTimeout(r, 100)); return { status: 'success', message: document.title }; })()");
            var file = Path.Combine(TestEnvironment.NewFolder(), "2026.1234567.pdf");
            File.WriteAllText(file, "%PDF-1.4");
            var uploaded = await PJeAutomationService.SetFileInputFilesCdpAsync(chrome, "input#arquivo", file, new Logger(), false);

            Assert.Equal("""{"status":"success","message":"PJe teste"}""", result);
            Assert.True(uploaded);
            Assert.Equal("\"2026.1234567.pdf\"", await chrome.ExecuteScriptAsync("document.querySelector('#arquivo').files[0].name"));
        }
        finally
        {
            var process = (Process?)typeof(ChromeCdpAutomationService)
                .GetField("_chromeProcess", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(chrome);
            process?.Kill(entireProcessTree: true);
            await chrome.DisposeAsync();
        }
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
