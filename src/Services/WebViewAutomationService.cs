using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace SolvaLio.Services;

/// <summary>
/// IBrowserAutomationService over an embedded WebView2. Every call runs on the control's
/// dispatcher. Promise-returning scripts go through DevTools Runtime.evaluate, read like
/// ChromeCdpAutomationService reads them.
/// </summary>
public sealed class WebViewAutomationService : IBrowserAutomationService
{
    private readonly WebView2 _webView;

    public WebViewAutomationService(WebView2 webView)
    {
        _webView = webView;
    }

    private CoreWebView2 Core => _webView.CoreWebView2 ?? throw new InvalidOperationException("WebView2 ainda nao foi inicializado.");

    private async Task<T> OnUiAsync<T>(Func<Task<T>> action) => await await _webView.Dispatcher.InvokeAsync(action);

    /// <summary>WebView2's own evaluation: the JSON of the completion value (promises are not awaited).</summary>
    public Task<string> ExecuteScriptAsync(string script) => OnUiAsync(() => Core.ExecuteScriptAsync(script));

    /// <summary>Retries while the page is between documents (up to 20 × 250 ms), like the Chrome mode.</summary>
    public Task<string> ExecuteScriptAwaitingPromiseAsync(string script) => EvaluateAsync(script, retryLostContext: true);

    /// <summary>No retry: a script that navigated away must not run a second time.</summary>
    public Task<string> ExecuteScriptAwaitingPromiseOnceAsync(string script) => EvaluateAsync(script, retryLostContext: false);

    public async Task<string> CallDevToolsAsync(string method, string parametersJson)
    {
        try
        {
            return await OnUiAsync(() => Core.CallDevToolsProtocolMethodAsync(method, string.IsNullOrWhiteSpace(parametersJson) ? "{}" : parametersJson));
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }
    }

    /// <summary>The "paste" edit command makes the V key paste whatever the platform's shortcut mapping.</summary>
    public async Task PressCtrlVAsync()
    {
        await _webView.Dispatcher.InvokeAsync(() => _webView.Focus());
        await DispatchKeyEventAsync("rawKeyDown", 2, 17, "ControlLeft", "Control");
        await DispatchKeyEventAsync("rawKeyDown", 2, 86, "KeyV", "v", "paste");
        await DispatchKeyEventAsync("keyUp", 2, 86, "KeyV", "v");
        await DispatchKeyEventAsync("keyUp", 0, 17, "ControlLeft", "Control");
    }

    public async Task PressEnterAsync()
    {
        await DispatchKeyEventAsync("rawKeyDown", 0, 13, "Enter", "Enter");
        await DispatchKeyEventAsync("keyUp", 0, 13, "Enter", "Enter");
    }

    private async Task<string> EvaluateAsync(string script, bool retryLostContext)
    {
        var parameters = JsonSerializer.Serialize(new { expression = script, returnByValue = true, awaitPromise = true });
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                using var evaluation = JsonDocument.Parse(await CallDevToolsAsync("Runtime.evaluate", parameters));
                return ChromeCdpAutomationService.ReadRuntimeEvaluation(evaluation.RootElement);
            }
            catch (InvalidOperationException ex) when (retryLostContext && attempt < 20 && ChromeCdpAutomationService.IsMissingExecutionContextMessage(ex.Message))
            {
                await Task.Delay(250);
            }
        }
    }

    private Task DispatchKeyEventAsync(string type, int modifiers, int virtualKeyCode, string code, string key, params string[] commands) =>
        CallDevToolsAsync("Input.dispatchKeyEvent", JsonSerializer.Serialize(new
        {
            type,
            modifiers,
            windowsVirtualKeyCode = virtualKeyCode,
            nativeVirtualKeyCode = virtualKeyCode,
            code,
            key,
            commands
        }));
}
