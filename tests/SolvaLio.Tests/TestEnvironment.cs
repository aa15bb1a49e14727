using System.Diagnostics;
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
