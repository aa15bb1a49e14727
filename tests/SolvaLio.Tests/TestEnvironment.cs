using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolvaLio.Models;
using System.Runtime.CompilerServices;
using SolvaLio.Services;
using Xunit;

// The stores share files under AppPaths, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaLio.Tests;

/// <summary>
/// Points the per-user data folders at a temporary folder before any test touches AppPaths,
/// so tests never write into the real user folders.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "solvalio-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath answers "" for a folder that does not exist, so it is created first.
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
    }

    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }
}

/// <summary>Stands in for the PJe/ePol page: answers each script through a handler and records the scripts.</summary>
internal sealed class FakeBrowser : IBrowserAutomationService
{
    private readonly Func<string, string> _answer;
    public List<string> Scripts { get; } = new();

    public FakeBrowser(Func<string, string> answer) => _answer = answer;

    public Task<string> ExecuteScriptAsync(string script) => Answer(script);
    public Task<string> ExecuteScriptAwaitingPromiseAsync(string script) => Answer(script);
    public Task<string> ExecuteScriptAwaitingPromiseOnceAsync(string script) => Answer(script);
    public Task<string> CallDevToolsAsync(string method, string parametersJson) => Answer(method + " " + parametersJson);
    public Task PressCtrlVAsync() => Answer("Ctrl+V");
    public Task PressEnterAsync() => Answer("Enter");

    private Task<string> Answer(string script)
    {
        Scripts.Add(script);
        return Task.FromResult(_answer(script));
    }
}

internal static class Js
{
    /// <summary>Runs `node --check` on a page script, so escaping and syntax faults in the builders fail the test.</summary>
    public static void AssertValidSyntax(string script)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "script.js");
        File.WriteAllText(file, script);
        using var node = Process.Start(new ProcessStartInfo("node", $"--check \"{file}\"") { RedirectStandardError = true })!;
        var error = node.StandardError.ReadToEnd();
        node.WaitForExit();
        Assert.True(node.ExitCode == 0, error);
    }
}

/// <summary>Serves one page on 127.0.0.1 and opens it in headless chromium through the "Chrome via CDP" mode.</summary>
internal static class ChromePage
{
    public static async Task RunAsync(string html, string path, Func<ChromeCdpAutomationService, Task> body)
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
                context.Response.ContentType = "text/html; charset=utf-8";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(html));
                context.Response.Close();
            }
        });
        var chrome = new ChromeCdpAutomationService(new AppSettings
        {
            ChromeExecutablePath = chromium,
            ChromeRemoteDebuggingPort = FreePort(),
            PjeFirstGradeUrl = $"http://127.0.0.1:{pagePort}{path}"
        }, new Logger());
        try
        {
            await chrome.OpenPjeForGradeAsync("1");
            await body(chrome);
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
