/*
 * Drives a Chrome instance over the DevTools protocol, either by attaching to one already
 * listening on the configured local port or by launching one with a separate profile. Opening a
 * page first uses the HTTP discovery endpoints to find or create a tab, then opens one WebSocket
 * to it; every later command goes through that socket. Only one command is in flight at a time:
 * each send holds a lock until the reply with the same id arrives. Events read while waiting are
 * dropped, except JavaScript dialog openings, which are answered inline. Script, key and raw
 * protocol calls need OpenPjeForGradeAsync to have connected first, or they throw.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using SolvaLio.Models;

namespace SolvaLio.Services;

public sealed class ChromeCdpAutomationService : IBrowserAutomationService, IAsyncDisposable
{
    public const string BrowserModeName = "Chrome via CDP";

    private readonly Logger _logger;
    private AppSettings _settings;
    /// <summary>
    /// Only used for the short HTTP discovery calls (/json/version, /json/list, /json/new,
    /// /json/activate), so a stalled endpoint fails after 4 seconds instead of blocking startup.
    /// </summary>
    private readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(4)
    };
    /// <summary>
    /// Serializes command/response pairs on the single socket, because replies are matched by
    /// reading messages in order and two readers would steal each other's replies.
    /// </summary>
    private readonly SemaphoreSlim _socketLock = new(1, 1);
    private ClientWebSocket? _socket;
    /// <summary>
    /// Id of the tab the socket is attached to; ConnectToTargetAsync compares it to skip
    /// reconnecting to the same tab.
    /// </summary>
    private string? _targetId;
    private Process? _chromeProcess;
    /// <summary>
    /// Incremented before each send, so the first command id is 1 and ids stay unique across
    /// reconnects.
    /// </summary>
    private int _nextCommandId;

    public ChromeCdpAutomationService(AppSettings settings, Logger logger)
    {
        _settings = settings;
        _logger = logger;
    }

    /// <summary>
    /// Clamped so a bad setting still yields a valid port: 0 becomes 1 and 70000 becomes 65535.
    /// </summary>
    private int Port => Math.Clamp(_settings.ChromeRemoteDebuggingPort, 1, 65535);
    private string Endpoint => $"http://127.0.0.1:{Port}";

    public void UpdateSettings(AppSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Order matters: the endpoint must answer before targets can be listed, and the socket must be
    /// connected before the runtime probe or navigation can be sent. The grade argument is not
    /// read; the first-grade URL setting is always used.
    /// </summary>
    public async Task OpenPjeForGradeAsync(string grade, bool forceHome = false)
    {
        var url = NormalizeUrl(_settings.PjeFirstGradeUrl);

        if (!await IsCdpEndpointReadyAsync())
        {
            await StartChromeAsync(url);
        }

        // An existing matching tab is preferred so an already logged-in session is kept; a new tab
        // is created only when none matches.
        var target = await FindReusablePjeTargetAsync(url) ?? await CreateTargetAsync(url);
        await ActivateTargetAsync(target.Id);
        await ConnectToTargetAsync(target);
        await WaitForRuntimeContextAsync();

        if (forceHome)
        {
            // Navigates the reused tab back to the configured URL even if it is currently
            // elsewhere.
            await CallDevToolsAsync("Page.navigate", JsonSerializer.Serialize(new
            {
                url
            }));
            // Gives the navigation time to begin so the following probe does not succeed against
            // the page being left.
            await Task.Delay(1200);
            await WaitForRuntimeContextAsync();
        }

        _logger.Success($"Chrome/CDP pronto na porta {Port}. Usando alvo: {target.Url}");
    }

    /// <summary>
    /// Returns the JSON text of the evaluated value; with returnByValue the page sends the value
    /// itself rather than an object handle.
    /// </summary>
    public Task<string> ExecuteScriptAsync(string script)
    {
        var parameters = JsonSerializer.SerializeToElement(new
        {
            expression = script,
            returnByValue = true
        });
        return ExecuteRuntimeEvaluateAsync(parameters);
    }

    /// <summary>
    /// With awaitPromise the reply arrives only after the page's promise settles, and a rejection
    /// comes back as exceptionDetails.
    /// </summary>
    public Task<string> ExecuteScriptAwaitingPromiseAsync(string script)
    {
        var parameters = JsonSerializer.SerializeToElement(new
        {
            expression = script,
            returnByValue = true,
            awaitPromise = true
        });
        return ExecuteRuntimeEvaluateAsync(parameters);
    }

    public Task<string> ExecuteScriptAwaitingPromiseOnceAsync(string script)
    {
        return ExecuteScriptAwaitingPromiseAsync(script);
    }

    /// <summary>
    /// Sends any protocol method with parameters given as JSON text; blank text sends no params.
    /// Returns the raw JSON of the result member, or of the whole reply if it has none.
    /// </summary>
    public async Task<string> CallDevToolsAsync(string method, string? parametersJson)
    {
        JsonElement? parameters = null;
        if (!string.IsNullOrWhiteSpace(parametersJson))
        {
            // Cloned because the document is disposed at the end of this block and the element
            // must outlive it.
            using var document = JsonDocument.Parse(parametersJson);
            parameters = document.RootElement.Clone();
        }

        var response = await SendCommandAsync(method, parameters);
        ThrowIfCdpError(response);

        return response.TryGetProperty("result", out var result)
            ? result.GetRawText()
            : response.GetRawText();
    }

    /// <summary>
    /// Sends Control down, V down, V up, Control up; modifiers value 2 marks Control as held for
    /// the middle events, and the final release carries 0.
    /// </summary>
    public async Task PressCtrlVAsync()
    {
        await DispatchKeyEventAsync("rawKeyDown", modifiers: 2, virtualKeyCode: 17, code: "ControlLeft", key: "Control");
        await DispatchKeyEventAsync("rawKeyDown", modifiers: 2, virtualKeyCode: 86, code: "KeyV", key: "v");
        await DispatchKeyEventAsync("keyUp", modifiers: 2, virtualKeyCode: 86, code: "KeyV", key: "v");
        await DispatchKeyEventAsync("keyUp", modifiers: 0, virtualKeyCode: 17, code: "ControlLeft", key: "Control");
    }

    public async Task PressEnterAsync()
    {
        await DispatchKeyEventAsync("rawKeyDown", modifiers: 0, virtualKeyCode: 13, code: "Enter", key: "Enter");
        await DispatchKeyEventAsync("keyUp", modifiers: 0, virtualKeyCode: 13, code: "Enter", key: "Enter");
    }

    /// <summary>
    /// Retries while the page has no usable execution context (for example during navigation), then
    /// turns any remaining protocol error into an exception.
    /// </summary>
    private async Task<string> ExecuteRuntimeEvaluateAsync(JsonElement parameters)
    {
        var response = await SendCommandWithRuntimeRetryAsync("Runtime.evaluate", parameters);
        ThrowIfCdpError(response);

        if (!response.TryGetProperty("result", out var evaluation))
        {
            return "null";
        }

        return ReadRuntimeEvaluation(evaluation);
    }

    /// <summary>
    /// Reads the result object of Runtime.evaluate (also what WebView2's
    /// CallDevToolsProtocolMethodAsync returns).
    /// </summary>
    internal static string ReadRuntimeEvaluation(JsonElement evaluation)
    {
        // A script that throws is reported as exceptionDetails inside a successful reply; the
        // exception's description is preferred over the shorter text when both exist.
        if (evaluation.TryGetProperty("exceptionDetails", out var exception))
        {
            var message = exception.TryGetProperty("text", out var text)
                ? text.GetString()
                : "Erro ao executar script no Chrome/CDP.";
            if (exception.TryGetProperty("exception", out var details) && details.TryGetProperty("description", out var description))
            {
                message = description.GetString();
            }

            throw new InvalidOperationException(message ?? "Erro ao executar script no Chrome/CDP.");
        }

        if (!evaluation.TryGetProperty("result", out var result))
        {
            return "null";
        }

        // The raw JSON text is returned, so a string value "abc" comes back with its quotes and a
        // number comes back as digits.
        if (result.TryGetProperty("value", out var value))
        {
            return value.GetRawText();
        }

        // Values that cannot be returned by value carry only a description; it is wrapped in a
        // small JSON object with an empty urls array.
        if (result.TryGetProperty("description", out var resultDescription))
        {
            return JsonSerializer.Serialize(new
            {
                type = "runtime_result",
                description = resultDescription.GetString(),
                urls = Array.Empty<string>()
            });
        }

        return "null";
    }

    /// <summary>
    /// The same code is sent as both Windows and native virtual key code. The reply is not checked
    /// for errors.
    /// </summary>
    private async Task DispatchKeyEventAsync(string type, int modifiers, int virtualKeyCode, string code, string key)
    {
        var parameters = JsonSerializer.SerializeToElement(new
        {
            type,
            modifiers,
            windowsVirtualKeyCode = virtualKeyCode,
            nativeVirtualKeyCode = virtualKeyCode,
            code,
            key
        });
        await SendCommandAsync("Input.dispatchKeyEvent", parameters);
    }

    /// <summary>
    /// Up to 20 attempts with 250 ms pauses between them, about 5 seconds in all. After the last
    /// attempt the still-failing reply is returned, so the caller's error check throws.
    /// </summary>
    private async Task<JsonElement> SendCommandWithRuntimeRetryAsync(string method, JsonElement? parameters)
    {
        JsonElement response = default;
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            response = await SendCommandAsync(method, parameters);
            if (!IsMissingExecutionContextError(response))
            {
                return response;
            }

            await Task.Delay(250);
        }

        return response;
    }

    /// <summary>
    /// Polls document.readyState every 250 ms for up to 20 seconds. Any error counts as not ready.
    /// On timeout it returns without throwing, leaving later calls to fail or retry.
    /// </summary>
    private async Task WaitForRuntimeContextAsync()
    {
        var probeParameters = JsonSerializer.SerializeToElement(new
        {
            expression = "document.readyState",
            returnByValue = true
        });
        var deadline = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var response = await SendCommandAsync("Runtime.evaluate", probeParameters);
            if (!IsMissingExecutionContextError(response) && !response.TryGetProperty("error", out _))
            {
                return;
            }

            await Task.Delay(250);
        }
    }

    private async Task<JsonElement> SendCommandAsync(string method, JsonElement? parameters)
    {
        // Checked before taking the lock so calls made before OpenPjeForGradeAsync fail at once
        // instead of waiting.
        if (_socket is null || _socket.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("Chrome/CDP ainda nao foi inicializado.");
        }

        await _socketLock.WaitAsync();
        try
        {
            var commandId = Interlocked.Increment(ref _nextCommandId);
            var payload = BuildCommandJson(commandId, method, parameters);
            var bytes = Encoding.UTF8.GetBytes(payload);
            await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);

            // Replies, replies to earlier commands and events all arrive on this socket; the loop
            // reads until the reply carrying this command's id, dropping everything else except
            // dialog events.
            while (true)
            {
                var text = await ReceiveMessageAsync(_socket);
                using var document = JsonDocument.Parse(text);
                var root = document.RootElement;

                if (root.TryGetProperty("method", out var eventMethod) &&
                    string.Equals(eventMethod.GetString(), "Page.javascriptDialogOpening", StringComparison.Ordinal))
                {
                    // Handled here because a blocking dialog can keep the pending command from
                    // getting a reply until the dialog is closed.
                    await HandleJavaScriptDialogOpeningAsync(root);
                    continue;
                }

                if (root.TryGetProperty("id", out var idProperty) && idProperty.GetInt32() == commandId)
                {
                    // Cloned because the document is disposed at the end of each loop pass.
                    return root.Clone();
                }
            }
        }
        finally
        {
            _socketLock.Release();
        }
    }

    private async Task ConnectToTargetAsync(CdpTarget target)
    {
        // Reuses the open socket when it already points at the same tab, so repeated opens do not
        // reconnect.
        if (_socket is not null && _socket.State == WebSocketState.Open && string.Equals(_targetId, target.Id, StringComparison.Ordinal))
        {
            return;
        }

        DisposeSocket();

        if (string.IsNullOrWhiteSpace(target.WebSocketDebuggerUrl))
        {
            throw new InvalidOperationException("O alvo do Chrome nao informou WebSocketDebuggerUrl.");
        }

        _socket = new ClientWebSocket();
        await _socket.ConnectAsync(new Uri(target.WebSocketDebuggerUrl), CancellationToken.None);
        _targetId = target.Id;
        // Enables the Page domain so Page.javascriptDialogOpening events are delivered on this
        // socket for the dialog handling in SendCommandAsync.
        await SendCommandAsync("Page.enable", null);
    }

    private async Task StartChromeAsync(string initialUrl)
    {
        var executable = FindChromeExecutable();
        if (executable is null)
        {
            throw new InvalidOperationException("Nao encontrei o Google Chrome. Informe o caminho do chrome.exe em Configuracoes > PJe.");
        }

        // A dedicated profile folder lets Chrome start with remote debugging even if another
        // Chrome with the default profile is running.
        AppPaths.Ensure(AppPaths.ChromeUserDataFolder);
        var arguments = new List<string>
        {
            $"--remote-debugging-port={Port}",
            $"--user-data-dir={Quote(AppPaths.ChromeUserDataFolder)}",
            "--no-first-run",
            "--no-default-browser-check",
            "--new-window",
            Quote(initialUrl)
        };

        if (string.Equals(_settings.ProxyMode, "Sem proxy", StringComparison.OrdinalIgnoreCase))
        {
            // Inserted at index 3, after the debugging port, profile and first-run flags, so the
            // initial URL stays last on the command line.
            arguments.Insert(3, "--no-proxy-server");
        }
        else if (string.Equals(_settings.ProxyMode, "Proxy manual", StringComparison.OrdinalIgnoreCase) &&
                 !string.IsNullOrWhiteSpace(_settings.ManualProxy))
        {
            arguments.Insert(3, "--proxy-server=" + Quote(_settings.ManualProxy.Trim()));
        }

        var info = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = string.Join(" ", arguments),
            UseShellExecute = false
        };

        _chromeProcess = Process.Start(info);
        _logger.Info($"Chrome iniciado com CDP na porta {Port}.");

        // Polls the version endpoint every 250 ms for up to 15 seconds after launch before giving
        // up.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(15);
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await IsCdpEndpointReadyAsync())
            {
                return;
            }

            await Task.Delay(250);
        }

        throw new InvalidOperationException("Chrome iniciou, mas a porta CDP nao respondeu a tempo.");
    }

    private async Task<CdpTarget?> FindReusablePjeTargetAsync(string expectedUrl)
    {
        var targets = await ListTargetsAsync();
        var expectedHost = TryHost(expectedUrl);

        // Takes the first page target whose URL contains "pje", whose host contains the fixed
        // single sign-on host, or whose host contains the configured host.
        return targets.FirstOrDefault(target =>
        {
            if (!string.Equals(target.Type, "page", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var targetHost = TryHost(target.Url);
            return target.Url.Contains("pje", StringComparison.OrdinalIgnoreCase) ||
                   targetHost.Contains("sso.cloud.pje.jus.br", StringComparison.OrdinalIgnoreCase) ||
                   (!string.IsNullOrWhiteSpace(expectedHost) && targetHost.Contains(expectedHost, StringComparison.OrdinalIgnoreCase));
        });
    }

    private async Task<List<CdpTarget>> ListTargetsAsync()
    {
        var json = await _httpClient.GetStringAsync(Endpoint + "/json/list");
        return JsonSerializer.Deserialize<List<CdpTarget>>(json) ?? new List<CdpTarget>();
    }

    private async Task<CdpTarget> CreateTargetAsync(string url)
    {
        // The target URL is passed escaped as the raw query string of /json/new, using PUT.
        using var request = new HttpRequestMessage(HttpMethod.Put, Endpoint + "/json/new?" + Uri.EscapeDataString(url));
        using var response = await _httpClient.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync();
        var created = JsonSerializer.Deserialize<CdpTarget>(json);
        if (created is not null && !string.IsNullOrWhiteSpace(created.WebSocketDebuggerUrl))
        {
            return created;
        }

        // If the reply lacks a WebSocket URL, waits briefly and looks the tab up through the list
        // instead.
        await Task.Delay(700);
        return await FindReusablePjeTargetAsync(url) ?? throw new InvalidOperationException("Nao foi possivel criar uma aba controlada pelo Chrome/CDP.");
    }

    /// <summary>
    /// Errors are swallowed, and GetAsync does not throw on a non-success status, so a failed
    /// activation is silent.
    /// </summary>
    private async Task ActivateTargetAsync(string targetId)
    {
        try
        {
            await _httpClient.GetAsync(Endpoint + "/json/activate/" + Uri.EscapeDataString(targetId));
        }
        catch
        {
            // Activation is a small UX improvement. It should not fail automation.
        }
    }

    /// <summary>
    /// Any failure, including a refused connection or the 4-second timeout, counts as not ready.
    /// </summary>
    private async Task<bool> IsCdpEndpointReadyAsync()
    {
        try
        {
            using var response = await _httpClient.GetAsync(Endpoint + "/json/version");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the configured path, then three standard install folders, then each PATH entry;
    /// returns null if none has chrome.exe.
    /// </summary>
    private string? FindChromeExecutable()
    {
        if (!string.IsNullOrWhiteSpace(_settings.ChromeExecutablePath) && File.Exists(_settings.ChromeExecutablePath))
        {
            return _settings.ChromeExecutablePath;
        }

        string[] candidates =
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe")
        ];

        return candidates.FirstOrDefault(File.Exists) ??
               (Environment.GetEnvironmentVariable("PATH") ?? "")
                   .Split(Path.PathSeparator, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                   .Select(path => Path.Combine(path, "chrome.exe"))
                   .FirstOrDefault(File.Exists);
    }

    private static string BuildCommandJson(int id, string method, JsonElement? parameters)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("id", id);
            writer.WriteString("method", method);
            // params is left out entirely when there are none, as in the Page.enable call.
            if (parameters is not null)
            {
                writer.WritePropertyName("params");
                parameters.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// A message may be split over several frames; frames are read into a 64 KiB buffer and joined
    /// until EndOfMessage before decoding as UTF-8.
    /// </summary>
    private static async Task<string> ReceiveMessageAsync(ClientWebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var stream = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // A close frame ends the session, so the pending command fails instead of waiting
                // forever.
                throw new InvalidOperationException("A conexao WebSocket do Chrome/CDP foi encerrada.");
            }

            stream.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private async Task HandleJavaScriptDialogOpeningAsync(JsonElement eventRoot)
    {
        var message = "";
        if (eventRoot.TryGetProperty("params", out var eventParameters) &&
            eventParameters.TryGetProperty("message", out var messageProperty))
        {
            message = messageProperty.GetString() ?? "";
        }

        // Dialogs whose text does not match stay open; nothing is sent for them.
        if (!ShouldAcceptPjeAccessDialog(message))
        {
            return;
        }

        var parameters = JsonSerializer.SerializeToElement(new { accept = true });
        await SendCommandNoWaitAsync("Page.handleJavaScriptDialog", parameters);
        _logger.Info("Aviso de acesso aos autos aceito automaticamente no Chrome/CDP.");
    }

    /// <summary>
    /// Does not take the lock and does not wait for the reply, because it is called from inside
    /// SendCommandAsync while that lock is already held. Its reply is later read and dropped by the
    /// same loop since its id does not match.
    /// </summary>
    private async Task SendCommandNoWaitAsync(string method, JsonElement? parameters)
    {
        // Quietly does nothing when the socket is gone, unlike SendCommandAsync, which throws.
        if (_socket is null || _socket.State != WebSocketState.Open)
        {
            return;
        }

        var id = Interlocked.Increment(ref _nextCommandId);
        var payload = BuildCommandJson(id, method, parameters);
        var bytes = Encoding.UTF8.GetBytes(payload);
        await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
    }

    private static void ThrowIfCdpError(JsonElement response)
    {
        if (!response.TryGetProperty("error", out var error))
        {
            return;
        }

        var message = error.TryGetProperty("message", out var messageProperty)
            ? messageProperty.GetString()
            : "Erro no Chrome/CDP.";
        throw new InvalidOperationException(message ?? "Erro no Chrome/CDP.");
    }

    /// <summary>
    /// An error with no message member yields an empty string and so is not treated as a missing
    /// context.
    /// </summary>
    private static bool IsMissingExecutionContextError(JsonElement response)
    {
        if (!response.TryGetProperty("error", out var error))
        {
            return false;
        }

        var message = error.TryGetProperty("message", out var messageProperty)
            ? messageProperty.GetString()
            : "";
        return IsMissingExecutionContextMessage(message);
    }

    /// <summary>
    /// Matches three protocol messages that mean the page's context is gone or being replaced;
    /// comparison ignores case.
    /// </summary>
    internal static bool IsMissingExecutionContextMessage(string? message)
    {
        return message?.Contains("Cannot find default execution context", StringComparison.OrdinalIgnoreCase) == true ||
               message?.Contains("Execution context was destroyed", StringComparison.OrdinalIgnoreCase) == true ||
               message?.Contains("Inspected target navigated or closed", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Accepts only dialogs whose text contains one of the notice phrases, with or without the
    /// accented spelling; blank text is never accepted.
    /// </summary>
    private static bool ShouldAcceptPjeAccessDialog(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return message.Contains("Resolução CNJ", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Resolucao CNJ", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("acesso aos autos", StringComparison.OrdinalIgnoreCase) ||
               message.Contains("Continuar?", StringComparison.OrdinalIgnoreCase);
    }

    internal static string NormalizeUrl(string rawUrl)
    {
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            throw new InvalidOperationException("Informe a URL do PJe em Configuracoes.");
        }

        return rawUrl.Contains("://", StringComparison.Ordinal)
            ? rawUrl.Trim()
            : "https://" + rawUrl.Trim();
    }

    /// <summary>
    /// Returns an empty string for relative or invalid URLs, which the target match then treats as
    /// matching nothing except the empty case it guards.
    /// </summary>
    private static string TryHost(string rawUrl)
    {
        return Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri) ? uri.Host : "";
    }

    /// <summary>
    /// Wraps in double quotes and backslash-escapes inner quotes, so a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Clearing the target id makes the next ConnectToTargetAsync open a new socket even for the
    /// same tab.
    /// </summary>
    private void DisposeSocket()
    {
        _targetId = null;
        _socket?.Dispose();
        _socket = null;
    }

    /// <summary>
    /// Disposing the Process object releases only its handle; the launched Chrome window keeps
    /// running.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        DisposeSocket();
        _httpClient.Dispose();
        _socketLock.Dispose();
        _chromeProcess?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Maps the fields of the /json/list and /json/new replies; only the WebSocket URL may be
    /// absent.
    /// </summary>
    private sealed record CdpTarget(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("type")] string Type,
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] string Url,
        [property: System.Text.Json.Serialization.JsonPropertyName("webSocketDebuggerUrl")] string? WebSocketDebuggerUrl);
}
